/*
 * Checks database creation, table rebuilds, error reporting, panel messages and upgrades against
 * real files in a per-test temporary folder. NewDatabase builds a file through DatabaseActions31,
 * and OlderDatabase reshapes one into the older design. Execute and Insert write through SqlCeDbi
 * with positional parameters, and Rows reads values back typed by each column's declared type.
 * Every helper opens and closes its own connection, so no connection stays open between steps,
 * which the upgrade test relies on when it counts open file descriptors.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using PostTimeAppLib.Controls;
using Xunit;

// Windows Forms under Mono is driven by one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PostTimeAppLib.Database.Tests
{
	/// <summary>
	/// xUnit makes a new instance for each test, so every test gets its own folder and panel, and
	/// Dispose removes them afterwards.
	/// </summary>
	public class DatabaseTests : IDisposable
	{
		// The older design's event columns that must hold a value; the first five are set by each test.
		private const string EventColumns = "EventId,EventName,SoundsOn,ShowOdds,StartTime,ValueSymbol,HouseTake,ExoticTake,BankTake,TotalRaces,PayoutControl,DailyDoubleEnabled,DailyDoublePrize,LateDoubleEnabled,LateDoublePrize,LateDoubleRace,DoublesBetAmount,DoublesPrizeMin,RollDoubles,SweepEnabled,SweepRaces,SweepPicks,SweepPrize,SweepPrizeMin,SweepBetAmount,ShowBoard,ShowMessage,ShowLegends,ShowPayouts,ShowCallVideo,AutoStartRace,RaceInterval,BetweenTimer,Status";
		/// <summary>
		/// This is the EventDetail counterpart of EventColumns, and each test sets at least its
		/// first five columns.
		/// </summary>
		private const string DetailColumns = "EventId,EventDate,SoundsOn,ShowOdds,StartTime,EventTime,EventCode,ValueSymbol,HouseTake,ExoticTake,BankTake,TotalRaces,PayoutControl,LastTicketNbr,LatePayoutAmount,DoublesBetAmount,RollDoubles,DailyDoubleEnabled,DailyDoublePrize,DailyDoublePayout,DailyDoubleWinners,DailyDoubleClaimed,LateDoubleEnabled,LateDoubleRace,LateDoublePrize,LateDoublePayout,LateDoubleWinners,LateDoubleClaimed,SweepEnabled,SweepRaces,SweepPicks,SweepBetAmount,SweepPrize,SweepPayout,SweepWinners,SweepClaimed,ShowBoard,ShowMessage,ShowLegends,ShowPayouts,ShowCallVideo,AutoStartRace,RaceInterval,BetweenTimer,Status";
		/// <summary>
		/// This is the StartTime that CreateTables seeds in the settings row; two tests assert it.
		/// </summary>
		private static readonly DateTime SeededStart = new DateTime(2014, 1, 1, 12, 0, 0);

		/// <summary>
		/// A random name keeps the folders of separate instances apart.
		/// </summary>
		private string _Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private OutputPanel _Panel = new OutputPanel();

		public DatabaseTests()
		{
			Directory.CreateDirectory(this._Folder);
		}

		public void Dispose()
		{
			this._Panel.Dispose();
			Directory.Delete(this._Folder, true);
		}

		private static DatabaseActions31.BuildInfo Info(int version, int release, string build)
		{
			DatabaseActions31.BuildInfo info = new DatabaseActions31.BuildInfo();
			info.Version = version;
			info.Release = release;
			info.Build = build;
			return info;
		}

		/// <summary>
		/// Passing false creates a fresh database. The asserts stop the test at setup if either
		/// step fails.
		/// </summary>
		private string NewDatabase(string name, int version, int release, string build)
		{
			string file = Path.Combine(this._Folder, name);
			DatabaseActions31 actions = new DatabaseActions31(this._Panel);
			Assert.True(actions.CreateDatabase(file));
			Assert.True(actions.CreateTables(file, Info(version, release, build), false));
			return file;
		}

		// An older design, version 2 release 5: ApplicationAttr has DbLevel instead of DbRelease,
		// and the event tables have SoundsOn instead of SoundLevel and SoundThemeId.
		private string OlderDatabase(string name)
		{
			string file = this.NewDatabase(name, 2, 5, "old");
			Execute(file, "alter table ApplicationAttr drop column DbRelease");
			Execute(file, "alter table ApplicationAttr add DbLevel tinyint");
			// The new DbLevel column starts empty, so it is given the older release number, 5.
			Execute(file, "update ApplicationAttr set DbLevel = @p0", 5);
			foreach (string table in new string[] { "EventAttr", "EventDetail" })
			{
				Execute(file, "alter table " + table + " drop column SoundLevel");
				Execute(file, "alter table " + table + " drop column SoundThemeId");
				Execute(file, "alter table " + table + " add SoundsOn bit");
			}
			return file;
		}

		// Runs new SQL with its values as the parameters @p0, @p1...
		private static void Execute(string file, string sql, params object[] values)
		{
			// The open is asserted, so a missing file fails the test here rather than at the
			// command.
			SqlCeDbi dbi = new SqlCeDbi();
			Assert.True(dbi.OpenConnection(file));
			SqlCeCommand command = new SqlCeCommand(sql, dbi.DatabaseConnection);
			for (int i = 0; i < values.Length; i++)
			{
				command.Parameters.AddWithValue("@p" + i, values[i]);
			}
			command.ExecuteNonQuery();
			dbi.CloseConnection();
		}

		// Inserts a row; the columns named past the given values get 0.
		private static void Insert(string file, string table, string columns, params object[] values)
		{
			string[] names = columns.Split(',');
			object[] all = new object[names.Length];
			for (int i = 0; i < names.Length; i++)
			{
				// For example, RaceDetail's six columns with the values 1, 20140101, 1900 and 2
				// give Status and BetAmount the value 0.
				all[i] = i < values.Length ? values[i] : 0;
			}
			// For three columns this gives "@p0,@p1,@p2", matching the names Execute assigns.
			string places = String.Join(",", Enumerable.Range(0, names.Length).Select(i => "@p" + i));
			Execute(file, "insert into " + table + " (" + columns + ") values (" + places + ")", all);
		}

		// The rows a query gives, each as the values of the named columns.
		private static List<object[]> Rows(string file, string sql, params string[] columns)
		{
			SqlCeDbi dbi = new SqlCeDbi();
			Assert.True(dbi.OpenConnection(file));
			SqlCeDataReader reader = dbi.ExecuteReader(sql);
			Assert.NotNull(reader);
			List<object[]> rows = new List<object[]>();
			while (reader.Read())
			{
				// With no columns named, each row is an empty array, so callers can still count
				// rows. Naming a column the result lacks throws.
				rows.Add(columns.Select(column => reader[column]).ToArray());
			}
			reader.Close();
			dbi.CloseConnection();
			return rows;
		}

		/// <summary>
		/// readlink returns the number of bytes written, with no terminating zero, or -1 on error.
		/// That is why only a positive length is decoded, and only that many bytes.
		/// </summary>
		[DllImport("libc")]
		private static extern int readlink(string path, byte[] buffer, int size);

		// How many of this process's file descriptors stand open on file, as Linux's /proc tells.
		private static int OpenHandles(string file)
		{
			byte[] buffer = new byte[4096];
			// Each entry in /proc/self/fd is a link to the path its descriptor has open, so
			// matching entries are counted.
			return Directory.GetFiles("/proc/self/fd").Count(fd =>
			{
				int length = readlink(fd, buffer, buffer.Length);
				return length > 0 && Encoding.UTF8.GetString(buffer, 0, length) == file;
			});
		}

		[Fact]
		public void CreateDatabase_MakesTheTablesAndSeedsTheSettingsRow()
		{
			string file = this.NewDatabase("new.sdf", 3, 1, "a");

			// The application and database version fields both carry the BuildInfo values. Tinyint
			// columns read back as byte and smallint columns as short.
			Assert.Equal(new object[] { (byte)3, (byte)1, "a", (byte)3, (byte)1, "a", false, "admin", "$", (short)1, true, SeededStart, (short)10 },
				Rows(file, "select * from ApplicationAttr", "AppVersion", "AppRelease", "AppBuild", "DbVersion", "DbRelease", "DbBuild",
					"PasswordProtect", "AdminPassword", "ValueSymbol", "SoundThemeId", "ShowOdds", "StartTime", "RaceInterval").Single());
			foreach (string table in new string[] { "EventAttr", "EventDetail", "RaceAttr", "RaceDetail", "TicketDetail" })
			{
				Assert.Empty(Rows(file, "select * from " + table));
			}
			Assert.Contains("Table created.", this._Panel.Text);
		}

		[Fact]
		public void CreateTables_ForAnUpgradeKeepsRacesAndTickets_CreateDatabaseRefusesAFileThatExists()
		{
			string file = this.NewDatabase("new.sdf", 3, 1, "a");
			Insert(file, "RaceAttr", "EventId,RaceNbr,BetAmount", 1, 2, 5);
			Insert(file, "RaceDetail", "EventId,EventDate,EventTime,RaceNbr,Status,BetAmount", 1, 20140101, 1900, 2);
			Insert(file, "TicketDetail", "BarCode,TicketType,Voided,RaceArray,HorseArray", "0001", 1, true, "1", "2");
			DatabaseActions31 actions = new DatabaseActions31(this._Panel);

			// Passing true rewrites the settings row with release 2 but leaves the race and ticket
			// rows.
			Assert.True(actions.CreateTables(file, Info(3, 2, "c"), true));

			Assert.Equal((byte)2, Rows(file, "select * from ApplicationAttr", "DbRelease").Single()[0]);
			foreach (string table in new string[] { "RaceAttr", "RaceDetail", "TicketDetail" })
			{
				Assert.Single(Rows(file, "select * from " + table));
			}
			// The file now exists, so CreateDatabase returns false and records the exception
			// instead of throwing.
			Assert.False(actions.CreateDatabase(file));
			Assert.NotNull(actions.LocalDbi.LastException);
		}

		[Fact]
		public void CreateTicketDetail_EmptiesTheTableOfAFile()
		{
			string file = this.NewDatabase("new.sdf", 3, 1, "a");
			Insert(file, "TicketDetail", "BarCode,TicketType,Voided,RaceArray,HorseArray", "0001", 1, false, "1", "2");

			Assert.True(new DatabaseActions31(this._Panel).createTicketDetail(file));

			Assert.Empty(Rows(file, "select * from TicketDetail"));
			// Without a panel, a missing file is told through the result alone, and is not created.
			string missing = Path.Combine(this._Folder, "missing.sdf");
			// A null panel is accepted.
			Assert.False(new DatabaseActions31(null).createTicketDetail(missing));
			Assert.False(File.Exists(missing));
		}

		[Fact]
		public void SqlCeDbi_RunsStatementsAndReadsTheRowsBack()
		{
			string file = this.NewDatabase("new.sdf", 3, 1, "a");
			SqlCeDbi dbi = new SqlCeDbi(this._Panel, false);

			Assert.True(dbi.OpenConnection(file));
			Assert.True(dbi.ExecuteCommand("create table [Copy] ([Id] [int] NOT NULL, [Made] [datetime] NOT NULL, [Name] [nvarchar](12) NULL)"));
			Assert.True(dbi.ExecuteCommand("insert into [Copy] select AppVersion, StartTime, AdminPassword from ApplicationAttr"));
			SqlCeDataReader reader = dbi.ExecuteReader("select * from [Copy]");

			Assert.True(reader.Read());
			// AppVersion, a byte, comes back as int 3 because the copy's Id column is declared
			// int.
			Assert.Equal(new object[] { 3, SeededStart, "admin" }, new object[] { reader["Id"], reader["Made"], reader["Name"] });
			Assert.Throws<IndexOutOfRangeException>(() => reader["Missing"]);
			Assert.False(reader.Read());
			reader.Close();
			Assert.True(dbi.CloseConnection());
		}

		[Fact]
		public void SqlCeDbi_ReportsAMissingFileAndBadSql()
		{
			SqlCeDbi dbi = new SqlCeDbi(this._Panel, false);
			Assert.False(dbi.OpenConnection(Path.Combine(this._Folder, "missing.sdf")));
			Assert.NotNull(dbi.LastException);

			// Without this reset, the exception kept from the failed open would satisfy the next
			// NotNull on its own.
			dbi.LastException = null;
			Assert.True(dbi.OpenConnection(this.NewDatabase("new.sdf", 3, 1, "a")));
			Assert.False(dbi.ExecuteCommand("select from nowhere"));
			Assert.NotNull(dbi.LastException);
		}

		[Fact]
		public void OutputPanel_ShowsEachStepsMessagesInOrder()
		{
			string missing = Path.Combine(this._Folder, "missing.sdf");

			// Built with true, the connection writes the messages checked below to the panel.
			new SqlCeDbi(this._Panel, true).OpenConnection(missing);

			Assert.StartsWith("Opening database connection: " + missing + Environment.NewLine +
				"Open failed for database connection: " + missing + Environment.NewLine +
				"Failure reason: ", this._Panel.Text);
		}

		[Fact]
		public void Upgrade_CarriesSettingsAndEventsOverAndKeepsTheOriginal()
		{
			string file = this.OlderDatabase("old.sdf");
			DateTime start = new DateTime(2015, 3, 4, 19, 30, 0);
			// The password and the event name "Bob's night" both hold an apostrophe, and both are
			// read back unchanged.
			Execute(file, "update ApplicationAttr set PasswordProtect = @p0, AdminPassword = @p1, RaceInterval = @p2, StartTime = @p3", true, "se'cret", 12, start);
			Insert(file, "EventAttr", EventColumns, 1, "Bob's night", true, true, start);
			// Row 2 has ValueSymbol "$", HouseTake 0, and null exotic and bank takes. Every
			// remaining column is 0.
			Insert(file, "EventAttr", EventColumns, 2, "Second", false, false, start, "$", 0, DBNull.Value, DBNull.Value);
			Insert(file, "EventDetail", DetailColumns, 1, 20150304, true, true, start);
			Insert(file, "EventDetail", DetailColumns, 2, 20150305, false, false, start, 0, "A", "$", 0, DBNull.Value, DBNull.Value);
			Insert(file, "RaceAttr", "EventId,RaceNbr,BetAmount", 1, 2, 5);

			Assert.True(new DbMigration(this._Panel, 3, 1, "b").Upgrade(file));

			// After Upgrade, no descriptor in this process is still open on the upgraded file.
			Assert.Equal(0, OpenHandles(file));
			// The original is kept beside it under the ".org25" suffix, still with DbLevel and
			// SoundsOn.
			Assert.Equal((byte)5, Rows(file + ".org25", "select * from ApplicationAttr", "DbLevel").Single()[0]);
			Assert.Equal(2, Rows(file + ".org25", "select * from EventAttr", "SoundsOn").Count);
			Assert.Equal(new object[] { (byte)3, (byte)1, "b", true, "se'cret", (short)12, start },
				Rows(file, "select * from ApplicationAttr", "DbVersion", "DbRelease", "DbBuild", "PasswordProtect", "AdminPassword", "RaceInterval", "StartTime").Single());
			foreach (string table in new string[] { "EventAttr", "EventDetail" })
			{
				List<object[]> events = Rows(file, "select * from " + table + " order by EventId", "EventId", "SoundLevel", "SoundThemeId", "ShowOdds", "StartTime", "ExoticTake", "BankTake");
				// Event 1, with SoundsOn true, comes out with SoundLevel 0. Event 2, with SoundsOn
				// false, comes out with 2. Both get SoundThemeId 1.
				Assert.Equal(new object[] { (byte)1, (byte)0, (short)1, true, start, (byte)0, (byte)0 }, events[0]);
				// Unset takes stay unset.
				Assert.Equal(new object[] { (byte)2, (byte)2, (short)1, false, start, DBNull.Value, DBNull.Value }, events[1]);
			}
			Assert.Equal("Bob's night", Rows(file, "select * from EventAttr order by EventId", "EventName")[0][0]);
			Assert.Equal(new object[] { (byte)1, (byte)2, (byte)5 }, Rows(file, "select * from RaceAttr", "EventId", "RaceNbr", "BetAmount").Single());
		}

		[Fact]
		public void Upgrade_OfAFileWithNoEventsSucceeds_OfACurrentFileKeepsItsEvents_WithNoSettingsRowFailsAndLeavesTheFile()
		{
			string noEvents = this.OlderDatabase("noevents.sdf");
			Assert.True(new DbMigration(this._Panel, 3, 1, "b").Upgrade(noEvents));
			Assert.Equal((byte)1, Rows(noEvents, "select * from ApplicationAttr", "DbRelease").Single()[0]);

			string current = this.NewDatabase("current.sdf", 3, 1, "a");
			// The Replace gives the current design's columns, so 1, "Friday", 2 and 3 fill
			// EventId, EventName, SoundLevel and SoundThemeId.
			Insert(current, "EventAttr", EventColumns.Replace("SoundsOn", "SoundLevel,SoundThemeId"), 1, "Friday", 2, 3);
			Assert.True(new DbMigration(this._Panel, 3, 1, "b").Upgrade(current));
			Assert.Equal(new object[] { "Friday", (byte)2, (short)3 }, Rows(current, "select * from EventAttr", "EventName", "SoundLevel", "SoundThemeId").Single());

			string noRow = this.OlderDatabase("norow.sdf");
			Execute(noRow, "delete from ApplicationAttr");
			// With the settings row deleted, Upgrade returns false. The constructor without a
			// panel is used here.
			Assert.False(new DbMigration(3, 1, "b").Upgrade(noRow));
			Assert.Empty(Rows(noRow, "select * from ApplicationAttr", "DbLevel"));
			Assert.Empty(Rows(noRow, "select * from EventAttr", "SoundsOn"));
		}
	}
}
