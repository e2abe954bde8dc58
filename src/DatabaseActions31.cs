/*
 * Builds and fills a SQL Server Compact database of application, event, race and ticket tables
 * through one SqlCeDbi connection that all the table methods share. CreateTables opens the target
 * file, drops and recreates each table in turn, seeds ApplicationAttr with one row from a
 * BuildInfo, and closes the connection. PopulateTables then reopens the target and copies
 * settings, event attributes and event details from a second database file, reading it through a
 * separate SqlCeDbi for each copy. The table methods treat an empty database name as "use the
 * connection the caller already opened" and a non-empty name as "open and close my own". Progress
 * and errors go to the optional OutputPanel, which may be null.
 */
namespace PostTimeAppLib.Database
{
	public class DatabaseActions31
	{
		#region Constructors

		/// <summary>
		/// Output may be null; every write to it below is guarded. The same two constructor
		/// arguments, Output and false, are used again for each source connection the copy methods
		/// open.
		/// </summary>
		public DatabaseActions31(PostTimeAppLib.Controls.OutputPanel op)
		{
			this.Output=op;
			this._LocalDbi=new SqlCeDbi(this.Output,false);
		}

		#endregion

		#region Private Data

		/// <summary>
		/// Optional log target; when it is null, all messages are skipped but the database work
		/// still runs.
		/// </summary>
		private PostTimeAppLib.Controls.OutputPanel Output;

		/// <summary>
		/// The one target connection shared by every create, update and load method. CreateTables
		/// and PopulateTables open it, and the table methods given an empty database name run on it
		/// as they find it.
		/// </summary>
		private SqlCeDbi _LocalDbi;

		#endregion

		#region Public Properties

