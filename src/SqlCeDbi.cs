/*
 * Wraps one SQL Server CE connection plus one reusable command, reporting failures by returning
 * false or null and storing the exception in LastException, with optional messages to an
 * OutputPanel. OpenConnection must succeed before ExecuteCommand or ExecuteReader, because only it
 * creates the command. Repeated opens of the same path reuse the live connection, and a different
 * path closes it and builds a new one. CloseConnection drops the connection so the next open
 * starts fresh.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using PostTimeAppLib.Controls;

namespace PostTimeAppLib.Database
{
	/// <summary>
	/// This class collects most of the SQL CE database interfaces used in this system.
	/// </summary>
	public class SqlCeDbi
	{
		private SqlCeConnection _DatabaseConnection;
		private SqlCeCommand _DatabaseCommand;
		private Exception _LastException;
		private OutputPanel Output;
		private bool HaveOutput;
		private bool Verbose;
		/// <summary>
		/// Path of the last successful open, compared by exact string, so "C:\a.sdf" and "c:\a.sdf"
		/// count as different databases and force a reconnect.
		/// </summary>
		private string LastDatabase = "";

		public SqlCeDbi()
		{
		}

		// Constructor taking an OutputPanel instance.
		public SqlCeDbi(OutputPanel op, bool verbose)
		{
			this.Output = op;
			// All panel output is guarded by this flag, so a null panel or the parameterless
			// constructor gives a silent instance.
			this.HaveOutput = (op != null);
			this.Verbose = verbose;
		}

		public SqlCeConnection DatabaseConnection
		{
			get
			{
				return this._DatabaseConnection;
			}
			set
			{
				this._DatabaseConnection = value;
			}
		}

		private SqlCeCommand DatabaseCommand
		{
			get
			{
				return this._DatabaseCommand;
			}
			set
			{
				this._DatabaseCommand = value;
			}
		}

		public Exception LastException
		{
			get
			{
				return this._LastException;
			}
			set
			{
				this._LastException = value;
			}
		}

		public bool CreateDatabase(string database)
		{
			try
			{
				// Quoting the path keeps spaces or semicolons in it inside the one Data Source
				// value.
				String constr = "Data Source = \"" + database + "\";";
				SqlCeEngine engine = new SqlCeEngine(constr);
				engine.CreateDatabase();
			}
			catch (Exception e)
			{
				LastException = e;
				if (HaveOutput)
				{
					Output.AppendLine("Database creation failed: " + e.Message);
				}
				return false;
			}
			// Any open connection is closed, so the next OpenConnection builds one.
			CloseConnection();
			return true;
		}

		public bool OpenConnection(string database)
		{
			string connstr = "Data Source=" + database;

			// The next test allows for possible subsequent use where database name changes per function.
			if (DatabaseConnection != null)
			{
				// Example: open "a.sdf", then "b.sdf", and the first connection is closed before
				// the second is built.
				if (!database.Equals(LastDatabase))
				{
					CloseConnection();
				}
			}

			if (DatabaseConnection == null)
			{
				try
				{
					if (HaveOutput && Verbose)
					{
						this.Output.AppendLine("Opening database connection: " + database);
					}
					DatabaseConnection = new SqlCeConnection(connstr);
					DatabaseCommand = new SqlCeCommand("", DatabaseConnection);
				}
				catch (Exception e)
				{
					LastException = e;
					if (HaveOutput)
					{
						this.Output.AppendLine("Open failed for database connection: " + database);
					}
					DatabaseConnection = null;
					return false;
				}
			}
			// A reused connection may already be open, and Open is called only when it is not.
			if (!DatabaseConnection.State.Equals(ConnectionState.Open))
			{
				try
				{
					DatabaseConnection.Open();
				}
				catch (Exception e)
				{
					LastException = e;
					if (HaveOutput)
					{
						this.Output.AppendLine("Open failed for database connection: " + database);
						this.Output.AppendLine("Failure reason: " + e.Message);
					}
					return false;
				}
			}
			// Recorded only after the connection is open, so a failed open leaves the earlier path
			// in place.
			LastDatabase = database;
			if (HaveOutput && Verbose)
			{
				this.Output.AppendLine("Database connection open: " + connstr);
			}
			return true;
		}

		public bool CloseConnection()
		{
			if (DatabaseConnection != null)
			{
				// Only an open connection is closed and disposed, and a closed one is simply
				// dropped below.
				if (DatabaseConnection.State.Equals(ConnectionState.Open))
				{
					if (HaveOutput && Verbose)
					{
						this.Output.AppendLine("Closing database: " + DatabaseConnection.ConnectionString);
					}
					try
					{
						DatabaseConnection.Close();
						DatabaseConnection.Dispose();
					}
					catch (Exception e)
					{
						LastException = e;
						if (HaveOutput)
						{
							this.Output.AppendLine("Closing failed for database: " + DatabaseConnection.ConnectionString);
						}
						// On failure the reference is kept, so the next OpenConnection sees a
						// connection that still exists.
						return false;
					}
				}
			}
			DatabaseConnection = null;
			return true;
		}

		public bool ExecuteCommand(String sql)
		{
			// The one command is shared, so each call replaces the previous SQL text.
			DatabaseCommand.CommandText = sql;
			try
			{
				DatabaseCommand.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				LastException = e;
				return false;
			}
			return true;
		}

		public SqlCeDataReader ExecuteReader(String sql)
		{
			DatabaseCommand.CommandText = sql;
			try
			{
				// The caller owns the returned reader and must close it; null means failure, with
				// the cause in LastException.
				return DatabaseCommand.ExecuteReader();
			}
			catch (Exception e)
			{
				LastException = e;
				return null;
			}
		}
	}
}
