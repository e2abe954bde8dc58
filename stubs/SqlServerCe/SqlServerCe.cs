// Stand-in for SQL Server Compact (System.Data.SqlServerCe), whose engine is not to be had on this
// machine. It holds only the members that the library and its tests call, and hands the work on to
// SQLite through Mono.Data.Sqlite: the database file is a SQLite file.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	public class SqlCeEngine
	{
		private string _File;

		public SqlCeEngine(string connectionString)
		{
			this._File = SqlCeConnection.DataSource(connectionString);
		}

		public void CreateDatabase()
		{
			if (File.Exists(this._File))
			{
				throw new IOException("The database file already exists: " + this._File);
			}
			SqliteConnection.CreateFile(this._File);
		}
	}

	public class SqlCeConnection : IDisposable
	{
		private string _ConnectionString;
		internal SqliteConnection Connection;
		internal List<SqliteCommand> Commands = new List<SqliteCommand>();

		public SqlCeConnection(string connectionString)
		{
			this._ConnectionString = connectionString;
			SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
			builder.DataSource = DataSource(connectionString);
			// Open never creates a file; only SqlCeEngine does.
			builder.FailIfMissing = true;
			this.Connection = new SqliteConnection(builder.ConnectionString);
		}

		public string ConnectionString
		{
			get
			{
				return this._ConnectionString;
			}
		}

		public ConnectionState State
		{
			get
			{
				return this.Connection.State;
			}
		}

		public void Open()
		{
			this.Connection.Open();
		}

		/// <summary>
		/// SQLite keeps the file open while a command made on the connection holds a prepared
		/// statement, so those commands are disposed first.
		/// </summary>
		public void Close()
		{
			foreach (SqliteCommand command in this.Commands)
			{
				command.Dispose();
			}
			this.Commands.Clear();
			this.Connection.Close();
		}

		public void Dispose()
		{
			this.Connection.Dispose();
		}

		internal static string DataSource(string connectionString)
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
			builder.ConnectionString = connectionString;
			return (string)builder["Data Source"];
		}
	}

	public class SqlCeCommand
	{
		private SqliteCommand _Command;
		private SqlCeParameterCollection _Parameters;

		public SqlCeCommand(string commandText, SqlCeConnection connection)
		{
			this._Command = new SqliteCommand(commandText, connection.Connection);
			connection.Commands.Add(this._Command);
			this._Parameters = new SqlCeParameterCollection(this._Command.Parameters);
		}

		public string CommandText
		{
			get
			{
				return this._Command.CommandText;
			}
			set
			{
				this._Command.CommandText = value;
			}
		}

		public SqlCeParameterCollection Parameters
		{
			get
			{
				return this._Parameters;
			}
		}

		public int ExecuteNonQuery()
		{
			return this._Command.ExecuteNonQuery();
		}

		public SqlCeDataReader ExecuteReader()
		{
			return new SqlCeDataReader(this._Command.ExecuteReader());
		}
	}

	public class SqlCeParameterCollection
	{
		private SqliteParameterCollection _Parameters;

		internal SqlCeParameterCollection(SqliteParameterCollection parameters)
		{
			this._Parameters = parameters;
		}

		public void AddWithValue(string parameterName, object value)
		{
			this._Parameters.AddWithValue(parameterName, value);
		}
	}

	public class SqlCeDataReader
	{
		private SqliteDataReader _Reader;

		internal SqlCeDataReader(SqliteDataReader reader)
		{
			this._Reader = reader;
		}

		public bool Read()
		{
			return this._Reader.Read();
		}

		public void Close()
		{
			this._Reader.Close();
		}

		/// <summary>
		/// Values come typed by the column's declared type; a column the result lacks throws
		/// IndexOutOfRangeException.
		/// </summary>
		public object this[string name]
		{
			get
			{
				return this._Reader[name];
			}
		}
	}
}
