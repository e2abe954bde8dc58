using System;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlServerCe;
using System.Data.Common;
using PostTimeAppLib.Controls;

namespace PostTimeAppLib.Database
{
	/// <summary>
	/// This class contains the code necessary to migrate a SQL CE (SDF) database from its current
	/// design level to the one expected by this app.
	/// </summary>

	public class DbMigration
	{
		private OutputPanel _OutputPanel;
		public string FileName = String.Empty;
		public int DbVersion;
		public int DbRelease;
		public string DbBuild = String.Empty;
		public Exception LastException;
		private bool HaveOutput;

		#region Constructor
		public DbMigration(int version, int release, string build)
		{
			this.DbVersion = version;
			this.DbRelease = release;
			this.DbBuild = build;
		}

		public DbMigration(OutputPanel output, int version, int release, string build) : this(version, release, build)
		{
			this._OutputPanel = output;
			this.HaveOutput = true;
		}
		#endregion Constructor

		#region Migrations
		#region Upgrade from previous design revisions
		public bool Upgrade(string file)
		{
			// Convert db filename to full pathname
			if (file.StartsWith("|DataDirectory|"))
			{
				// "|DataDirectory|" is 15 characters, so Substring(16) also drops the separator
				// after it; "|DataDirectory|\x.sdf" becomes BaseDirectory plus "x.sdf".
				file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file.Substring(16));
			}

			SqlCeDbi dbi = new SqlCeDbi(this._OutputPanel, false);
			if (!dbi.OpenConnection(file))
			{
				return false;
			}

			// Fetch db design rev. Handle possible early errors.
			int version = 0;
			int release = 0;
			bool goodFetch = true;
			String q = "select * from ApplicationAttr";
			SqlCeDataReader reader = dbi.ExecuteReader(q);
			if (reader != null)
			{
				if (reader.Read())
				{
					// Only the version is parsed outside a try, so a missing or non-numeric
					// DbVersion column throws out of Upgrade.
					version = Int16.Parse(reader["DbVersion"].ToString());
					try
					{
						release = Int16.Parse(reader["DbRelease"].ToString());
					}
					catch (Exception)
					{
						// Older designs named this column DbLevel; if neither parses, Upgrade
						// returns false below and leaves the file as it is.
						try
						{
							release = Int16.Parse(reader["DbLevel"].ToString());
						}
						catch (Exception e)
						{
							LastException = e;
							goodFetch = false;
						}
					}
				}
				else
				{
					goodFetch = false;
				}
				reader.Close();
			}
			else
			{
				LastException = dbi.LastException;
				goodFetch = false;
			}
			// The connection must be closed before the file is moved, or the move can fail on a
			// file still held open.
			dbi.CloseConnection();
			if (!goodFetch)
			{
				return false;
			}
			// A file already at this app's design has nothing to migrate; its event tables lack
			// the older SoundsOn column that the copy reads.
			if (version == this.DbVersion && release == this.DbRelease)
			{
				return true;
			}

			// Make a copy of the database before making changes
			// Version 3 release 1 gives "x.sdf.org31"; digits run together, so 3/11 and 31/1
			// give the same name.
			string backupFile = file + ".org" + version.ToString() + release.ToString();
			try
			{
				// Moving then copying keeps the original as the backup, and the working file
				// is a fresh copy of it.
				File.Move(file, backupFile);
			}
			catch (Exception e)
			{
				LastException = e;
				return false;
			}
			try
			{
				File.Copy(backupFile, file);
			}
			catch (Exception e)
			{
				LastException = e;
				return false;
			}

			// Open db
			if (!dbi.OpenConnection(file))
			{
				LastException = dbi.LastException;
				return false;
			}

			// Delete old tables
			q = "drop table ApplicationAttr";
			if (!dbi.ExecuteCommand(q))
			{
				LastException = dbi.LastException;
				dbi.CloseConnection();
				return false;
			}
			q = "drop table EventAttr";
			if (!dbi.ExecuteCommand(q))
			{
				LastException = dbi.LastException;
				dbi.CloseConnection();
				return false;
			}
			q = "drop table EventDetail";
			if (!dbi.ExecuteCommand(q))
			{
				LastException = dbi.LastException;
				dbi.CloseConnection();
				return false;
			}
			dbi.CloseConnection();

			// Rebuild basic db structures with a current build of the source
			DatabaseActions31 actions = new DatabaseActions31(_OutputPanel);

			DatabaseActions31.BuildInfo binfo = new DatabaseActions31.BuildInfo();
			binfo.Version = this.DbVersion;
			binfo.Release = this.DbRelease;
			binfo.Build = this.DbBuild;
			// Tables are rebuilt with this app's version, release and build, not the ones read
			// from the file.
			goodFetch = actions.CreateTables(file, binfo, true);

			// Copy data to db from previous build

			if (goodFetch)
			{
				// Data is read from the untouched backup, since the working file's old tables
				// are gone.
				goodFetch = actions.PopulateTables(file, backupFile);
			}

			return goodFetch;
		}
		#endregion Upgrades from previous design revisions

		#endregion Migrations
	}
}