		/// <summary>
		/// Exposed so a caller can open the target connection before calling a single-table create
		/// method with an empty database name, since that method does not open one itself.
		/// </summary>
		public SqlCeDbi LocalDbi
		{
			get
			{
				return(this._LocalDbi);
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Delegates straight to SqlCeDbi and leaves the file without tables, so CreateTables must
		/// follow to give it a schema.
		/// </summary>
		public bool CreateDatabase(string database)
		{
			return(this._LocalDbi.CreateDatabase(database));
		}

		/// <summary>
		/// Returns false at the first step that fails, after closing the connection, and returns
		/// true only when every step for the chosen mode succeeded. With upgrade true, only
		/// ApplicationAttr, EventAttr and EventDetail are dropped and rebuilt; RaceAttr, RaceDetail
		/// and TicketDetail are not touched, so their rows survive. With upgrade false, all six
		/// tables are rebuilt empty except for the seeded ApplicationAttr row.
		/// </summary>
		public bool CreateTables(string database,BuildInfo info,bool upgrade)
		{
			// If the file cannot be opened, nothing is written and there is no connection to
			// close.
			if(!this.LocalDbi.OpenConnection(database))
				return(false);

			if(this.Output!=null)
				this.Output.AppendLine(string.Empty);

			// Each table method gets an empty database name here, so it works on this open
			// connection and leaves it open on success. When its create or seed step fails, the
			// method has already closed the connection before the close below runs.
			if(!this.createApplicationAttr(info))
			{
				this.LocalDbi.CloseConnection();
				return(false);
			}
			if(!this.createEventAttr())
			{
				this.LocalDbi.CloseConnection();
				return(false);
			}
			if(!this.createEventDetail())
			{
				this.LocalDbi.CloseConnection();
				return(false);
			}
			if(!upgrade)
			{
				if(!this.createRaceAttr())
				{
					this.LocalDbi.CloseConnection();
					return(false);
				}
				if(!this.createRaceDetail())
				{
					this.LocalDbi.CloseConnection();
					return(false);
				}
				if(!this.createTicketDetail())
				{
					this.LocalDbi.CloseConnection();
					return(false);
				}
			}
			// Reached only when every step succeeded.
			this.LocalDbi.CloseConnection();

			if(this.Output!=null)
				this.Output.AppendLine(string.Empty);

			return(true);
		}

		/// <summary>
		/// Copies data from the database at fromdb into the tables of database that CreateTables
		/// built. It depends on that order: updateApplicationAttr changes the seeded
		/// ApplicationAttr row instead of inserting one, and the load methods insert into EventAttr
		/// and EventDetail without clearing them first. Rerunning it against a target that already
		/// holds the same events therefore fails on their primary keys. Returns false at the first
		/// failing step, after closing the target connection.
		/// </summary>
		public bool PopulateTables(string database,string fromdb)
		{
			if(!this.LocalDbi.OpenConnection(database))
				return(false);

			if(this.Output!=null)
				this.Output.AppendLine(string.Empty);

			// The order is settings first, then event attributes, then event details. Each copy
			// opens and closes its own connection to fromdb, while LocalDbi stays open on the
			// target throughout.
			if(!this.updateApplicationAttr(fromdb))
			{
				this.LocalDbi.CloseConnection();
				return(false);
			}
			if(!this.loadEventAttr(fromdb))
			{
				this.LocalDbi.CloseConnection();
				return(false);
			}
			if(!this.loadEventDetail(fromdb))
			{
				this.LocalDbi.CloseConnection();
				return(false);
			}
			this.LocalDbi.CloseConnection();

			if(this.Output!=null)
				this.Output.AppendLine(string.Empty);

			return(true);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Passes an empty database name, so the table is built on the connection CreateTables
		/// already opened.
		/// </summary>
		private bool createApplicationAttr(BuildInfo info)
		{
			return(this.createApplicationAttr(string.Empty,info));
		}

		/// <summary>
		/// Drops, recreates and seeds ApplicationAttr. An empty database name means the caller owns
		/// an open connection, which is left open on success; a non-empty name is opened here and
		/// closed before returning true. A failed create or seed closes the connection in either
		/// case and returns false.
		/// </summary>
		public bool createApplicationAttr(string database,BuildInfo info)
		{
			if(this.Output!=null)
				this.Output.AppendLine("*** Beginning Application Attributes table processing...");
			// database must not be null, because Equals is called on it directly. A failed open is
			// reported through LastException and returns false before anything is dropped.
			if((!database.Equals(string.Empty))&&(!this.LocalDbi.OpenConnection(database)))
			{
				if(this.Output!=null)
					this.Output.AppendLine("Table processing failed: " + this.LocalDbi.LastException.Message);
				return(false);
			}

			// drop table
			string strcmd="drop table [ApplicationAttr]";
			// A failed drop is only logged and not treated as an error, so a new file without this
			// table still goes on to the create step.
			if(this.LocalDbi.ExecuteCommand(strcmd))
			{
				if(this.Output!=null)
					this.Output.AppendLine("Table dropped.");
			}
			else
			{
				if(this.Output!=null)
					this.Output.AppendLine("Unable to drop table: " + this.LocalDbi.LastException.Message);
			}

			// create table
			strcmd="create table [ApplicationAttr]";
			strcmd+="(";
			strcmd+="[AppVersion] [tinyint] NOT NULL,";
			strcmd+="[AppRelease] [tinyint] NOT NULL,";
			strcmd+="[AppBuild] [nvarchar] (10) NOT NULL,";
			strcmd+="[DbVersion] [tinyint] NOT NULL,";
			strcmd+="[DbRelease] [tinyint] NOT NULL,";
			strcmd+="[DbBuild] [nvarchar] (10) NOT NULL,";
			strcmd+="[PasswordProtect] [bit] NOT NULL,";
			strcmd+="[AdminPassword] [nvarchar](12) NULL,";
			strcmd+="[ValueSymbol] [nvarchar](1) NOT NULL,";
			strcmd+="[PayoutControl] [tinyint] NOT NULL,";
			strcmd+="[SoundLevel] [tinyint] NOT NULL,";
			strcmd+="[SoundThemeId] [smallint] NOT NULL,";
			strcmd+="[ShowOdds] [bit] NOT NULL,";
			strcmd+="[ShowBoard] [bit] NOT NULL,";
			strcmd+="[ShowMessage] [bit] NOT NULL,";
			strcmd+="[ShowLegends] [bit] NOT NULL,";
			strcmd+="[ShowPayouts] [bit] NOT NULL,";
			strcmd+="[ShowCallVideo] [bit] NOT NULL,";
			strcmd+="[AutoStartRace] [bit] NOT NULL,";
			strcmd+="[StartTime] [datetime] NOT NULL,";
			strcmd+="[RaceInterval] [smallint] NOT NULL,";
			strcmd+="[BetweenTimer] [bit] NOT NULL";
			strcmd+=")";
			// The schema keeps the application and database version fields side by side; the seed
			// below fills both sets from the same BuildInfo.
			if(this.LocalDbi.ExecuteCommand(strcmd))
			{
				if(this.Output!=null)
					this.Output.AppendLine("Table created.");
			}
			else
			{
				if(this.Output!=null)
				{
					this.Output.AppendLine("Unable to create table: " + this.LocalDbi.LastException.Message);
					this.Output.AppendLine(string.Empty);
				}
				// When database was empty, this also ends the connection the caller opened.
				this.LocalDbi.CloseConnection();
				if(this.Output!=null)
					this.Output.AppendLine(string.Empty);
				return(false);
			}

			// initialize table
			strcmd="insert into [ApplicationAttr] (AppVersion,AppRelease,AppBuild,DbVersion,DbRelease,DbBuild,PasswordProtect,AdminPassword,ValueSymbol,PayoutControl,SoundLevel,SoundThemeId,ShowOdds,ShowBoard,ShowMessage,ShowLegends,ShowPayouts,ShowCallVideo,AutoStartRace,StartTime,RaceInterval,BetweenTimer) values ("+
				info.Version.ToString()+","+
				info.Release.ToString()+",'"+
				info.Build+"',"+
				info.Version.ToString()+","+
				info.Release.ToString()+",'"+
				info.Build+"',0,'admin','$',2,0,1,1,0,0,1,1,1,1,'2014-01-01 12:00:00.000',10,1)";
			// Example: a BuildInfo with Version 3, Release 1 and Build "100" seeds AppVersion 3,
			// AppRelease 1 and AppBuild '100', and the same three values into DbVersion, DbRelease
			// and DbBuild. The remaining columns get fixed defaults in column order, starting with
			// PasswordProtect 0.
			if(this.LocalDbi.ExecuteCommand(strcmd))
			{
				if(this.Output!=null)
				{
					this.Output.AppendLine("Table data initialized.");
					this.Output.AppendLine(string.Empty);
				}
			}
			else
			{
				if(this.Output!=null)
				{
					this.Output.AppendLine("Unable to initialize table data: " + this.LocalDbi.LastException.Message);
					this.Output.AppendLine(string.Empty);
				}
				this.LocalDbi.CloseConnection();
				if(this.Output!=null)
					this.Output.AppendLine(string.Empty);
				return(false);
			}

			// Only a connection this method opened is closed here; with an empty name, the
			// caller's connection stays open for the next table.
			if(!database.Equals(string.Empty))
			{
				this.LocalDbi.CloseConnection();
				if(this.Output!=null)
					this.Output.AppendLine(string.Empty);
			}
			return(true);
		}

		public bool createEventAttr()
		{
			return(this.createEventAttr(string.Empty));
		}

		/// <summary>
		/// Drops and recreates an empty EventAttr with the same open, drop, create and close steps
		/// as createApplicationAttr, but seeds no rows; PopulateTables fills it later through
		/// loadEventAttr.
		/// </summary>
		public bool createEventAttr(string database)
		{
			if(this.Output!=null)
				this.Output.AppendLine("*** Beginning Event Attributes table processing...");
			if((!database.Equals(string.Empty))&&(!this.LocalDbi.OpenConnection(database)))
			{
				if(this.Output!=null)
					this.Output.AppendLine("Table processing failed: " + this.LocalDbi.LastException.Message);
				return(false);
			}

			// drop table
			string strcmd="drop table [EventAttr]";
			if(this.LocalDbi.ExecuteCommand(strcmd))
			{
				if(this.Output!=null)
					this.Output.AppendLine("Table dropped.");
			}
			else
			{
				if(this.Output!=null)
					this.Output.AppendLine("Unable to drop table: " + this.LocalDbi.LastException.Message);
			}

			// create table
			strcmd="create table [EventAttr]";
			strcmd+="(";
			strcmd+="[EventId] [tinyint] NOT NULL,";
			strcmd+="[EventName] [nvarchar](50) NOT NULL,";
			strcmd+="[EventMessage] [nvarchar](50) NULL,";
			strcmd+="[EventPassword] [nvarchar](12) NULL,";
			strcmd+="[ValueSymbol] [nvarchar](1) NOT NULL,";
			strcmd+="[HouseTake] [tinyint] NOT NULL,";
			strcmd+="[ExoticTake] [tinyint] NULL,";
			strcmd+="[BankTake] [tinyint] NULL,";
			strcmd+="[TotalRaces] [tinyint] NOT NULL,";
			strcmd+="[PayoutControl] [tinyint] NOT NULL,";
			strcmd+="[DailyDoubleEnabled] [bit] NOT NULL,";
			strcmd+="[DailyDoublePrize] [smallint] NOT NULL,";
			strcmd+="[DailyDoubleMessage] [nvarchar](50) NULL,";
			strcmd+="[LateDoubleEnabled] [bit] NOT NULL,";
			strcmd+="[LateDoublePrize] [smallint] NOT NULL,";
			strcmd+="[LateDoubleRace] [tinyint] NOT NULL,";
			strcmd+="[LateDoubleMessage] [nvarchar](50) NULL,";
			strcmd+="[DoublesBetAmount] [tinyint] NOT NULL,";
			strcmd+="[DoublesPrizeMin] [smallint] NOT NULL,";
			strcmd+="[RollDoubles] [bit] NOT NULL,";
			strcmd+="[SweepEnabled] [bit] NOT NULL,";
			strcmd+="[SweepRaces] [tinyint] NOT NULL,";
			strcmd+="[SweepPicks] [tinyint] NOT NULL,";
			strcmd+="[SweepPrize] [smallint] NOT NULL,";
			strcmd+="[SweepPrizeMin] [smallint] NOT NULL,";
			strcmd+="[SweepBetAmount] [tinyint] NOT NULL,";
			strcmd+="[SweepMessage] [nvarchar](50) NULL,";
			strcmd+="[SoundLevel] [tinyint] NOT NULL,";
			strcmd+="[SoundThemeId] [smallint] NOT NULL,";
			strcmd+="[ShowOdds] [bit] NOT NULL,";
			strcmd+="[ShowBoard] [bit] NOT NULL,";
			strcmd+="[ShowMessage] [bit] NOT NULL,";
			strcmd+="[ShowLegends] [bit] NOT NULL,";
			strcmd+="[ShowPayouts] [bit] NOT NULL,";
			strcmd+="[ShowCallVideo] [bit] NOT NULL,";
			strcmd+="[AutoStartRace] [bit] NOT NULL,";
			strcmd+="[StartTime] [datetime] NOT NULL,";
			strcmd+="[RaceInterval] [smallint] NOT NULL,";
			strcmd+="[BetweenTimer] [bit] NOT NULL,";
			strcmd+="[Status] [bit] NOT NULL,";
			// Allows one row per EventId, so a second source row with the same id makes the
			// loadEventAttr insert fail.
			strcmd+="Primary Key (EventId)";
			strcmd+=")";
			if(this.LocalDbi.ExecuteCommand(strcmd))
			{
				if(this.Output!=null)
				{
					this.Output.AppendLine("Table created.");
					this.Output.AppendLine(string.Empty);
				}
			}
			else
			{
				if(this.Output!=null)
				{
					this.Output.AppendLine("Unable to create table: " + this.LocalDbi.LastException.Message);
					this.Output.AppendLine(string.Empty);
				}
				this.LocalDbi.CloseConnection();
				if(this.Output!=null)
					this.Output.AppendLine(string.Empty);
				return(false);
			}

			if(!database.Equals(string.Empty))
			{
				this.LocalDbi.CloseConnection();
				if(this.Output!=null)
					this.Output.AppendLine(string.Empty);
			}
			return(true);
		}

		public bool createEventDetail()
		{
			return(this.createEventDetail(string.Empty));
		}

		/// <summary>
		/// Same steps for EventDetail, which is keyed by event together with integer date and time
		/// columns; it is created empty.
		/// </summary>
		public bool createEventDetail(string database)
		{
			if(this.Output!=null)
				this.Output.AppendLine("*** Beginning Event Detail table processing...");
			if((!database.Equals(string.Empty))&&(!this.LocalDbi.OpenConnection(database)))
			{
				if(this.Output!=null)
					this.Output.AppendLine("Table processing failed: " + this.LocalDbi.LastException.Message);
				return(false);
			}

			// drop table
			string strcmd="drop table [EventDetail]";
			if(this.LocalDbi.ExecuteCommand(strcmd))
			{
				if(this.Output!=null)
					this.Output.AppendLine("Table dropped.");
			}
			else
			{
				if(this.Output!=null)
					this.Output.AppendLine("Unable to drop table: " + this.LocalDbi.LastException.Message);
			}

			// create table
			strcmd="create table [EventDetail]";
			strcmd+="(";
			strcmd+="[EventId] [tinyint] NOT NULL,";
			strcmd+="[EventDate] [int] NOT NULL,";
			strcmd+="[EventTime] [int] NOT NULL,";
			strcmd+="[EventCode] [nvarchar] (3) NOT NULL,";
			strcmd+="[ValueSymbol] [nvarchar](1) NOT NULL,";
			strcmd+="[HouseTake] [tinyint] NOT NULL,";
			strcmd+="[ExoticTake] [tinyint] NULL,";
			strcmd+="[BankTake] [tinyint] NULL,";
			strcmd+="[TotalRaces] [tinyint] NOT NULL,";
			strcmd+="[PayoutControl] [tinyint] NOT NULL,";
			strcmd+="[LastTicketNbr] [smallint] NOT NULL,";
			strcmd+="[LatePayoutAmount] [int] NOT NULL,";
			strcmd+="[DoublesBetAmount] [tinyint] NOT NULL,";
			strcmd+="[RollDoubles] [bit] NOT NULL,";
			strcmd+="[DailyDoubleEnabled] [bit] NOT NULL,";
			strcmd+="[DailyDoublePrize] [smallint] NOT NULL,";
			strcmd+="[DailyDoublePayout] [smallint] NOT NULL,";
			strcmd+="[DailyDoubleWinners] [tinyint] NOT NULL,";
			strcmd+="[DailyDoubleClaimed] [tinyint] NOT NULL,";
			strcmd+="[LateDoubleEnabled] [bit] NOT NULL,";
			strcmd+="[LateDoubleRace] [tinyint] NOT NULL,";
			strcmd+="[LateDoublePrize] [smallint] NOT NULL,";
			strcmd+="[LateDoublePayout] [smallint] NOT NULL,";
			strcmd+="[LateDoubleWinners] [tinyint] NOT NULL,";
			strcmd+="[LateDoubleClaimed] [tinyint] NOT NULL,";
			strcmd+="[SweepEnabled] [bit] NOT NULL,";
			strcmd+="[SweepRaces] [tinyint] NOT NULL,";
			strcmd+="[SweepPicks] [tinyint] NOT NULL,";
			strcmd+="[SweepBetAmount] [tinyint] NOT NULL,";
			strcmd+="[SweepPrize] [smallint] NOT NULL,";
			strcmd+="[SweepPayout] [smallint] NOT NULL,";
			strcmd+="[SweepWinners] [tinyint] NOT NULL,";
			strcmd+="[SweepClaimed] [tinyint] NOT NULL,";
			strcmd+="[SoundLevel] [tinyint] NOT NULL,";
			strcmd+="[SoundThemeId] [smallint] NOT NULL,";
			strcmd+="[ShowOdds] [bit] NOT NULL,";
			strcmd+="[ShowBoard] [bit] NOT NULL,";
			strcmd+="[ShowMessage] [bit] NOT NULL,";
			strcmd+="[ShowLegends] [bit] NOT NULL,";
			strcmd+="[ShowPayouts] [bit] NOT NULL,";
			strcmd+="[ShowCallVideo] [bit] NOT NULL,";
			strcmd+="[AutoStartRace] [bit] NOT NULL,";
			strcmd+="[StartTime] [datetime] NOT NULL,";
			strcmd+="[RaceInterval] [smallint] NOT NULL,";
			strcmd+="[BetweenTimer] [bit] NOT NULL,";
			strcmd+="[Status] [tinyint] NOT NULL,";
			// The three-part key lets one EventId appear many times with different EventDate and
			// EventTime values, but never twice with the same pair.
			strcmd+="Primary Key (EventId,EventDate,EventTime)";
			strcmd+=")";
			if(this.LocalDbi.ExecuteCommand(strcmd))
			{
				if(this.Output!=null)
				{
					this.Output.AppendLine("Table created.");
					this.Output.AppendLine(string.Empty);
				}
			}
			else
			{
				if(this.Output!=null)
				{
					this.Output.AppendLine("Unable to create table: " + this.LocalDbi.LastException.Message);
					this.Output.AppendLine(string.Empty);
				}
				this.LocalDbi.CloseConnection();
				if(this.Output!=null)
					this.Output.AppendLine(string.Empty);
				return(false);
			}

			if(!database.Equals(string.Empty))
			{
				this.LocalDbi.CloseConnection();
				if(this.Output!=null)
					this.Output.AppendLine(string.Empty);
			}
			return(true);
		}

		public bool createRaceAttr()
		{
			return(this.createRaceAttr(string.Empty));
		}

		/// <summary>
		/// Same steps for RaceAttr; CreateTables calls this only when upgrade is false.
		/// </summary>
		public bool createRaceAttr(string database)
		{
			if(this.Output!=null)
				this.Output.AppendLine("*** Beginning Race Attributes table processing...");
			if((!database.Equals(string.Empty))&&(!this.LocalDbi.OpenConnection(database)))
			{
				if(this.Output!=null)
					this.Output.AppendLine("Table processing failed: " + this.LocalDbi.LastException.Message);
				return(false);
			}

			// drop table
			string strcmd="drop table [RaceAttr]";
			if(this.LocalDbi.ExecuteCommand(strcmd))
			{
				if(this.Output!=null)
					this.Output.AppendLine("Table dropped.");
			}
			else
			{
				if(this.Output!=null)
					this.Output.AppendLine("Unable to drop table: " + this.LocalDbi.LastException.Message);
			}

			// create table
			strcmd="create table [RaceAttr]";
			strcmd+="(";
			strcmd+="[EventId] [tinyint] NOT NULL,";
			strcmd+="[RaceNbr] [tinyint] NOT NULL,";
			strcmd+="[BetAmount] [tinyint] NOT NULL,";
			// Allows one row per race number within an event.
			strcmd+="Primary Key (EventId,RaceNbr)";
			strcmd+=")";
			if(this.LocalDbi.ExecuteCommand(strcmd))
			{
				if(this.Output!=null)
				{
					this.Output.AppendLine("Table created.");
					this.Output.AppendLine(string.Empty);
				}
			}
			else
			{
				if(this.Output!=null)
				{
					this.Output.AppendLine("Unable to create table: " + this.LocalDbi.LastException.Message);
					this.Output.AppendLine(string.Empty);
				}
				this.LocalDbi.CloseConnection();
				if(this.Output!=null)
					this.Output.AppendLine(string.Empty);
				return(false);
			}

			if(!database.Equals(string.Empty))
			{
				this.LocalDbi.CloseConnection();
				if(this.Output!=null)
					this.Output.AppendLine(string.Empty);
			}
			return(true);
		}

		public bool createRaceDetail()
		{
			return(this.createRaceDetail(string.Empty));
		}

		/// <summary>
		/// Same steps for RaceDetail, which is rebuilt only when upgrade is false.
		/// </summary>
		public bool createRaceDetail(string database)
		{
			if(this.Output!=null)
				this.Output.AppendLine("*** Beginning Race Detail table processing...");
			if((!database.Equals(string.Empty))&&(!this.LocalDbi.OpenConnection(database)))
			{
				if(this.Output!=null)
					this.Output.AppendLine("Table processing failed: " + this.LocalDbi.LastException.Message);
				return(false);
			}

			// drop table
			string strcmd="drop table [RaceDetail]";
			if(this.LocalDbi.ExecuteCommand(strcmd))
			{
				if(this.Output!=null)
					this.Output.AppendLine("Table dropped.");
			}
			else
			{
				if(this.Output!=null)
					this.Output.AppendLine("Unable to drop table: " + this.LocalDbi.LastException.Message);
			}

			// create table
			strcmd="create table [RaceDetail]";
			strcmd+="(";
			strcmd+="[EventId] [tinyint] NOT NULL,";
			strcmd+="[EventDate] [int] NOT NULL,";
			strcmd+="[EventTime] [int] NOT NULL,";
			strcmd+="[RaceNbr] [tinyint] NOT NULL,";
			strcmd+="[Status] [tinyint] NOT NULL,";
			strcmd+="[BetAmount] [tinyint] NOT NULL,";
			strcmd+="[Winner] [tinyint] NULL,";
			strcmd+="[PayAmount] [smallint] NULL,";
			strcmd+="[BetsPaid] [smallint] NULL,";
			strcmd+="[Bets1] [smallint] NULL,";
			strcmd+="[Bets2] [smallint] NULL,";
			strcmd+="[Bets3] [smallint] NULL,";
			strcmd+="[Bets4] [smallint] NULL,";
			strcmd+="[Bets5] [smallint] NULL,";
			strcmd+="[Bets6] [smallint] NULL,";
			// Extends the EventDetail key with RaceNbr, so each race appears once for each
			// EventId, EventDate and EventTime combination.
			strcmd+="Primary Key (EventId,EventDate,EventTime,RaceNbr)";
			strcmd+=")";
			if(this.LocalDbi.ExecuteCommand(strcmd))
			{
				if(this.Output!=null)
				{
					this.Output.AppendLine("Table created.");
					this.Output.AppendLine(string.Empty);
				}
			}
			else
			{
				if(this.Output!=null)
				{
					this.Output.AppendLine("Unable to create table: " + this.LocalDbi.LastException.Message);
					this.Output.AppendLine(string.Empty);
				}
				this.LocalDbi.CloseConnection();
				if(this.Output!=null)
					this.Output.AppendLine(string.Empty);
				return(false);
			}

			if(!database.Equals(string.Empty))
			{
				this.LocalDbi.CloseConnection();
				if(this.Output!=null)
					this.Output.AppendLine(string.Empty);
			}
			return(true);
		}

		public bool createTicketDetail()
		{
			return(this.createTicketDetail(string.Empty));
		}

		/// <summary>
		/// Same steps for TicketDetail, which is rebuilt only when upgrade is false; PopulateTables
		/// copies no tickets into it.
		/// </summary>
		public bool createTicketDetail(string database)
		{
			if(this.Output!=null)
				this.Output.AppendLine("*** Beginning Ticket Detail table processing...");
			if((!database.Equals(string.Empty))&&(!this.LocalDbi.OpenConnection(database)))
			{
				if(this.Output!=null)
					this.Output.AppendLine("Table processing failed: " + this.LocalDbi.LastException.Message);
				return(false);
			}

			// drop table
			string strcmd="drop table [TicketDetail]";
			if(this.LocalDbi.ExecuteCommand(strcmd))
			{
				if(this.Output!=null)
					this.Output.AppendLine("Table dropped.");
			}
			else
			{
				if(this.Output!=null)
					this.Output.AppendLine("Unable to drop table: " + this.LocalDbi.LastException.Message);
			}

			// create table
			strcmd="create table [TicketDetail]";
			strcmd+="(";
			strcmd+="[BarCode] [nvarchar](17) NOT NULL,";
			strcmd+="[TicketType] [tinyint] NOT NULL,";
			strcmd+="[Voided] [bit] NOT NULL,";
			strcmd+="[RaceArray] [nvarchar] (12) NOT NULL,";
			strcmd+="[HorseArray] [nvarchar] (6) NOT NULL,";
			strcmd+="[PaidArray] [nvarchar] (12) NULL,";
			strcmd+="[PayEventId] [tinyint] NULL,";
			strcmd+="[PayEventDate] [int] NULL,";
			strcmd+="[PayEventTime] [int] NULL,";
			// BarCode alone identifies a row, so it must be unique across all events.
			strcmd+="Primary Key ([BarCode])";
			strcmd+=")";
			if(this.LocalDbi.ExecuteCommand(strcmd))
			{
				if(this.Output!=null)
				{
					this.Output.AppendLine("Table created.");
					this.Output.AppendLine(string.Empty);
				}
			}
			else
			{
				if(this.Output!=null)
				{
					this.Output.AppendLine("Unable to create table: " + this.LocalDbi.LastException.Message);
					this.Output.AppendLine(string.Empty);
				}
				this.LocalDbi.CloseConnection();
				if(this.Output!=null)
					this.Output.AppendLine(string.Empty);
				return(false);
			}

			if(!database.Equals(string.Empty))
			{
				this.LocalDbi.CloseConnection();
				if(this.Output!=null)
					this.Output.AppendLine(string.Empty);
			}
			return(true);
		}

		/// <summary>
		/// Copies user settings from the first ApplicationAttr row of fromdb onto the target's
		/// ApplicationAttr. The version and build columns, SoundLevel, SoundThemeId and
		/// AutoStartRace are not in the update, so they keep the values createApplicationAttr
		/// seeded. Returns true only if a source row was read and the update ran; an empty source
		/// table or a null reader gives false, which fails PopulateTables.
		/// </summary>
		private bool updateApplicationAttr(string fromdb)
		{
			bool bsuccess=false;
			SqlCeDbi fromDbi=new SqlCeDbi(this.Output,false);
			// A second SqlCeDbi reads the source while LocalDbi stays open on the target, so both
			// files are open at the same time.
			fromDbi.OpenConnection(fromdb);
			string strcmd="select * from ApplicationAttr";
			System.Data.SqlServerCe.SqlCeDataReader dr=fromDbi.ExecuteReader(strcmd);
			if(dr!=null)
			{
				// Only the first source row is read; any further rows are ignored.
				if(dr.Read())
				{
					// The update has no WHERE clause, so it sets every target row; after
					// createApplicationAttr that is the single seeded row. Bits become 1 or 0
					// through Equals(true), and text has its single quotes doubled, so it's
					// becomes it''s. StartTime is written with the invariant culture in a 24-hour
					// format, so 7:05 in the evening becomes 19:05:00.000 after the date on any
					// system locale.
					strcmd="update ApplicationAttr set "+
						"PasswordProtect="+(dr["PasswordProtect"].Equals(true)?1:0).ToString()+","+
						"AdminPassword='"+dr["AdminPassword"].ToString().Replace("'","''")+"',"+
						"ValueSymbol='"+dr["ValueSymbol"].ToString().Replace("'","''")+"',"+
						"PayoutControl="+dr["PayoutControl"].ToString()+","+
						"ShowOdds="+(dr["ShowOdds"].Equals(true)?1:0).ToString()+","+
						"ShowBoard="+(dr["ShowBoard"].Equals(true)?1:0).ToString()+","+
						"ShowMessage="+(dr["ShowMessage"].Equals(true)?1:0).ToString()+","+
						"ShowLegends="+(dr["ShowLegends"].Equals(true)?1:0).ToString()+","+
						"ShowPayouts="+(dr["ShowPayouts"].Equals(true)?1:0).ToString()+","+
						"ShowCallVideo="+(dr["ShowCallVideo"].Equals(true)?1:0).ToString()+","+
						"StartTime='"+((System.DateTime)dr["StartTime"]).ToString("yyyy-MM-dd HH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture)+"',"+
						"RaceInterval="+dr["RaceInterval"].ToString()+","+
						"BetweenTimer="+(dr["BetweenTimer"].Equals(true)?1:0).ToString();
					bsuccess=this.LocalDbi.ExecuteCommand(strcmd);
				}
				dr.Close();
			}
			// The source connection is closed whether or not a row was read; the target connection
			// stays open for the next copy.
			fromDbi.CloseConnection();
			return(bsuccess);
		}

		/// <summary>
		/// Inserts every EventAttr row of fromdb into the target's empty EventAttr and converts the
		/// old sound column as described below. A null reader leaves bsuccess false, so the copy
		/// reports failure.
		/// </summary>
		private bool loadEventAttr(string fromdb)
		{
			bool bsuccess=false;
			SqlCeDbi fromDbi=new SqlCeDbi(this.Output,false);
			fromDbi.OpenConnection(fromdb);
			string strcmd="select * from EventAttr";
			System.Data.SqlServerCe.SqlCeDataReader dr=fromDbi.ExecuteReader(strcmd);
			if(dr!=null)
			{
				// Set true only once a reader exists, so the loop can start; each insert result
				// then becomes the loop condition.
				bsuccess=true;
				while(bsuccess&&dr.Read())
				{
					// The old EventAttr table has a SoundsOn column instead of SoundLevel and
					// SoundThemeId. SoundsOn true becomes SoundLevel 0, false becomes 2, and
					// SoundThemeId is always written as 1. A bit read as DBNull or false becomes 0
					// through Equals(true). Text columns that are DBNull become an empty string
					// instead of NULL, because DBNull.ToString() is empty; the nullable takes stay
					// NULL.
					strcmd="insert into EventAttr "+
						"(EventId,EventName,EventMessage,EventPassword,ValueSymbol,HouseTake,ExoticTake,BankTake,TotalRaces,PayoutControl,DailyDoubleEnabled,DailyDoublePrize,DailyDoubleMessage,LateDoubleEnabled,LateDoublePrize,LateDoubleRace,LateDoubleMessage,DoublesBetAmount,DoublesPrizeMin,RollDoubles,SweepEnabled,SweepRaces,SweepPicks,SweepPrize,SweepPrizeMin,SweepBetAmount,SweepMessage,SoundLevel,SoundThemeId,ShowOdds,ShowBoard,ShowMessage,ShowLegends,ShowPayouts,ShowCallVideo,AutoStartRace,StartTime,RaceInterval,BetweenTimer,Status) values "+
						" ("+
						dr["EventId"].ToString()+",'"+
						dr["EventName"].ToString().Replace("'","''")+"','"+
						dr["EventMessage"].ToString().Replace("'","''")+"','"+
						dr["EventPassword"].ToString().Replace("'","''")+"','"+
						dr["ValueSymbol"].ToString().Replace("'","''")+"',"+
						dr["HouseTake"].ToString()+","+
						(dr["ExoticTake"].Equals(System.DBNull.Value)?"NULL":dr["ExoticTake"].ToString())+","+
						(dr["BankTake"].Equals(System.DBNull.Value)?"NULL":dr["BankTake"].ToString())+","+
						dr["TotalRaces"].ToString()+","+
						dr["PayoutControl"].ToString()+","+
						(dr["DailyDoubleEnabled"].Equals(true)?1:0).ToString()+","+
						dr["DailyDoublePrize"].ToString()+",'"+
						dr["DailyDoubleMessage"].ToString().Replace("'","''")+"',"+
						(dr["LateDoubleEnabled"].Equals(true)?1:0).ToString()+","+
						dr["LateDoublePrize"].ToString()+","+
						dr["LateDoubleRace"].ToString()+",'"+
						dr["LateDoubleMessage"].ToString().Replace("'","''")+"',"+
						dr["DoublesBetAmount"].ToString()+","+
						dr["DoublesPrizeMin"].ToString()+","+
						(dr["RollDoubles"].Equals(true)?1:0).ToString()+","+
						(dr["SweepEnabled"].Equals(true)?1:0).ToString()+","+
						dr["SweepRaces"].ToString()+","+
						dr["SweepPicks"].ToString()+","+
						dr["SweepPrize"].ToString()+","+
						dr["SweepPrizeMin"].ToString()+","+
						dr["SweepBetAmount"].ToString()+",'"+
						dr["SweepMessage"].ToString().Replace("'","''")+"',"+
						(dr["SoundsOn"].Equals(true)?0:2).ToString()+",1,"+
						(dr["ShowOdds"].Equals(true)?1:0).ToString()+","+
						(dr["ShowBoard"].Equals(true)?1:0).ToString()+","+
						(dr["ShowMessage"].Equals(true)?1:0).ToString()+","+
						(dr["ShowLegends"].Equals(true)?1:0).ToString()+","+
						(dr["ShowPayouts"].Equals(true)?1:0).ToString()+","+
						(dr["ShowCallVideo"].Equals(true)?1:0).ToString()+","+
						(dr["AutoStartRace"].Equals(true)?1:0).ToString()+",'"+
						((System.DateTime)dr["StartTime"]).ToString("yyyy-MM-dd HH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture)+"',"+
						dr["RaceInterval"].ToString()+","+
						(dr["BetweenTimer"].Equals(true)?1:0).ToString()+","+
						(dr["Status"].Equals(true)?1:0).ToString()+
						")";
					// The first failed insert stops the copy and returns false. An empty source
					// table copies nothing and succeeds.
					bsuccess=this.LocalDbi.ExecuteCommand(strcmd);
				}
				dr.Close();
			}
			fromDbi.CloseConnection();
			return(bsuccess);
		}

		/// <summary>
		/// Inserts every EventDetail row of fromdb into the target's EventDetail, using the same
		/// SoundsOn conversion, quote doubling and DBNull handling for the takes and text as
		/// loadEventAttr. A null reader leaves bsuccess false.
		/// </summary>
		private bool loadEventDetail(string fromdb)
		{
			bool bsuccess=false;
			SqlCeDbi fromDbi=new SqlCeDbi(this.Output,false);
			fromDbi.OpenConnection(fromdb);
			string strcmd="select * from EventDetail";
			System.Data.SqlServerCe.SqlCeDataReader dr=fromDbi.ExecuteReader(strcmd);
			if(dr!=null)
			{
				bsuccess=true;
				while(bsuccess&&dr.Read())
				{
					// Unlike in loadEventAttr, Status is a tinyint here and is copied as its
					// number rather than through Equals(true), so values above 1 are kept. The
					// payout, winner and claimed counts are copied as their numbers unchanged.
					strcmd="insert into EventDetail "+
						"(EventId,EventDate,EventTime,EventCode,ValueSymbol,HouseTake,ExoticTake,BankTake,TotalRaces,PayoutControl,LastTicketNbr,LatePayoutAmount,DoublesBetAmount,RollDoubles,DailyDoubleEnabled,DailyDoublePrize,DailyDoublePayout,DailyDoubleWinners,DailyDoubleClaimed,LateDoubleEnabled,LateDoubleRace,LateDoublePrize,LateDoublePayout,LateDoubleWinners,LateDoubleClaimed,SweepEnabled,SweepRaces,SweepPicks,SweepBetAmount,SweepPrize,SweepPayout,SweepWinners,SweepClaimed,SoundLevel,SoundThemeId,ShowOdds,ShowBoard,ShowMessage,ShowLegends,ShowPayouts,ShowCallVideo,AutoStartRace,StartTime,RaceInterval,BetweenTimer,Status) values "+
						" ("+
						dr["EventId"].ToString()+","+
						dr["EventDate"].ToString()+","+
						dr["EventTime"].ToString()+",'"+
						dr["EventCode"].ToString().Replace("'","''")+"','"+
						dr["ValueSymbol"].ToString().Replace("'","''")+"',"+
						dr["HouseTake"].ToString()+","+
						(dr["ExoticTake"].Equals(System.DBNull.Value)?"NULL":dr["ExoticTake"].ToString())+","+
						(dr["BankTake"].Equals(System.DBNull.Value)?"NULL":dr["BankTake"].ToString())+","+
						dr["TotalRaces"].ToString()+","+
						dr["PayoutControl"].ToString()+","+
						dr["LastTicketNbr"].ToString()+","+
						dr["LatePayoutAmount"].ToString()+","+
						dr["DoublesBetAmount"].ToString()+","+
						(dr["RollDoubles"].Equals(true)?1:0).ToString()+","+
						(dr["DailyDoubleEnabled"].Equals(true)?1:0).ToString()+","+
						dr["DailyDoublePrize"].ToString()+","+
						dr["DailyDoublePayout"].ToString()+","+
						dr["DailyDoubleWinners"].ToString()+","+
						dr["DailyDoubleClaimed"].ToString()+","+
						(dr["LateDoubleEnabled"].Equals(true)?1:0).ToString()+","+
						dr["LateDoubleRace"].ToString()+","+
						dr["LateDoublePrize"].ToString()+","+
						dr["LateDoublePayout"].ToString()+","+
						dr["LateDoubleWinners"].ToString()+","+
						dr["LateDoubleClaimed"].ToString()+","+
						(dr["SweepEnabled"].Equals(true)?1:0).ToString()+","+
						dr["SweepRaces"].ToString()+","+
						dr["SweepPicks"].ToString()+","+
						dr["SweepBetAmount"].ToString()+","+
						dr["SweepPrize"].ToString()+","+
						dr["SweepPayout"].ToString()+","+
						dr["SweepWinners"].ToString()+","+
						dr["SweepClaimed"].ToString()+","+
						(dr["SoundsOn"].Equals(true)?0:2).ToString()+",1,"+
						(dr["ShowOdds"].Equals(true)?1:0).ToString()+","+
						(dr["ShowBoard"].Equals(true)?1:0).ToString()+","+
						(dr["ShowMessage"].Equals(true)?1:0).ToString()+","+
						(dr["ShowLegends"].Equals(true)?1:0).ToString()+","+
						(dr["ShowPayouts"].Equals(true)?1:0).ToString()+","+
						(dr["ShowCallVideo"].Equals(true)?1:0).ToString()+","+
						(dr["AutoStartRace"].Equals(true)?1:0).ToString()+",'"+
						((System.DateTime)dr["StartTime"]).ToString("yyyy-MM-dd HH:mm:ss.fff",System.Globalization.CultureInfo.InvariantCulture)+"',"+
						dr["RaceInterval"].ToString()+","+
						(dr["BetweenTimer"].Equals(true)?1:0).ToString()+","+
						dr["Status"].ToString()+
						")";
					// As in loadEventAttr, the first failed insert stops the copy.
					bsuccess=this.LocalDbi.ExecuteCommand(strcmd);
				}
				dr.Close();
			}
			fromDbi.CloseConnection();
			return(bsuccess);
		}

		#endregion

		#region Public Structs

		/// <summary>
		/// Version data handed to CreateTables; createApplicationAttr writes it into both the
		/// application and the database version columns of the seeded row.
		/// </summary>
		public struct BuildInfo
		{
			/// <summary>
			/// Written with ToString into a tinyint column, as Release is too, so both must lie in
			/// 0 to 255 for the seed insert to succeed.
			/// </summary>
			public int Version;
			public int Release;
			/// <summary>
			/// Placed between single quotes into an nvarchar(10) column, so it must fit in 10
			/// characters.
			/// </summary>
			public string Build;
		}

		#endregion
	}
}
