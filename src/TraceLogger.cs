/*
 * Records an audit trail of edits made to ADO.NET DataTables. Each trail is stored as a step
 * header written through the DtTraceSteps adapter plus numbered entries written through the
 * DtTraceLog adapter, all keyed by one step Guid. The logger hooks RowDeleting and ColumnChanging
 * on each table it is given and maps the table name to a Tables number. It then writes one header
 * per step and one entry per deleted row or changed column, skipping columns and values it treats
 * as noise. NextTraceStep starts a new step, and a change on a different table starts one as well.
 * ManualStep lets callers write their own steps through the same adapters, and DeleteOldEntries
 * purges old rows on a schedule kept in a static field.
 */
#pragma warning disable CA2100, CA1001, CA1812

namespace ValsaRa
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Text;
	using LANNEZO3;

	/// <summary>
	/// Per-instance state is the current step Guid, its table number, whether its header exists and
	/// the next entry number; these change together through NextTraceStep and the handlers. One
	/// logger serves every DataTable passed to its constructor.
	/// </summary>
	public class TraceLogger : IDisposable
	{
		/// <summary>
		/// Raised when a tracked ManualStep is disposed after counting at least one entry. A step
		/// is tracked only if this event already has a handler when AddManualStep creates it.
		/// </summary>
		public event EventHandler ManualStepsAdded;


		/// <summary>
		/// Builds a logger with scheduled cleanup off (no delete, zero days, no time of day) whose
		/// automatically written steps carry OverrideActualUser instead of the static ActualUser.
		/// </summary>
		public TraceLogger(System.Data.SqlClient.SqlConnection Connection, System.Data.DataTable[] DataTable, Guid OverrideActualUser)
			: this(Connection, DataTable, false, 0, null)
		{
			this.OverrideActualUser = OverrideActualUser;
		}

		/// <summary>
		/// Tables whose events are hooked; Dispose unhooks each one and empties the list.
		/// </summary>
		protected List<System.Data.DataTable> dataTables = new List<DataTable>();
		/// <summary>
		/// Maps each Tables member name to its number, so a DataTable is recognised only if its
		/// TableName equals a member name exactly.
		/// </summary>
		private Hashtable TableIndex;
		private System.Data.SqlClient.SqlConnection Connection;
		protected bool DeleteOperations = false;
		/// <summary>
		/// While true, both handlers return at once, so edits made during that time leave no step
		/// and no entry.
		/// </summary>
		public bool DisableTrace = false;
		/// <summary>
		/// When set, takes the place of the static ActualUser in every header the handlers write.
		/// </summary>
		public Guid? OverrideActualUser;

		/// <summary>
		/// Public so callers can share the connection and transaction; ManualStep receives these
		/// same steps and log adapter instances.
		/// </summary>
		public readonly DataSetDtTableAdapters.DtTraceStepsTableAdapter taTraceSteps;
		public readonly DataSetDtTableAdapters.DtTraceLogTableAdapter taTraceLog;
		public readonly DataSetDtTableAdapters.DtDeletedElementsTableAdapter taDeletedElements;
		public readonly DataSetDtTableAdapters.DtAnyElementTableAdapter taAnyElements;

		/// <summary>
		/// Manual steps whose events this logger handles, keyed by the step itself; a step is
		/// removed when it raises StepDisposed, and the rest are unhooked in Dispose.
		/// </summary>
		private Dictionary<TraceLogger.ManualStep, TraceLogger.ManualStep> StepList = new Dictionary<TraceLogger.ManualStep, TraceLogger.ManualStep>();


		/// <summary>
		/// Starts far in the past, so the first GetTraceStepTimeStamp call finds a gap of over a
		/// second and takes the current time.
		/// </summary>
		private DateTime LastTimeStamp = new DateTime(2000, 1, 1);


		/// <summary>
		/// Fixed non-zero Guid written in the second-id and scope slots of entries that have no
		/// such value; it differs from Guid.Empty, which dt_RowDeleting writes as scope when none
		/// is found.
		/// </summary>
		private static Guid Empty = new Guid("{00000000-0000-0000-0000-000000000001}");
		/// <summary>
		/// Guid shared by the header and every entry of the current step; NextTraceStep replaces
		/// it.
		/// </summary>
		private Guid StepID = Guid.NewGuid();
		/// <summary>
		/// Table number of the current step's header, or -1 before one is written;
		/// dt_ColumnChanging closes the step when a change arrives for another table.
		/// </summary>
		private int StepTable = -1;
		/// <summary>
		/// Machine name stored in every header written by InsertStep.
		/// </summary>
		private static string ActualPC = Environment.MachineName;
		/// <summary>
		/// Static, so one user applies to all loggers in the process unless a logger has
		/// OverrideActualUser set.
		/// </summary>
		public static Guid ActualUser = Guid.Empty;

		/// <summary>
		/// Cleanup settings read by DeleteOldEntries: whether to purge, how many days to keep, and
		/// an optional time of day. Without a time of day, cleanup runs at most once an hour.
		/// </summary>
		private bool UseTraceLogDelete;
		private Nullable<TimeSpan> DeleteAtTimeOfDay;
		private int TraceLogDeleteDays = 90;
		/// <summary>
		/// Static, so every logger shares one cleanup schedule. DateTime.MinValue means the first
		/// check is always due.
		/// </summary>
		protected static DateTime NextDeleteTime = DateTime.MinValue;

		/// <summary>
		/// Column names in the Table.Column form that dt_ColumnChanging writes into an entry's
		/// ColumnName.
		/// </summary>
		public static readonly string[] ManualStringTrace = new String[] { "DsTasks.Report_HeadLine", "DsTasks.Report_FootLine", "DsTasks.Report_ExportType", "DsTasks.Report_FileName", "DsTasks.Report_Directory", "DsTasks.Report_SendMail", "DsTasks.Report_EmailAddresses", "DsTasks.Report_Subject", "DsTasks.Report_LastXDays", "DsTasks.Report_TillDayY" };

		/// <summary>
		/// When a time of day is given, sets the shared NextDeleteTime to today at that time, or to
		/// tomorrow if that time has passed. With 03:00 and the clock at 14:00, today's 03:00 is
		/// earlier than now, so the next run is tomorrow at 03:00. Because the field is static, any
		/// logger created with a time of day resets the schedule for all loggers.
		/// </summary>
		public TraceLogger(System.Data.SqlClient.SqlConnection Connection, System.Data.DataTable[] DataTables, bool UseTraceLogDelete, int TraceLogDeleteDays, Nullable<TimeSpan> DeleteAtTimeOfDay)
		{
			this.Connection = Connection;
			this.UseTraceLogDelete = UseTraceLogDelete;
			this.TraceLogDeleteDays = TraceLogDeleteDays;
			this.DeleteAtTimeOfDay = DeleteAtTimeOfDay;
			if (DeleteAtTimeOfDay.HasValue)
			{
				NextDeleteTime = DateTime.Now.Date;
				NextDeleteTime = NextDeleteTime.Add(DeleteAtTimeOfDay.Value);
				if (NextDeleteTime < DateTime.Now)
				{
					NextDeleteTime = NextDeleteTime.AddDays(1);
				}
			}
			this.taTraceSteps = new DataSetDtTableAdapters.DtTraceStepsTableAdapter();
			// ClearBeforeFill false makes Fill append to the target table instead of emptying it
			// first; ContinueUpdateOnError lets a batch update go on past a failing row.
			this.taTraceSteps.ClearBeforeFill = false;
			this.taTraceSteps.Connection = Connection;
			this.taTraceSteps.ContinueUpdateOnError = true;

			this.taTraceLog = new DataSetDtTableAdapters.DtTraceLogTableAdapter();
			this.taTraceLog.ClearBeforeFill = false;
			this.taTraceLog.Connection = Connection;
			this.taTraceLog.ContinueUpdateOnError = true;

			this.taDeletedElements = new DataSetDtTableAdapters.DtDeletedElementsTableAdapter();
			this.taDeletedElements.ClearBeforeFill = false;
			this.taDeletedElements.Connection = Connection;
			this.taDeletedElements.ContinueUpdateOnError = true;

			this.taAnyElements = new DataSetDtTableAdapters.DtAnyElementTableAdapter();
			this.taAnyElements.Connection = Connection;

			// A null array leaves the logger with no hooked tables; it can still write manual
			// steps.
			if (DataTables != null)
			{
				dataTables.AddRange(DataTables);
				foreach (DataTable dt in dataTables)
				{
					// Both events fire before the change is applied, so the handlers still see the
					// old row values beside the proposed one.
					dt.RowDeleting += new DataRowChangeEventHandler(dt_RowDeleting);
					dt.ColumnChanging += new DataColumnChangeEventHandler(dt_ColumnChanging);
				}
			}


			// GetTableID returns 0 for names not found here, and 0 matches no Tables member.
			this.TableIndex = new Hashtable();
			foreach (Tables column in Enum.GetValues(typeof(Tables)))
			{
				this.TableIndex.Add(column.ToString(), (Int16)column);
			}
		}

		/// <summary>
		/// Unhooks manual steps and tables, ignoring any unhook that fails, and disposes the four
		/// adapters. The connection and the DataTables are not disposed; they stay with the caller.
		/// </summary>
		public void Dispose()
		{
			try
			{
				foreach (TraceLogger.ManualStep Step in this.StepList.Keys)
				{
					try { Step.StepsAdded -= new System.EventHandler(this.Step_StepsAdded); }
					catch { }
					try { Step.StepDisposed -= new System.EventHandler(this.Step_StepDisposed); }
					catch { }
				}
			}
			catch
			{ }
			this.taTraceSteps.Dispose();
			this.taTraceLog.Dispose();
			this.taDeletedElements.Dispose();
			this.taAnyElements.Dispose();
			foreach (DataTable dt in dataTables)
			{
				try
				{
					dt.RowDeleting -= new DataRowChangeEventHandler(dt_RowDeleting);
					dt.ColumnChanging -= new DataColumnChangeEventHandler(dt_ColumnChanging);
				}
				catch { }
			}
			dataTables.Clear();
		}



		/// <summary>
		/// Setting it puts all four adapters on one transaction, so headers, entries and
		/// deleted-element records commit or roll back together. The getter reads only the
		/// trace-log adapter.
		/// </summary>
		public SqlTransaction Transaction
		{
			get
			{
				return this.taTraceLog.Transaction;
			}
			set
			{
				this.taTraceLog.Transaction = value;
				this.taTraceSteps.Transaction = value;
				this.taDeletedElements.Transaction = value;
				this.taAnyElements.Transaction = value;
			}
		}

		/// <summary>
		/// Raises ManualStepsAdded with the logger as sender, not the step.
		/// </summary>
		protected virtual void OnManualStepsAdded()
		{
			if (this.ManualStepsAdded != null)
			{ this.ManualStepsAdded(this, EventArgs.Empty); }
		}


		/// <summary>
		/// A DataTable named Users gives 6; a name that is not a Tables member gives 0.
		/// </summary>
		private Int16 GetTableID(string TableName)
		{
			Int16 ID = 0;
			if (this.TableIndex.ContainsKey(TableName))
			{ ID = (Int16)this.TableIndex[TableName]; }
			return ID;
		}

		/// <summary>
		/// Fills dt through the steps adapter, appending to whatever dt holds, since that adapter
		/// does not clear first.
		/// </summary>
		public int Fill(DataSetDt.DtTraceStepsDataTable dt)
		{
			return this.taTraceSteps.Fill(dt);
		}

		/// <summary>
		/// Uses a short-lived adapter on the logger's connection, outside any transaction set on
		/// the logger.
		/// </summary>
		public DataSetDt.DtSwModulesLogDataTable GetTraceStepsLogDataTable(Tables TableNr)
		{
			using (var adapter = new DataSetDtTableAdapters.DtSwModulesLogTableAdapter())
			{
				adapter.Connection = this.Connection;
				return adapter.GetDataByTableNr((short)(TableNr));
			}
		}

		/// <summary>
		/// Writes the step header and records TableNr as StepTable. The flags stored with it depend
		/// on the table's group. Scopes sets all three Testmodulgroup flags, while
		/// nmModulgroupUsergroup sets TestModulgroupUser and TestModulgroupUsergroup. A table not
		/// listed, such as Profiles or 0 from an unknown name, sets none.
		/// </summary>
		public int InsertStep(Guid ID, DateTime TimeStamp, Int16 SubTime, Guid ActualUser, byte Action, Int16 TableNr)
		{
			bool TestModulgroupUser = false, TestModulgroupUsergroup = false, TestModulgroupBatterygroup = false, TestLocationMac = false;
			switch ((Tables)TableNr)
			{
				case Tables.Modules:
				case Tables.ModulGroups:
				case Tables.ModulRtc:
				case Tables.ModulLinks:
				case Tables.FiInvoice:
				case Tables.ModulState:
				case Tables.DbGps:
				case Tables.DbLog:
				case Tables.DbBtr:
				case Tables.DbBtrAlarm:
				case Tables.DbUvvAlarm:
					TestModulgroupUser = true;
					break;

				case Tables.UserGroups:
				case Tables.Users:
				case Tables.UserLinks:
				case Tables.SwUsers:
				case Tables.SwUsersGroups:
				case Tables.SwUsersLinks:
				case Tables.DgSwUsers:
				case Tables.nmUserClass:
				case Tables.nmSwRightUserScope:
					TestModulgroupUsergroup = true;
					break;

				case Tables.Locations:
				case Tables.LocationGroups:
				case Tables.nmLocationMac:
					TestLocationMac = true;
					break;

				case Tables.Batteries:
				case Tables.BatteryGroups:
				case Tables.BatteryLinks:
					TestModulgroupBatterygroup = true;
					break;

				case Tables.nmModulgroupUsergroup:
					TestModulgroupUser = true;
					TestModulgroupUsergroup = true;
					break;

				case Tables.nmModulgroupBatterygroup:
					TestModulgroupUser = true;
					TestModulgroupBatterygroup = true;
					break;

				case Tables.Scopes:
				case Tables.nmModulUser:
				case Tables.Documents:
					TestModulgroupUser = true;
					TestModulgroupUsergroup = true;
					TestModulgroupBatterygroup = true;
					break;
			}
			// Handlers pass the number after TestUserType, so StepTable holds the renumbered
			// table, for example Batteries for a Users row with user type 1.
			this.StepTable = TableNr;
			return this.taTraceSteps.Insert(ID, TimeStamp, SubTime, ActualUser, Action, TableNr, TestModulgroupUser, TestModulgroupUsergroup, TestModulgroupBatterygroup, TraceLogger.ActualPC, TestLocationMac);
		}

		/// <summary>
		/// Returns the first matching row, or null when the ID has none.
		/// </summary>
		public DataSetDt.DtDeletedElementsRow GetDeletedElementsRow(Guid ID)
		{
			DataSetDt.DtDeletedElementsDataTable RowInfo = this.taDeletedElements.GetDataByID(ID);
			if (RowInfo.Count > 0)
			{ return RowInfo[0]; }
			return null;
		}

		/// <summary>
		/// Does nothing unless cleanup is on and the shared NextDeleteTime has passed. Both deletes
		/// get now minus TraceLogDeleteDays as cutoff; with 90, that is now minus 90 days.
		/// </summary>
		public void DeleteOldEntries()
		{
			if (this.UseTraceLogDelete && TraceLogger.NextDeleteTime < DateTime.Now)
			{
				DateTime delTime = System.DateTime.Now.AddDays(-this.TraceLogDeleteDays);
				// The schedule moves on before the deletes run, so a delete that throws is not
				// retried until the next slot. With a time of day, the next slot is the day after
				// the previous slot's date at that time; otherwise it is one hour from now.
				if (this.DeleteAtTimeOfDay.HasValue)
				{
					NextDeleteTime = NextDeleteTime.Date;
					NextDeleteTime = NextDeleteTime.AddDays(1);
					NextDeleteTime = NextDeleteTime.Add(this.DeleteAtTimeOfDay.Value);
				}
				else
				{
					NextDeleteTime = System.DateTime.Now.AddHours(1);
				}

				// Entries are deleted before step headers.
				this.taTraceLog.DeleteByTime(delTime);
				this.taTraceSteps.DeleteByTime(delTime);
			}
		}

		/// <summary>
		/// Runs the same two deletes once with a cutoff chosen by the caller. It uses fresh
		/// adapters with no transaction and ignores the schedule and the enable flag.
		/// </summary>
		public static void DeleteOldEntries(SqlConnection Connection, DateTime delTime)
		{
			using (var taTraceSteps = new DataSetDtTableAdapters.DtTraceStepsTableAdapter())
			using (var taTraceLog = new DataSetDtTableAdapters.DtTraceLogTableAdapter())
			{
				taTraceSteps.Connection = Connection;
				taTraceLog.Connection = Connection;
				taTraceLog.DeleteByTime(delTime);
				taTraceSteps.DeleteByTime(delTime);
			}
		}








		/// <summary>
		/// Clears first because the adapter appends, so DtTraceLog ends up holding only the entries
		/// of StepID.
		/// </summary>
		public void FillTraceLog(DataSetDt.DtTraceLogDataTable DtTraceLog, Guid StepID)
		{
			DtTraceLog.Clear();
			this.taTraceLog.FillByStepID(DtTraceLog, StepID);
		}






		/// <summary>
		/// Ends the current step: the next traced change gets a new Guid, writes a new header and
		/// numbers its entries from 0. SubTime and LastTimeStamp are kept, so steps within the same
		/// second go on counting SubTime.
		/// </summary>
		public void NextTraceStep()
		{
			this.StepID = Guid.NewGuid();
			this.StepTable = -1;
			this.StepIdWritten = false;
			this.Step = 0;
		}



		/// <summary>
		/// Tie-breaker for headers that share a timestamp; each header insert passes the current
		/// value and then increments it.
		/// </summary>
		internal Int16 SubTime = 0;
		/// <summary>
		/// True once the current step's header row exists; later changes in the same step only add
		/// entries.
		/// </summary>
		private bool StepIdWritten = false;
		/// <summary>
		/// Entry number within the current step, incremented after each entry insert.
		/// </summary>
		private int Step = 0;

		/// <summary>
		/// Steps within one second share the same timestamp and are told apart by SubTime.
		/// Example: calls at 12:00:00.2 and 12:00:00.9 both return 12:00:00.2, and SubTime keeps
		/// counting. A call at 12:00:01.3 takes the new time and resets SubTime to 0.
		/// </summary>
		internal DateTime GetTraceStepTimeStamp()
		{
			DateTime NewTimeStamp = DateTime.Now;
			// Compares raw ticks, so if the clock moves back the difference is negative and the
			// old timestamp stays in use.
			if ((NewTimeStamp.Ticks - this.LastTimeStamp.Ticks) >= TimeSpan.TicksPerSecond)
			{
				this.SubTime = 0;
				this.LastTimeStamp = NewTimeStamp;
			}
			return this.LastTimeStamp;
		}


		/// <summary>
		/// Handles a row about to be deleted. It stores the row's name, icon, table and parent
		/// scope as a deleted-element record, makes sure the step header exists with action DelRow,
		/// then writes one entry identifying the row. It does not check StepTable, so deletes from
		/// several tables land in the current step until NextTraceStep is called.
		/// </summary>
		private void dt_RowDeleting(object sender, DataRowChangeEventArgs e)
		{
			if (this.DisableTrace == false)
			{
				System.Data.DataTable dt = (System.Data.DataTable)sender;
				// TestUserType can renumber Users, UserGroups and UserLinks rows to their battery
				// or software-user variants before any record is written.
				Int16 iTable = this.GetTableID(dt.TableName);
				this.TestUserType(ref iTable, e.Row);

				try
				{
					Guid ParentScope = Guid.Empty;
					// Battery rows keep their display name in Firstname and Lastname. ParentScope
					// stays Guid.Empty when that column is missing or not a Guid.
					if (iTable == (Int16)Tables.Batteries)
					{
						try
						{ ParentScope = (Guid)e.Row["ParentScope"]; }
						catch
						{ }
						this.taDeletedElements.Insert((Guid)e.Row[0], TraceLogger.ConcatFirstnameLastname((System.String)e.Row["Firstname"], (System.String)e.Row["Lastname"]), (Guid)e.Row["Icon"], iTable, ParentScope);
					}
					else if (iTable == (Int16)Tables.SmsActions)
					{
						// SMS actions get a fixed name and icon and no parent scope.
						this.taDeletedElements.Insert((Guid)e.Row[0], "SMS-Action", LannezoGuids.GuidLogEntryOnIcon, iTable, Guid.Empty);
					}
					else if (iTable == (Int16)Tables.TrainingEvents)
					{
						// Training events read ParentScope without a local catch, so a value that
						// is not a Guid drops this record through the outer catch.
						this.taDeletedElements.Insert((Guid)e.Row[0], (String)e.Row["TrainingEventName"], LannezoGuids.GuidTrainingEvent, (Int16)Tables.TrainingEvents, (Guid)e.Row["ParentScope"]);
					}
					else if ((iTable != (Int16)Tables.nmModulUser) &&
							 (iTable != (Int16)Tables.nmUserClass) &&
							 (iTable != (Int16)Tables.nmModulgroupUsergroup) &&
							 (iTable != (Int16)Tables.nmModulgroupBatterygroup) &&
							 (iTable != (Int16)Tables.nmLocationMac) &&
							 (iTable != (Int16)Tables.nmSwRightUserScope) &&
							 (iTable != (Int16)Tables.Holidays) &&
							 (iTable != (Int16)Tables.Shift) &&
							 (iTable != (Int16)Tables.ModulLinks) &&
							 (iTable != (Int16)Tables.UserLinks) &&
							 (iTable != (Int16)Tables.SwUsersLinks) &&
							 (iTable != (Int16)Tables.Users) &&
							 (iTable != (Int16)Tables.SwUsers) &&
							 (iTable != (Int16)Tables.BatteryLinks))
					{
						try
						{ ParentScope = (Guid)e.Row["ParentScope"]; }
						catch
						{ }
						// Link, assignment, holiday and shift tables, and Users and SwUsers rows,
						// get no deleted-element record. Every other table needs a string Name and
						// a Guid Icon, or the outer catch drops the record.
						this.taDeletedElements.Insert((Guid)e.Row[0], (String)e.Row["Name"], (Guid)e.Row["Icon"], iTable, ParentScope);
					}
				}
				catch (Exception ex)
				{
					// A failure above does not stop the header and entry below, except under a
					// debugger, where it is rethrown.
					if (System.Diagnostics.Debugger.IsAttached)
						throw ex;
				}

				// Only the first traced change of a step writes the header; here its action is
				// DelRow.
				if (!this.StepIdWritten)
				{
					this.StepIdWritten = true;
					this.GetTraceStepTimeStamp();
					this.InsertStep(this.StepID, this.LastTimeStamp, this.SubTime++, this.OverrideActualUser ?? ActualUser, (byte)TraceLogger.TraceActions.DelRow, iTable);
				}

				// Scope comes from ParentScope if the table has that column, else from Scope. It
				// stays Guid.Empty when neither exists or the value is not a Guid.
				Guid Scope = Guid.Empty;
				try
				{
					if (e.Row.Table.Columns.Contains("ParentScope"))
					{
						Scope = (System.Guid)e.Row["ParentScope"];
					}
					else if (e.Row.Table.Columns.Contains("Scope"))
					{
						Scope = (System.Guid)e.Row["Scope"];
					}
				}
				catch
				{ }
				// Holiday rows key on a date in column 1, stored as a Guid through DateTimeToGuid,
				// with column 0 as second id. When the row has more than three columns, column 3's
				// text is stored as the old value.
				if (iTable == (int)Tables.Holidays)
					this.taTraceLog.Insert(this.StepID, this.Step++, this.DateTimeToGuid((System.DateTime)e.Row[1]), (Guid)e.Row[0], Scope, 0, "ID", e.Row.ItemArray.Length > 3 ? e.Row[3].ToString() : "", "", false, false);
				else if (iTable >= (int)Tables.DoubleID)
				{
					if (e.Row[1].GetType() == typeof(System.DateTime))
						this.taTraceLog.Insert(this.StepID, this.Step++, this.DateTimeToGuid((System.DateTime)e.Row[1]), (Guid)e.Row[0], Scope, 0, "ID", "", "", false, false);
					else if (e.Row[1].GetType() == typeof(System.Int32))
						this.taTraceLog.Insert(this.StepID, this.Step++, this.IntToGuid((System.Int32)e.Row[1]), (Guid)e.Row[0], Scope, 0, "ID", "", "", false, false);
					else
						this.taTraceLog.Insert(this.StepID, this.Step++, (Guid)e.Row[1], (Guid)e.Row[0], Scope, 0, "ID", "", "", false, false);
				}
				else if ((iTable == (int)Tables.ModulLinks) || (iTable == (int)Tables.UserLinks))
					this.taTraceLog.Insert(this.StepID, this.Step++, (Guid)e.Row[0], (Guid)e.Row[1], Scope, 0, "ID", "", "", true, true);
				else
					this.taTraceLog.Insert(this.StepID, this.Step++, (Guid)e.Row[0], Empty, Scope, 0, "ID", "", "", false, false);
			}
		}




		/// <summary>
		/// Joins with a space only when both parts are non-empty: A and B give "A B", while A and
		/// an empty string give "A". Null arguments throw, since Length is read.
		/// </summary>
		public static string ConcatFirstnameLastname(string Firstname, string Lastname)
		{
			if ((Firstname.Length > 0) && (Lastname.Length > 0))
				return Firstname + " " + Lastname;
			else
				return Firstname + Lastname;
		}

		/// <summary>
		/// Renumbers iTable from the row's type columns and returns true when it did. UserGroups
		/// rows flagged IsBatteryGroup or IsSwUserGroup, and UserLinks rows flagged IsBattery or
		/// IsSwUser, become the matching group or link table, with the battery flag checked first.
		/// Errors, such as a missing column, leave iTable as it was and return false, except under
		/// a debugger.
		/// </summary>
		private bool TestUserType(ref Int16 iTable, DataRow Row)
		{
			try
			{
				switch ((Tables)iTable)
				{
					case Tables.Users:
						// UserType 1 becomes Batteries and 2 becomes SwUsers; other values keep
						// Users. The value must be stored as a byte, or the cast throws into the
						// catch.
						if (!Row.IsNull("UserType"))
							switch ((byte)Row["UserType"])
							{
								case 1:
									iTable = (Int16)Tables.Batteries;
									return true;
								case 2:
									iTable = (Int16)Tables.SwUsers;
									return true;
							}
						break;
					case Tables.UserGroups:
						if (!Row.IsNull("IsBatteryGroup"))
							if ((bool)Row["IsBatteryGroup"])
							{
								iTable = (Int16)Tables.BatteryGroups;
								return true;
							}
						if (!Row.IsNull("IsSwUserGroup"))
							if ((bool)Row["IsSwUserGroup"])
							{
								iTable = (Int16)Tables.SwUsersGroups;
								return true;
							}
						break;
					case Tables.UserLinks:
						if (!Row.IsNull("IsBattery"))
							if ((bool)Row["IsBattery"])
							{
								iTable = (Int16)Tables.BatteryLinks;
								return true;
							}
						if (!Row.IsNull("IsSwUser"))
							if ((bool)Row["IsSwUser"])
							{
								iTable = (Int16)Tables.SwUsersLinks;
								return true;
							}
						break;
				}
			}
			catch (Exception ex)
			{
				if (System.Diagnostics.Debugger.IsAttached)
					throw new Exception(ex.Message, ex);
			}
			return false;
		}

		/// <summary>
		/// Puts the eight bytes of the date's ticks, in BitConverter's byte order, into the last
		/// eight bytes of a Guid whose other fields are zero, so a date can fill a Guid id column.
		/// Equal dates give equal Guids.
		/// </summary>
		private Guid DateTimeToGuid(DateTime d)
		{
			return new Guid(0, 0, 0, BitConverter.GetBytes(d.Ticks));
		}

		/// <summary>
		/// Puts the int in the first field and 0xff in each of the last eight bytes. Read as ticks,
		/// those bytes would be -1, which no DateTime has, so these Guids never match a
		/// DateTimeToGuid result.
		/// </summary>
		private Guid IntToGuid(int i)
		{
			return new Guid(i, 0, 0, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff);
		}

		/// <summary>
		/// Handles one column value about to change. By table kind, it decides which column marks a
		/// new row and writes an AddRow header, sometimes with a key entry. For other columns, it
		/// filters out flags, timestamps, defaults and unchanged values, detects soft deletes and
		/// renumbers the step's table when a type flag changes. It then writes one entry holding
		/// the old and new values.
		/// </summary>
		private void dt_ColumnChanging(object sender, DataColumnChangeEventArgs e)
		{
			if (this.DisableTrace == false)
			{
				System.Data.DataTable dt = (System.Data.DataTable)sender;
				Int16 iTable = this.GetTableID(dt.TableName);
				// Keeps each step to one table: a change for another table closes the current step
				// first. The comparison uses the number written in the header, which may be a
				// renumbered one.
				if ((this.StepTable != -1) && (this.StepTable != iTable))
					this.NextTraceStep();
				Guid ID, ChildID;
				bool IsLink = false;

				// Holidays: setting key column 0 logs nothing, and setting column 1 writes the
				// AddRow header without an entry. Later columns go on to the general path below.
				if (iTable == (int)Tables.Holidays)
				{
					if (e.Column.Ordinal == 0)
					{ return; }
					else if (e.Column.Ordinal == 1)
					{
						if (!this.StepIdWritten)
						{
							this.StepIdWritten = true;
							this.GetTraceStepTimeStamp();
							this.TestUserType(ref iTable, e.Row);
							this.InsertStep(this.StepID, this.LastTimeStamp, this.SubTime++, this.OverrideActualUser ?? ActualUser, (byte)TraceLogger.TraceActions.AddRow, iTable);
						}
						return;
					}
				}
				else if (iTable == (int)Tables.TrainingEvents)
				{
					// TrainingEvents: columns 0 and 1 log nothing, and column 2 writes the AddRow
					// header. Later columns reach the general path, where column 2 becomes the
					// second id.
					if (e.Column.Ordinal < 2)
					{
						return;
					}
					else if (e.Column.Ordinal == 2)
					{
						if (!this.StepIdWritten)
						{
							this.StepIdWritten = true;
							this.GetTraceStepTimeStamp();
							this.TestUserType(ref iTable, e.Row);
							this.InsertStep(this.StepID, this.LastTimeStamp, this.SubTime++, this.OverrideActualUser ?? ActualUser, (byte)TraceLogger.TraceActions.AddRow, iTable);
						}
						return;
					}
				}
				else if (iTable >= (int)Tables.DoubleID)
				{
					// Two-part keys: column 0 is read back from the row when column 1 arrives, so
					// column 0 must already hold a Guid when column 1 is set. The entry has the
					// converted column 1 value as first id and column 0 as second.
					if (e.Column.Ordinal == 0)
					{ return; }
					else if (e.Column.Ordinal == 1)
					{
						if (!this.StepIdWritten)
						{
							this.StepIdWritten = true;
							this.GetTraceStepTimeStamp();
							this.TestUserType(ref iTable, e.Row);
							this.InsertStep(this.StepID, this.LastTimeStamp, this.SubTime++, this.OverrideActualUser ?? ActualUser, (byte)TraceLogger.TraceActions.AddRow, iTable);
						}
						if (e.ProposedValue.GetType() == typeof(System.DateTime))
							this.taTraceLog.Insert(this.StepID, this.Step++, this.DateTimeToGuid((System.DateTime)e.ProposedValue), (Guid)e.Row[0], Empty, 0, "ID", "", "", false, false);
						else if (e.ProposedValue.GetType() == typeof(System.Int32))
							this.taTraceLog.Insert(this.StepID, this.Step++, this.IntToGuid((System.Int32)e.ProposedValue), (Guid)e.Row[0], Empty, 0, "ID", "", "", false, false);
						else
							this.taTraceLog.Insert(this.StepID, this.Step++, (Guid)e.ProposedValue, (Guid)e.Row[0], Empty, 0, "ID", "", "", false, false);
						return;
					}
				}
				else if ((iTable == (int)Tables.ModulLinks) || (iTable == (int)Tables.UserLinks))
				{
					// Link rows: setting column 1 writes the header and an entry pairing column 0
					// with the new column 1, both flagged as links.
					if (e.Column.Ordinal == 0)
					{ return; }
					else if (e.Column.Ordinal == 1)
					{
						if (!this.StepIdWritten)
						{
							this.StepIdWritten = true;
							this.GetTraceStepTimeStamp();
							this.TestUserType(ref iTable, e.Row);
							this.InsertStep(this.StepID, this.LastTimeStamp, this.SubTime++, this.OverrideActualUser ?? ActualUser, (byte)TraceLogger.TraceActions.AddRow, iTable);
						}
						this.taTraceLog.Insert(this.StepID, this.Step++, (Guid)e.Row[0], (Guid)e.ProposedValue, Empty, 0, "ID", "", "", true, true);
						return;
					}
				}

				{
					// Every other table treats setting column 0 as a new row and writes an AddRow
					// header plus an entry with the new id. The table kinds above never reach here
					// with column 0, because they return first.
					if (e.Column.Ordinal == 0)
					{
						if (!this.StepIdWritten)
						{
							this.StepIdWritten = true;
							this.GetTraceStepTimeStamp();
							this.TestUserType(ref iTable, e.Row);
							this.InsertStep(this.StepID, this.LastTimeStamp, this.SubTime++, this.OverrideActualUser ?? ActualUser, (byte)TraceLogger.TraceActions.AddRow, iTable);
						}
						this.taTraceLog.Insert(this.StepID, this.Step++, (Guid)e.ProposedValue, Empty, Empty, 0, "ID", "", "", false, false);
						return;
					}
					else
					{
						// Setting a type flag to true moves the current step's header to the
						// battery or software-user table through ChangeTable and makes that table
						// the StepTable. Failures here are ignored, even under a debugger.
						try
						{
							switch ((Tables)iTable)
							{
								case Tables.UserGroups:
									if ((e.Column.ColumnName == "IsBatteryGroup") && ((bool)e.ProposedValue == true))
									{
										this.taTraceSteps.ChangeTable((short)Tables.BatteryGroups, false, false, true, false, this.StepID);
										this.StepTable = (short)Tables.BatteryGroups;
									}
									else if ((e.Column.ColumnName == "IsSwUserGroup") && ((bool)e.ProposedValue == true))
									{
										this.taTraceSteps.ChangeTable((short)Tables.SwUsersGroups, false, true, false, false, this.StepID);
										this.StepTable = (short)Tables.SwUsersGroups;
									}
									break;
								case Tables.Users:
									if (e.Column.ColumnName == "UserType")
										switch ((byte)e.ProposedValue)
										{
											case 1:
												this.taTraceSteps.ChangeTable((short)Tables.Batteries, false, false, true, false, this.StepID);
												this.StepTable = (short)Tables.Batteries;
												break;
											case 2:
												this.taTraceSteps.ChangeTable((short)Tables.SwUsers, false, true, false, false, this.StepID);
												this.StepTable = (short)Tables.SwUsers;
												break;
										}
									break;
								case Tables.UserLinks:
									if ((e.Column.ColumnName == "IsBattery") && ((bool)e.ProposedValue == true))
									{
										this.taTraceSteps.ChangeTable((short)Tables.BatteryLinks, false, false, true, false, this.StepID);
										this.StepTable = (short)Tables.BatteryLinks;
									}
									else if ((e.Column.ColumnName == "IsSwUser") && ((bool)e.ProposedValue == true))
									{
										this.taTraceSteps.ChangeTable((short)Tables.SwUsersLinks, false, true, false, false, this.StepID);
										this.StepTable = (short)Tables.SwUsersLinks;
									}
									break;
							}
						}
						catch
						{
						}

						// Picks the entry's two ids by table kind: the two-part key as above, both
						// ids for every link table, columns 0 and 2 for training events, or
						// otherwise column 0 and Empty.
						IsLink = false;
						if (iTable >= (int)Tables.DoubleID)
						{
							if (e.Row[1].GetType() == typeof(System.DateTime))
								ID = this.DateTimeToGuid((System.DateTime)e.Row[1]);
							else if (e.Row[1].GetType() == typeof(System.Int32))
								ID = this.IntToGuid((System.Int32)e.Row[1]);
							else
								ID = (Guid)e.Row[1];
							ChildID = (Guid)e.Row[0];
						}
						else if ((iTable == (int)Tables.ModulLinks) || (iTable == (int)Tables.UserLinks) || (iTable == (int)Tables.SwUsersLinks) || (iTable == (int)Tables.BatteryLinks))
						{
							IsLink = true;
							ID = (Guid)e.Row[0];
							ChildID = (Guid)e.Row[1];
						}
						else if (iTable == (int)Tables.TrainingEvents)
						{
							ID = (Guid)e.Row[0];
							ChildID = (Guid)e.Row[2];
						}
						else
						{
							ID = (Guid)e.Row[0];
							ChildID = Empty;
						}
						// Goes on only if the column had a value or the new value has text. A
						// change from DBNull to null, to an empty string or to DBNull logs
						// nothing.
						if ((e.Row[e.Column].GetType() != typeof(System.DBNull)) || (e.ProposedValue?.ToString()?.Length > 0))
						{
							try
							{
								// A Deleted flag going from false to true is logged as a removal,
								// not a change. It writes a DelRow header or, if the step already
								// has one, sets that header's action to DelRow.
								if ((e.Column.ColumnName == "Deleted") &&
									(e.Row.IsNull("Deleted") == false) &&
									((bool)e.Row["Deleted"] == false) &&
									(e.ProposedValue != null) &&
									(e.ProposedValue.GetType() != typeof(System.DBNull)) &&
									((bool)e.ProposedValue == true))
								{
									if (!this.StepIdWritten)
									{
										this.StepIdWritten = true;
										this.GetTraceStepTimeStamp();
										this.TestUserType(ref iTable, e.Row);
										this.InsertStep(this.StepID, this.LastTimeStamp, this.SubTime++, this.OverrideActualUser ?? ActualUser, (byte)TraceLogger.TraceActions.DelRow, iTable);
									}
									else
									{ this.taTraceSteps.SetAction((byte)TraceLogger.TraceActions.DelRow, this.StepID); }

									Guid Scope = Guid.Empty;
									try
									{
										if (e.Row.Table.Columns.Contains("ParentScope"))
										{
											Scope = (System.Guid)e.Row["ParentScope"];
										}
										else if (e.Row.Table.Columns.Contains("Scope"))
										{
											Scope = (System.Guid)e.Row["Scope"];
										}
									}
									catch
									{ }

									// For link rows, the old value is the group the link pointed
									// to, read from UserGroup or ModulGroup.
									if (iTable == (int)Tables.UserLinks || iTable == (int)Tables.SwUsersLinks || iTable == (int)Tables.BatteryLinks)
										this.taTraceLog.Insert(this.StepID, this.Step++, ID, ChildID, Scope, 0, "UserLinks.UserGroup", e.Row["UserGroup"], "", true, false);
									else if (iTable == (int)Tables.ModulLinks)
										this.taTraceLog.Insert(this.StepID, this.Step++, ID, ChildID, Scope, 0, "ModulLinks.ModulGroup", e.Row["ModulGroup"], "", true, false);
									else
										this.taTraceLog.Insert(this.StepID, this.Step++, ID, ChildID, Scope, 0, "ID", "", "", false, false);
									return;
								}
								else if ((e.Column.ColumnName == "IsDeleted") && (e.Row.IsNull("IsDeleted") == false) && ((bool)e.Row["IsDeleted"] == false) && (e.ProposedValue != null) && (e.ProposedValue.GetType() != typeof(System.DBNull)) && ((bool)e.ProposedValue == true))
								{
									// Same handling for IsDeleted, with a plain ID entry that is
									// flagged as a link when the row is one.
									if (!this.StepIdWritten)
									{
										this.StepIdWritten = true;
										this.GetTraceStepTimeStamp();
										this.TestUserType(ref iTable, e.Row);
										this.InsertStep(this.StepID, this.LastTimeStamp, this.SubTime++, this.OverrideActualUser ?? ActualUser, (byte)TraceLogger.TraceActions.DelRow, iTable);
									}
									else
									{ this.taTraceSteps.SetAction((byte)TraceLogger.TraceActions.DelRow, this.StepID); }

									Guid Scope = Guid.Empty;
									try
									{
										if (e.Row.Table.Columns.Contains("ParentScope"))
										{
											Scope = (System.Guid)e.Row["ParentScope"];
										}
										else if (e.Row.Table.Columns.Contains("Scope"))
										{
											Scope = (System.Guid)e.Row["Scope"];
										}
									}
									catch
									{ }

									this.taTraceLog.Insert(this.StepID, this.Step++, ID, ChildID, Scope, 0, "ID", "", "", IsLink, false);
									return;
								}
							}
							catch (Exception ex)
							{
								if (System.Diagnostics.Debugger.IsAttached)
									throw new Exception(ex.Message, ex);
							}

							// Location-MAC rows: filling an empty column with its default
							// (NullDate, 0 or the type's maximum), or clearing a NullDate, is not
							// logged.
							if (iTable == (Int16)Tables.nmLocationMac)
							{
								if (e.Row[e.Column].GetType() == typeof(System.DBNull))
								{
									if (
										((e.Column.ColumnName == "DelTime") && (e.ProposedValue.GetType() == typeof(System.DateTime)) && ((DateTime)e.ProposedValue == Globals.NullDate)) ||
										((e.Column.ColumnName == "FromDateSec") && (e.ProposedValue.GetType() == typeof(System.Int32)) && ((Int32)e.ProposedValue == 0)) ||
										((e.Column.ColumnName == "FromDateDay") && (e.ProposedValue.GetType() == typeof(System.Int16)) && ((Int16)e.ProposedValue == 0)) ||
										((e.Column.ColumnName == "ToDateSec") && (e.ProposedValue.GetType() == typeof(System.Int32)) && ((Int32)e.ProposedValue == Int32.MaxValue)) ||
										((e.Column.ColumnName == "ToDateDay") && (e.ProposedValue.GetType() == typeof(System.Int16)) && ((Int16)e.ProposedValue == Int16.MaxValue))
									)
									{ return; }
								}
								else if (e.ProposedValue.GetType() == typeof(System.DBNull))
								{
									if ((e.Row[e.Column].GetType() == typeof(System.DateTime)) && ((DateTime)e.Row[e.Column] == Globals.NullDate))
									{ return; }
								}
							}
						}
						else
						{ return; }

						// These flag, timestamp and key columns are never logged as changes; a
						// column named timestamp in any letter case is skipped too.
						if ((e.Column.ColumnName == "IsValid") || (e.Column.ColumnName == "IsBattery") || (e.Column.ColumnName == "IsBatteryGroup") || (e.Column.ColumnName == "IsUserGroup") || (e.Column.ColumnName == "IsSwUserGroup") || (e.Column.ColumnName == "IsScope") || (e.Column.ColumnName == "IsDeleted") || (e.Column.ColumnName == "Deleted") || (e.Column.ColumnName == "LastChangeTime") || (e.Column.ColumnName == "SwWinCrypt") || (e.Column.ColumnName == "key1") || (e.Column.ColumnName == "key2") || (e.Column.ColumnName.ToLowerInvariant() == "timestamp"))
						{ return; }


						if (iTable == (Int16)Tables.TrainingEvents && (e.Column.ColumnName == "ChangeDateUTC" || e.Column.ColumnName == "TrainerLastChange" || e.Column.ColumnName == "DeletedDateUTC" || e.Column.ColumnName == "CreateDateUTC"))
						{// ignore date change for this table
							return;
						}

						if (iTable == (Int16)Tables.UserLinks)
						{
							if (e.Column.ColumnName == "IsUser" || e.Column.ColumnName == "IsSwUser")
								return;
						}

						// UserType is in this list, so its change only renumbers the step above
						// and writes no entry.
						if (iTable == (Int16)Tables.Users)
						{
							if ((e.Column.ColumnName == "Expiration1Param2") ||
								(e.Column.ColumnName == "Expiration2Param2") ||
								(e.Column.ColumnName == "Expiration3Param2") ||
								(e.Column.ColumnName == "Expiration4Param2") ||
								(e.Column.ColumnName == "Expiration5Param2") ||
								(e.Column.ColumnName == "HasSwUserPassword") ||
								(e.Column.ColumnName == "SwLoginMode") ||
								(e.Column.ColumnName == "TransponderChangedUtc") ||
								(e.Column.ColumnName == "UserGroup") ||
								(e.Column.ColumnName == "UserType") ||
								(e.Column.ColumnName == "ParentScope") ||
								(e.Column.ColumnName == "NewUnconfigured"))
								return;
						}
						if (iTable == (Int16)Tables.Modules)
						{
							if ((e.Column.ColumnName == "ModulGroup") ||
								(e.Column.ColumnName == "ParentScope") ||
								(e.Column.ColumnName == "NewUnconfigured") ||
								(e.Column.ColumnName == "LastProfile") ||
								(e.Column.ColumnName == "LastCrashProfile"))
								return;
						}

						if (iTable == (Int16)Tables.Locations && e.Column.ColumnName == "ParentScope")
						{
							return;
						}

						if (iTable == (Int16)Tables.nmUserClass)
							if ((e.Column.ColumnName == "Param2") ||
								(e.Column.ColumnName == "AlarmTime") ||
								(e.Column.ColumnName == "AlarmState"))
							{
								return;
							}

						// Compares text forms, so a change between values of different types with
						// the same text, or between null and an empty string, logs nothing. An
						// empty value and Guid.Empty are also treated as equal, in either
						// direction.
						string sOld = e.Row[e.Column].ToString();
						string sNew = e.ProposedValue?.ToString() ?? "";
						if (sOld == sNew)
						{ return; }
						if (sOld == "" && sNew == Guid.Empty.ToString())
						{ return; }
						if (sOld == Guid.Empty.ToString() && sNew == "")
						{ return; }

						// On FiProfile, first values for columns starting with UseProfit or Profit
						// are not logged.
						if (iTable == (Int16)Tables.FiProfile && sOld == "")
						{
							if (e.Column.ColumnName.StartsWith("UseProfit") || e.Column.ColumnName.StartsWith("Profit"))
								return;
						}

						// The first logged change writes a ChangeData header; later ones only
						// correct the header's table number when TestUserType renumbers it.
						if (!this.StepIdWritten)
						{
							this.StepIdWritten = true;
							this.GetTraceStepTimeStamp();
							this.TestUserType(ref iTable, e.Row);
							this.InsertStep(this.StepID, this.LastTimeStamp, this.SubTime++, this.OverrideActualUser ?? ActualUser, (byte)TraceLogger.TraceActions.ChangeData, iTable);
						}
						else if (this.TestUserType(ref iTable, e.Row) == true)
						{ this.taTraceSteps.SetTableNr(iTable, this.StepID); }

						// ColumnNr is the table number times 256 plus the column ordinal, so
						// column 5 of Modules (2) gives 517. ColumnName uses the DataTable's own
						// name even when the step was renumbered. ModulType and OptionalConnector
						// values go through their mappings. SwLoginLockedUntil and
						// SwForceChangePassword write no entry, although the header above may
						// already exist.
						if (e.Column.ColumnName == "ModulType")
							this.taTraceLog.Insert(this.StepID, this.Step++, ID, ChildID, Empty, iTable * 256 + e.Column.Ordinal, dt.TableName + "." + e.Column.ColumnName, this.GetModulTypeGuid(e.Row[e.Column]), this.GetModulTypeGuid(e.ProposedValue), IsLink, false);
						else if (e.Column.ColumnName == "OptionalConnector")
							this.taTraceLog.Insert(this.StepID, this.Step++, ID, ChildID, Empty, iTable * 256 + e.Column.Ordinal, dt.TableName + "." + e.Column.ColumnName, this.GetOptionalConnectorGuid(e.Row[e.Column]), this.GetOptionalConnectorGuid(e.ProposedValue), IsLink, false);
						else if (e.Column.ColumnName == "SwLoginLockedUntil")
						{ }
						else if (e.Column.ColumnName == "SwForceChangePassword")
						{ }
						else
						{
							// Strings over 7999 characters are cut to 7996 plus three dots,
							// exactly 7999, so a 10000-character value is stored as 7999
							// characters. Other types pass unchanged.
							object oldVal = e.Row[e.Column];
							object newVal = e.ProposedValue;
							if (oldVal != null && oldVal.GetType() == typeof(string))
							{
								string tmpStr = (string)oldVal;
								if (tmpStr.Length > 7999)
									oldVal = tmpStr.Substring(0, 7996) + "...";
							}
							if (newVal != null && newVal.GetType() == typeof(string))
							{
								string tmpStr = (string)newVal;
								if (tmpStr.Length > 7999)
									newVal = tmpStr.Substring(0, 7996) + "...";
							}
							this.taTraceLog.Insert(this.StepID, this.Step++, ID, ChildID, Empty, iTable * 256 + e.Column.Ordinal, dt.TableName + "." + e.Column.ColumnName, oldVal, newVal, IsLink, false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Maps a boxed module type to the value stored in the entry. Null and DBNull give null,
		/// None gives an empty string, FleetCompatibility gives its own name and each named case
		/// gives its LannezoGuids value. Other numbers give their text, except 1 and 3, which have
		/// their own Guids. A value that does not unbox falls back to its text.
		/// </summary>
		private object GetModulTypeGuid(object IntType)
		{
			if (IntType == null || IntType.GetType() == typeof(DBNull))
				return null;
			try
			{
				switch (((ModulTypes)IntType))
				{
					case ModulTypes.None:
						return "";
					case ModulTypes.SMARTLOCK_V1:
						return LannezoGuids.GuidModulTypeSmartLock;
					case ModulTypes.SMARTLOCK_V2:
						return LannezoGuids.GuidModulTypeSmartLockV2;
					case ModulTypes.SMARTLOCK_V3:
						return LannezoGuids.GuidModulTypeSmartLockV3;
					case ModulTypes.BasicSmart3:
						return LannezoGuids.GuidModulTypeBasicSmart3;
					case ModulTypes.Basic:
						return LannezoGuids.GuidModulTypeBasic;
					case ModulTypes.Crash:
						return LannezoGuids.GuidModulTypeCrash2R;
					case ModulTypes.Crash3:
						return LannezoGuids.GuidModulTypeCrash2RC3;
					case ModulTypes.ModularPlusBasic:
						return LannezoGuids.GuidModulTypeModularPlusBasic;
					case ModulTypes.ModularPlusCrash:
						return LannezoGuids.GuidModulTypeModularPlusCrash;
					case ModulTypes.ModularX:
						return LannezoGuids.GuidModulTypeModularX;
					case ModulTypes.CrashFleet:
						return LannezoGuids.GuidModulTypeFleetCrash;
					case ModulTypes.Fleet:
						return LannezoGuids.GuidModulTypeFleet;
					case ModulTypes.FleetCompatibility:
						return "FleetCompatibility";
					case ModulTypes.EasyKeyOffline:
						return LannezoGuids.GuidModulTypeEasyKeyOffline;
					case ModulTypes.NoEasyKey:
						return LannezoGuids.GuidModulTypeNoEasyKey;
					default:
						switch ((int)IntType)
						{
							case 1:
								return LannezoGuids.GuidModulTypeBasicSmart2;
							case 3:
								return LannezoGuids.GuidModulTypeCrash;
							default:
								return IntType.ToString();
						}
				}
			}
			catch
			{
				return IntType.ToString();
			}
		}

		/// <summary>
		/// Same pattern for connector types: None, Bluetooth and WLAN map to Guids, null and DBNull
		/// give null, and anything else gives its text.
		/// </summary>
		private object GetOptionalConnectorGuid(object IntType)
		{
			if (IntType == null || IntType.GetType() == typeof(DBNull))
				return null;
			try
			{
				switch (((OptionalConnectorTypes)IntType))
				{
					case OptionalConnectorTypes.None:
						return LannezoGuids.GuidOptionalConnectorNone;
					case OptionalConnectorTypes.Bluetooth:
						return LannezoGuids.GuidOptionalConnectorBluetooth;
					case OptionalConnectorTypes.WLAN:
						return LannezoGuids.GuidOptionalConnectorWLAN;
					default:
						return IntType.ToString();
				}
			}
			catch
			{
				return IntType.ToString();
			}
		}

		/// <summary>
		/// Starts a step written by the caller. It closes the current automatic step, writes a
		/// header with the given user, action and table, then closes that step too, so automatic
		/// tracing never adds entries to it. The returned ManualStep shares this logger's steps and
		/// log adapters, and therefore their transaction.
		/// </summary>
		public TraceLogger.ManualStep AddManualStep(Guid User, TraceActions Action, Tables Table)
		{
			this.NextTraceStep();
			this.StepIdWritten = true;
			this.GetTraceStepTimeStamp();
			this.InsertStep(this.StepID, this.LastTimeStamp, this.SubTime++, User, (byte)Action, (Int16)Table);
			Guid ManualStepID = this.StepID;
			this.NextTraceStep();
			TraceLogger.ManualStep NewStep = new TraceLogger.ManualStep(this.taTraceSteps, this.taTraceLog, Table, ManualStepID);
			// Tracking depends on ManualStepsAdded having a handler right now; handlers added
			// later never hear about this step.
			if (this.ManualStepsAdded != null)
			{
				NewStep.StepsAdded += new System.EventHandler(this.Step_StepsAdded);
				NewStep.StepDisposed += new System.EventHandler(this.Step_StepDisposed);
				this.StepList.Add(NewStep, NewStep);
			}
			return NewStep;
		}

		/// <summary>
		/// Forgets a disposed step so that Dispose does not unhook it again.
		/// </summary>
		private void Step_StepDisposed(object sender, EventArgs e)
		{
			try
			{
				TraceLogger.ManualStep DisposedStep = sender as TraceLogger.ManualStep;
				if (DisposedStep != null)
				{ this.StepList.Remove(DisposedStep); }
			}
			catch
			{ }
		}

		/// <summary>
		/// Forwards a step's StepsAdded as ManualStepsAdded; errors from handlers are swallowed
		/// here.
		/// </summary>
		private void Step_StepsAdded(object sender, EventArgs e)
		{
			try
			{ this.OnManualStepsAdded(); }
			catch
			{ }
		}





		/// <summary>
		/// Action codes stored in step headers. InsertStep casts them to a byte, so values must
		/// stay below 256.
		/// </summary>
		public enum TraceActions : int
		{
			None = 0,
			/// <summary>
			/// The handlers write only AddRow, DelRow and ChangeData; other actions reach headers
			/// through AddManualStep.
			/// </summary>
			AddRow = 1,
			DelRow = 2,
			ChangeData = 3,
			Login = 4,
			Logout = 5,
			OpenDb = 6,
			ViewConfidentialData = 7,
			LoginFailure = 8,
			BackupDb = 9,
			ExportLog = 10,
			ExportBtr = 11,
			ViewConfidentialDataLogout = 12,
			CloseDb = 13,
			ExportGps = 14,
		}

		/// <summary>
		/// Table numbers stored in headers and used, times 256, in automatic entry column numbers.
		/// Member names must match DataTable names for automatic tracing. InsertStep, TestUserType
		/// and both handlers branch on these members, so renumbering one changes how its rows are
		/// traced.
		/// </summary>
		public enum Tables : Int16
		{
			LogEntries = 1,
			Modules = 2,
			ModulGroups = 3,
			Profiles = 4,
			UserGroups = 5,
			Users = 6,
			ModulRtc = 7,
			ModulLinks = 8,
			UserLinks = 9,
			UI_AlarmProfiles = 10,
			Batteries = 11,
			BatteryGroups = 12,
			BatteryLinks = 13,
			ShiftModels = 14,
			HolidayList = 15,
			ModulClasses = 17,
			ProfileGroups = 18,
			UI_AlarmProfileGroups = 19,
			FiProfileGroups = 20,
			FiProfile = 21,
			FiImportFilters = 22,
			SwUsers = 23,
			SwUsersGroups = 24,
			SwUsersLinks = 25,
			TrainingEvents = 26,
			Locations = 27,
			LocationGroups = 28,
			ServicePartners = 29,
			KpiProfiles = 30,
			FiInvoice = 41,
			ModulState = 51,
			DsTasks = 52,
			TrainingEventPdfForms = 53,
			Dsys = 61,
			DbAlarmCenter = 76,
			DbGps = 77,
			DbConfigDepartureControlText = 78,
			DbConfigDepartureControlList = 79,
			DgSwConfidentialAlarm = 80,
			DgRightsGlobal = 81,
			DgRightsScope = 82,
			DgSwAdmin = 84,
			DgSwDatabase = 85,
			DgSwConfidentialLog = 86,
			DgSwConfidentialStatistic = 87,
			DbConfig = 88,
			DbLog = 89,
			DbBtr = 90,
			DbError = 91,
			DbBtrAlarm = 92,
			DbUvvAlarm = 93,
			DbConfig2 = 94,
			Scopes = 95,
			SwModules = 96,
			DbErrorStat = 97,
			DgSwUsers = 98,
			DgSwConfidentialInfo = 99,
			/// <summary>
			/// Boundary for both handlers: any table number at or above this one is treated as
			/// keyed by columns 0 and 1, so a table added here or above is traced that way.
			/// </summary>
			DoubleID = 100,
			SmsActions = 102,
			nmModulUser = 103,
			nmModulgroupUsergroup = 105,
			nmModulgroupBatterygroup = 106,
			Shift = 107,
			nmUserClass = 108,
			Holidays = 109,
			Documents = 110,
			nmTrainingeventUser = 111,
			nmLocationMac = 112,
			nmSwRightUserScope = 201,
		}



		/// <summary>
		/// Column numbers written by ManualStep.AddManualTrace into an entry's ColumnNr, next to
		/// the table-times-256 numbers of automatic entries. Members without a value take the
		/// previous value plus one.
		/// </summary>
		public enum Columns
		{
			/// <summary>
			/// 0x3400 is Tables.DsTasks (52) times 256. Dsys_DatabaseVersion follows the same form:
			/// Dsys is 61, or 0x3D, giving 0x3D01.
			/// </summary>
			DsTasks_ID = 0x3400,
			DsTasks_ModulOrGroup,
			DsTasks_TriggerInterval,
			DsTasks_FirstTrigger,
			DsTasks_ComputerName = 0x3404,
			DsTasks_ReadLogParam_Type = 0x3411,
			DsTasks_ReadLogParam_Amount = 0x146,
			DsTasks_ReadLogParam_Maxread = 0x147,
			DsTasks_SetBtrParam_Btr1 = 0x155,
			DsTasks_SetBtrParam_Btr2 = 0x156,
			DsTasks_SetBtrParam_Btr3 = 0x157,
			DsTasks_SetBtrParam_Btr4 = 0x158,
			DsTasks_SetBtrParam_Btr5 = 0x159,
			DsTasks_SetBtrParam_Eff1 = 0x15A,
			DsTasks_SetBtrParam_Eff2 = 0x15B,
			DsTasks_SetBtrParam_Eff3 = 0x15C,
			DsTasks_SetBtrParam_Eff4 = 0x15D,
			DsTasks_SetBtrParam_Eff5 = 0x15E,
			DsTasks_ExportLogParam_Amount = 0x3431,
			DsTasks_ExportLogParam_LANNEZO2Compatibillity,
			DsTasks_ExportLogParam_Path,
			DsTasks_ExportLogParam_MaxFileCount,
			DsTasks_ExportLogParam_DelAmount,
			DsTasks_ExportLogParam_AnonymizeAmount,
			DsTasks_ExportLogParam_AnonymizeResetterAmount,
			DsTasks_ExportLogParam_AnonymizeCauserAmount,
			Dsys_DatabaseVersion = 0x3D01,
			Dsys_MaxMaster,
			DgSwDatabase_Computername = 0x5501,
			DgSwDatabase_SettingsPwModeAnd,
			DgSwDatabase_AdminPwMinLength,
			DgSwDatabase_AdminPwMaxAge,
			DgSwDatabase_AdminPwHistCount,
			DgSwDatabase_AdminPwLockCount,
			DgSwDatabase_AdminPwLockDuration,
			DgSwDatabase_AdminPwComplexity,
			DgSwDatabase_AdminPwSealed,
			DgSwDatabase_UserPwMinLength,
			DgSwDatabase_UserPwMaxAge,
			DgSwDatabase_UserPwHistCount,
			DgSwDatabase_UserPwLockCount,
			DgSwDatabase_UserPwLockDuration,
			DgSwDatabase_UserPwComplexity,
			DgSwDatabase_UserPwSealed,
			DgSwDatabase_TryNr,
			DgSwDatabase_LockedUntil,
			DgSwDatabase_StillLockedUntil,
			DgSwDatabase_Passwort,
			DgSwDatabase_ForceChangePasswort,
			DgSwDatabase_InitPwMinLength,
			DgSwDatabase_InitPwMaxAge,
			DgSwDatabase_InitPwHistCount,
			DgSwDatabase_InitPwLockCount,
			DgSwDatabase_InitPwLockDuration,
			DgSwDatabase_InitPwComplexity,
			DgSwDatabase_InitPwSealed,
			DgSwDatabase_SettingsAutoLogoutAdmins,
			DgSwDatabase_SettingsAutoLogoutAdminsMinutes,
			DgSwDatabase_SettingsAutoLogoutSwUsers,
			DgSwDatabase_SettingsAutoLogoutSwUsersMinutes,
			DgSwDatabase_SettingsAllowDisableAutoLogoutSwUsers,
			DgSwDatabase_SettingsSealed,
			DgSwDatabase_EmailPermissionsSealed,
			DgSwDatabase_EmailPermissionsChanged,
			DgSwDatabase_SettingsAutoLoginLDAP,
			DgSwDatabase_SettingsAutoLogoutAdminsLDAP,
			DgSwDatabase_SettingsAutoLogoutUsersLDAP,
			DgSwConfidentialLog_Computername = 0x5601,
			DgSwConfidentialLog_Computername_Login,
			DgSwConfidentialLog_Computername_Logout,
			DgSwConfidentialLog_ComputernameLoginFailure,
			DgSwConfidentialLog_ComputernameLoginFailure2,
			DbConfig_M1 = 0x5801,
			DbConfig_M2,
			DbConfig_M3,
			DbConfig_M4,
			DbConfig_M5,
			DbConfig_M6,
			DbConfig_M7,
			DbConfig_M8,
			DbConfig_M9,
			DbConfig_M10,
			DbConfig_M11,
			DbConfig_M12,
			DbConfig_M13,
			DbConfig_M14,
			DbConfig_M15,
			DbConfig_MList1,
			DbConfig_MList2,
			DbConfig_MList3,
			DbConfig_MList4,
			DbConfig_MList5,
			DbConfig_MList6,
			DbConfig_MList7,
			DbConfig_MList8,
			DbConfig_MList9,
			DbConfig_MList10,
			DbConfig_MList11,
			DbConfig_MList12,
			DbConfig_MList13,
			DbConfig_MList14,
			DbConfig_MList15,
			DbConfig_TimeAlarm1,
			DbConfig_TimeAlarm2,
			DbConfig_TimeAlarm3,
			DbConfig_TimeAlarmViewYear1,
			DbConfig_TimeAlarmViewYear2,
			DbConfig_TimeAlarmViewYear3,
			DbConfig_TimeAlarmViewTime1,
			DbConfig_TimeAlarmViewTime2,
			DbConfig_TimeAlarmViewTime3,
			DbConfig_UseTraceLogDelete,
			DbConfig_UseErrorLogDelete,
			DbConfig_UseExecutedOrdersLogDelete,
			DbConfig_TraceLogDeleteDays,
			DbConfig_ErrorLogDeleteDays,
			DbConfig_ExecutedOrdersLogDeleteDays,
			DbConfig_UserBtrCounter1,
			DbConfig_UserBtrCounter2,
			DbConfig_UserBtrCounter3,
			DbConfig_UserBtrCounter4,
			DbConfig_UserBtrCounter5,
			DbConfig_UseStateWarning,
			DbConfig_StateWarningMinutes,
			DbConfig_StateAlarmMinutes,
			DbConfig_NewUserDefaultExpirationDate,
			/// <summary>
			/// Explicit restarts leave unused numbers. DbConfig_NewUserDefaultExpirationDate ends
			/// at 0x5836, so 0x5837 and 0x5838 stay free, and each expiration triple below starts
			/// four after the previous one, from 0x585A.
			/// </summary>
			DbConfig_TimeAlarm4 = 0x5839,
			DbConfig_TimeAlarmViewYear4,
			DbConfig_TimeAlarmViewTime4,
			DbConfig_TimeAlarm5,
			DbConfig_TimeAlarmViewYear5,
			DbConfig_TimeAlarmViewTime5,
			DbConfig_TimeAlarm6,
			DbConfig_TimeAlarmViewYear6,
			DbConfig_TimeAlarmViewTime6,
			DbConfig_TimeAlarm7,
			DbConfig_TimeAlarmViewYear7,
			DbConfig_TimeAlarmViewTime7,
			DbConfig_TimeAlarm8,
			DbConfig_TimeAlarmViewYear8,
			DbConfig_TimeAlarmViewTime8,
			DbConfig_TimeAlarm9,
			DbConfig_TimeAlarmViewYear9,
			DbConfig_TimeAlarmViewTime9,
			DbConfig_TimeAlarm10,
			DbConfig_TimeAlarmViewYear10,
			DbConfig_TimeAlarmViewTime10,
			DbConfig_DefaultIcon1,
			DbConfig_DefaultIcon2,
			DbConfig_DefaultIcon3,
			DbConfig_DefaultIcon4,
			DbConfig_DefaultIcon5,
			DbConfig_DefaultIcon6,
			DbConfig_DefaultIcon7,
			DbConfig_DefaultIcon8,
			DbConfig_DefaultIcon9,
			DbConfig_DefaultIcon10,
			DbConfig_UseAutoDeleteAlarms,
			DbConfig_AutoDeleteAlarmDays,
			DbConfig_ExpirationAlarm1,
			DbConfig_ExpirationDefaultIcon1,
			DbConfig_ExpirationDefaultProfile1,
			DbConfig_ExpirationAlarm2 = 0x585E,
			DbConfig_ExpirationDefaultIcon2,
			DbConfig_ExpirationDefaultProfile2,
			DbConfig_ExpirationAlarm3 = 0x5862,
			DbConfig_ExpirationDefaultIcon3,
			DbConfig_ExpirationDefaultProfile3,
			DbConfig_ExpirationAlarm4 = 0x5866,
			DbConfig_ExpirationDefaultIcon4,
			DbConfig_ExpirationDefaultProfile4,
			DbConfig_ExpirationAlarm5 = 0x586A,
			DbConfig_ExpirationDefaultIcon5,
			DbConfig_ExpirationDefaultProfile5,
			DbConfig_NewUserDefaultExpirationDate2 = 0x586E,
			DbConfig_NewUserDefaultExpirationDate3,
			DbConfig_NewUserDefaultExpirationDate4,
			DbConfig_NewUserDefaultExpirationDate5,
			DbConfig_NoExpirationProfileMayDrive,
			DbConfig_NoExpirationProfileMayDrive2,
			DbConfig_NoExpirationProfileMayDrive3,
			DbConfig_NoExpirationProfileMayDrive4,
			DbConfig_NoExpirationProfileMayDrive5,
			DbConfig_U1,
			DbConfig_U2,
			DbConfig_U3,
			DbConfig_U4,
			DbConfig_U5,
			DbConfig_U6,
			DbConfig_U7,
			DbConfig_U8,
			DbConfig_U9,
			DbConfig_U10,
			DbConfig_U11,
			DbConfig_U12,
			DbConfig_U13,
			DbConfig_U14,
			DbConfig_U15,
			DbConfig_UList1,
			DbConfig_UList2,
			DbConfig_UList3,
			DbConfig_UList4,
			DbConfig_UList5,
			DbConfig_UList6,
			DbConfig_UList7,
			DbConfig_UList8,
			DbConfig_UList9,
			DbConfig_UList10,
			DbConfig_UList11,
			DbConfig_UList12,
			DbConfig_UList13,
			DbConfig_UList14,
			DbConfig_UList15,
			DbConfig_M16,
			DbConfig_M17,
			DbConfig_M18,
			DbConfig_M19,
			DbConfig_M20,
			DbConfig_M21,
			DbConfig_M22,
			DbConfig_M23,
			DbConfig_M24,
			DbConfig_M25,
			DbConfig_M26,
			DbConfig_M27,
			DbConfig_M28,
			DbConfig_M29,
			DbConfig_M30,
			DbConfig_MList16,
			DbConfig_MList17,
			DbConfig_MList18,
			DbConfig_MList19,
			DbConfig_MList20,
			DbConfig_MList21,
			DbConfig_MList22,
			DbConfig_MList23,
			DbConfig_MList24,
			DbConfig_MList25,
			DbConfig_MList26,
			DbConfig_MList27,
			DbConfig_MList28,
			DbConfig_MList29,
			DbConfig_MList30,
			DbConfig_U16,
			DbConfig_U17,
			DbConfig_U18,
			DbConfig_U19,
			DbConfig_U20,
			DbConfig_U21,
			DbConfig_U22,
			DbConfig_U23,
			DbConfig_U24,
			DbConfig_U25,
			DbConfig_U26,
			DbConfig_U27,
			DbConfig_U28,
			DbConfig_U29,
			DbConfig_U30,
			DbConfig_UList16,
			DbConfig_UList17,
			DbConfig_UList18,
			DbConfig_UList19,
			DbConfig_UList20,
			DbConfig_UList21,
			DbConfig_UList22,
			DbConfig_UList23,
			DbConfig_UList24,
			DbConfig_UList25,
			DbConfig_UList26,
			DbConfig_UList27,
			DbConfig_UList28,
			DbConfig_UList29,
			DbConfig_UList30,
			DbConfig_DrivingRightsByGroups_AllowSingleRights,
			DbConfig_BatExpirationAlarm1,
			DbConfig_BatExpirationDefaultIcon1,
			DbConfig_BatExpirationDefaultProfile1,
			DbConfig_BatExpirationAlarm2,
			DbConfig_BatExpirationDefaultIcon2,
			DbConfig_BatExpirationDefaultProfile2,
			DbConfig_BatExpirationAlarm3,
			DbConfig_BatExpirationDefaultIcon3,
			DbConfig_BatExpirationDefaultProfile3,
			DbConfig_BatExpirationAlarm4,
			DbConfig_BatExpirationDefaultIcon4,
			DbConfig_BatExpirationDefaultProfile4,
			DbConfig_BatExpirationAlarm5,
			DbConfig_BatExpirationDefaultIcon5,
			DbConfig_BatExpirationDefaultProfile5,
			DbConfig_BatNewUserDefaultExpirationDate1,
			DbConfig_BatNewUserDefaultExpirationDate2,
			DbConfig_BatNewUserDefaultExpirationDate3,
			DbConfig_BatNewUserDefaultExpirationDate4,
			DbConfig_BatNewUserDefaultExpirationDate5,
			DbConfig_BatNoExpirationProfileMayDrive1,
			DbConfig_BatNoExpirationProfileMayDrive2,
			DbConfig_BatNoExpirationProfileMayDrive3,
			DbConfig_BatNoExpirationProfileMayDrive4,
			DbConfig_BatNoExpirationProfileMayDrive5,
			DbConfig_ViewUserPkNumber,
			DbConfig_ViewUserDescription,
			DbConfig_ViewUserCompany,
			DbConfig_ViewUserDepartment,
			DbConfig_ViewUserPhone,
			DbConfig_ViewUserMobilePhone,
			DbConfig_ViewUserEMail,
			DbConfig_ViewUserDescription2,
			DbConfig_ViewCounterType,
			DbConfig_DrivingRightsByGroups,
			DbConfig_AutoDeleteAtTimeOfDay,
			DbConfig_LoadSensorBatteryCapacityThreshold,
			DbConfig_MaintenanceDuration,
			DbConfig_MaintenancePauseDrivers,
			DbConfig_AutoDeleteWithFirstOpenDatabase,
			DbConfig_MaintenanceReorganizeIndizes,
			DbLog_Computername = 0x5901,
			DbLog_DeleteLog,
			DbLog_SingleLogTime,
			DbLog_SingleLogNr,
			DbLog_SingleLogAction,
			DbLog_SingleLogMemPos,
			DbLog_AnonymizateLog,
			DbLog_Comment,
			DbLog_Comment2,
			DbBtr_Computername = 0x5A01,
			DbBtr_DeleteBtr,
			DbBtr_DeleteSingleBtrTime,
			DbError_Computername = 0x5B01,
			DbError_DeleteLog,
			DbUvvAlarm_Uvv1AlarmValue = 0x5D01,
			DbUvvAlarm_Uvv2AlarmValue,
			DbUvvAlarm_Uvv3AlarmValue,
			DbUvvAlarm_Uvv4AlarmValue,
			DbUvvAlarm_Uvv5AlarmValue,
			DbUvvAlarm_Uvv6AlarmValue,
			DbUvvAlarm_Uvv7AlarmValue,
			DbUvvAlarm_Uvv8AlarmValue,
			DbUvvAlarm_Uvv9AlarmValue,
			DbUvvAlarm_Uvv10AlarmValue,
			DbUvvAlarm_Uvv1AlarmState,
			DbUvvAlarm_Uvv2AlarmState,
			DbUvvAlarm_Uvv3AlarmState,
			DbUvvAlarm_Uvv4AlarmState,
			DbUvvAlarm_Uvv5AlarmState,
			DbUvvAlarm_Uvv6AlarmState,
			DbUvvAlarm_Uvv7AlarmState,
			DbUvvAlarm_Uvv8AlarmState,
			DbUvvAlarm_Uvv9AlarmState,
			DbUvvAlarm_Uvv10AlarmState,
			DbBtrAlarmValue1,
			DbBtrAlarmValue2,
			DbBtrAlarmValue3,
			DbBtrAlarmValue4,
			DbBtrAlarmValue5,
			DbBtrAlarmValue6,
			DbBtrAlarmValue7,
			DbBtrAlarmValue8,
			DbBtrAlarmValue9,
			DbBtrAlarmValue10,
			DbBtrAlarmState1,
			DbBtrAlarmState2,
			DbBtrAlarmState3,
			DbBtrAlarmState4,
			DbBtrAlarmState5,
			DbBtrAlarmState6,
			DbBtrAlarmState7,
			DbBtrAlarmState8,
			DbBtrAlarmState9,
			DbBtrAlarmState10,
			HybridBatAgeAlarmState,
			HybridBatAge,
			DbUvvAlarm_Uvv11AlarmValue,
			DbUvvAlarm_Uvv12AlarmValue,
			DbUvvAlarm_Uvv13AlarmValue,
			DbUvvAlarm_Uvv14AlarmValue,
			DbUvvAlarm_Uvv15AlarmValue,
			DbUvvAlarm_Uvv16AlarmValue,
			DbUvvAlarm_Uvv17AlarmValue,
			DbUvvAlarm_Uvv18AlarmValue,
			DbUvvAlarm_Uvv19AlarmValue,
			DbUvvAlarm_Uvv20AlarmValue,
			DbUvvAlarm_Uvv11AlarmState,
			DbUvvAlarm_Uvv12AlarmState,
			DbUvvAlarm_Uvv13AlarmState,
			DbUvvAlarm_Uvv14AlarmState,
			DbUvvAlarm_Uvv15AlarmState,
			DbUvvAlarm_Uvv16AlarmState,
			DbUvvAlarm_Uvv17AlarmState,
			DbUvvAlarm_Uvv18AlarmState,
			DbUvvAlarm_Uvv19AlarmState,
			DbUvvAlarm_Uvv20AlarmState,
			DbConfig2_UType1 = 0x5E01,
			DbConfig2_UType2,
			DbConfig2_UType3,
			DbConfig2_UType4,
			DbConfig2_UType5,
			DbConfig2_UType6,
			DbConfig2_UType7,
			DbConfig2_UType8,
			DbConfig2_UType9,
			DbConfig2_UType10,
			DbConfig2_UType11,
			DbConfig2_UType12,
			DbConfig2_UType13,
			DbConfig2_UType14,
			DbConfig2_UType15,
			DbConfig2_UType16,
			DbConfig2_UType17,
			DbConfig2_UType18,
			DbConfig2_UType19,
			DbConfig2_UType20,
			DbConfig2_UType21,
			DbConfig2_UType22,
			DbConfig2_UType23,
			DbConfig2_UType24,
			DbConfig2_UType25,
			DbConfig2_UType26,
			DbConfig2_UType27,
			DbConfig2_UType28,
			DbConfig2_UType29,
			DbConfig2_UType30,
			DbConfig2_MType1,
			DbConfig2_MType2,
			DbConfig2_MType3,
			DbConfig2_MType4,
			DbConfig2_MType5,
			DbConfig2_MType6,
			DbConfig2_MType7,
			DbConfig2_MType8,
			DbConfig2_MType9,
			DbConfig2_MType10,
			DbConfig2_MType11,
			DbConfig2_MType12,
			DbConfig2_MType13,
			DbConfig2_MType14,
			DbConfig2_MType15,
			DbConfig2_MType16,
			DbConfig2_MType17,
			DbConfig2_MType18,
			DbConfig2_MType19,
			DbConfig2_MType20,
			DbConfig2_MType21,
			DbConfig2_MType22,
			DbConfig2_MType23,
			DbConfig2_MType24,
			DbConfig2_MType25,
			DbConfig2_MType26,
			DbConfig2_MType27,
			DbConfig2_MType28,
			DbConfig2_MType29,
			DbConfig2_MType30,
			DbConfig2_B1,
			DbConfig2_B2,
			DbConfig2_B3,
			DbConfig2_B4,
			DbConfig2_B5,
			DbConfig2_B6,
			DbConfig2_B7,
			DbConfig2_B8,
			DbConfig2_B9,
			DbConfig2_B10,
			DbConfig2_B11,
			DbConfig2_B12,
			DbConfig2_B13,
			DbConfig2_B14,
			DbConfig2_B15,
			DbConfig2_B16,
			DbConfig2_B17,
			DbConfig2_B18,
			DbConfig2_B19,
			DbConfig2_B20,
			DbConfig2_B21,
			DbConfig2_B22,
			DbConfig2_B23,
			DbConfig2_B24,
			DbConfig2_B25,
			DbConfig2_B26,
			DbConfig2_B27,
			DbConfig2_B28,
			DbConfig2_B29,
			DbConfig2_B30,
			DbConfig2_BList1,
			DbConfig2_BList2,
			DbConfig2_BList3,
			DbConfig2_BList4,
			DbConfig2_BList5,
			DbConfig2_BList6,
			DbConfig2_BList7,
			DbConfig2_BList8,
			DbConfig2_BList9,
			DbConfig2_BList10,
			DbConfig2_BList11,
			DbConfig2_BList12,
			DbConfig2_BList13,
			DbConfig2_BList14,
			DbConfig2_BList15,
			DbConfig2_BList16,
			DbConfig2_BList17,
			DbConfig2_BList18,
			DbConfig2_BList19,
			DbConfig2_BList20,
			DbConfig2_BList21,
			DbConfig2_BList22,
			DbConfig2_BList23,
			DbConfig2_BList24,
			DbConfig2_BList25,
			DbConfig2_BList26,
			DbConfig2_BList27,
			DbConfig2_BList28,
			DbConfig2_BList29,
			DbConfig2_BList30,
			DbConfig2_BType1,
			DbConfig2_BType2,
			DbConfig2_BType3,
			DbConfig2_BType4,
			DbConfig2_BType5,
			DbConfig2_BType6,
			DbConfig2_BType7,
			DbConfig2_BType8,
			DbConfig2_BType9,
			DbConfig2_BType10,
			DbConfig2_BType11,
			DbConfig2_BType12,
			DbConfig2_BType13,
			DbConfig2_BType14,
			DbConfig2_BType15,
			DbConfig2_BType16,
			DbConfig2_BType17,
			DbConfig2_BType18,
			DbConfig2_BType19,
			DbConfig2_BType20,
			DbConfig2_BType21,
			DbConfig2_BType22,
			DbConfig2_BType23,
			DbConfig2_BType24,
			DbConfig2_BType25,
			DbConfig2_BType26,
			DbConfig2_BType27,
			DbConfig2_BType28,
			DbConfig2_BType29,
			DbConfig2_BType30,
			DbConfig2_StatLog_Activated,
			DbConfig2_StatLog_1Value,
			DbConfig2_StatLog_1Unit,
			DbConfig2_StatLog_15Value,
			DbConfig2_StatLog_15Unit,
			DbConfig2_StatLog_24Value,
			DbConfig2_StatLog_24Unit,
			DbConfig2_StatLog_User24Value,
			DbConfig2_StatLog_User24Unit,
			DbConfig2_StatLog_PowerValue,
			DbConfig2_StatLog_PowerUnit,
			DbConfig2_StatLog_GarageValue,
			DbConfig2_StatLog_GarageUnit,
			DbConfig2_StatLog_LogoffValue,
			DbConfig2_StatLog_LogoffUnit,
			DbConfig2_StatLog_LogoffTreashold,
			DbConfig2_StatLog_LogbookValue,
			DbConfig2_StatLog_LogbookUnit,
			DbConfig2_StatLog_BtrValue,
			DbConfig2_StatLog_BtrUnit,
			DbConfig2_StatLog_1AutoDelete,
			DbConfig2_StatLog_15AutoDelete,
			DbConfig2_StatLog_24AutoDelete,
			DbConfig2_StatLog_User24AutoDelete,
			DbConfig2_StatLog_PowerAutoDelete,
			DbConfig2_StatLog_GarageAutoDelete,
			DbConfig2_StatLog_LogoffAutoDelete,
			DbConfig2_StatLog_LogAutoDelete,
			DbConfig2_StatLog_BtrAutoDelete,
			DbConfig2_Finance_CurrencySign,
			DbConfig2_Finance_UseDocuments,
			DbConfig2_UseAutoDeleteNeedlessBtr,
			DbConfig2_AutoDeleteNeedlessBtrDays,
			DbConfig2_IndividualCrashThresholds,
			DbConfig2_UseAutoDeleteDataprotectionDeleteFinally,
			DbConfig2_AutoDeleteDataprotectionDeleteFinallyAfter,
			DbConfig2_AccessPointAdded,
			DbConfig2_AccessPointDeleted,
			DbConfig2_AccessPointChanged,
			DbConfig2_AccessPointDescriptionChanged,
			DbConfig2_StatLog_AccessPoint24AutoDelete,
			DbConfig2_StatLog_AccessPoint24Value,
			DbConfig2_StatLog_AccessPoint24Unit,
			DbConfig2_StatLog_AccessPointAutoDelete,
			DbConfig2_StatLog_AccessPointValue,
			DbConfig2_StatLog_AccessPointUnit,
			DbConfig2_UseAutoDeleteServiceCallDelete,
			DbConfig2_AutoDeleteServiceCallAfter,
			DbConfig2_KpiPowerThresholds,
			DbConfig2_KpiLoginThresholds,
			DbConfig2_KpiUsedThresholds,
			DbConfig2_KpiTotalThresholds,
			DbConfig2_KpiBlsThresholds,
			DbConfig2_TimeAlarm11,
			DbConfig2_TimeAlarm12,
			DbConfig2_TimeAlarm13,
			DbConfig2_TimeAlarm14,
			DbConfig2_TimeAlarm15,
			DbConfig2_TimeAlarm16,
			DbConfig2_TimeAlarm17,
			DbConfig2_TimeAlarm18,
			DbConfig2_TimeAlarm19,
			DbConfig2_TimeAlarm20,
			DbConfig2_TimeAlarmViewYear11,
			DbConfig2_TimeAlarmViewYear12,
			DbConfig2_TimeAlarmViewYear13,
			DbConfig2_TimeAlarmViewYear14,
			DbConfig2_TimeAlarmViewYear15,
			DbConfig2_TimeAlarmViewYear16,
			DbConfig2_TimeAlarmViewYear17,
			DbConfig2_TimeAlarmViewYear18,
			DbConfig2_TimeAlarmViewYear19,
			DbConfig2_TimeAlarmViewYear20,
			DbConfig2_TimeAlarmViewTime11,
			DbConfig2_TimeAlarmViewTime12,
			DbConfig2_TimeAlarmViewTime13,
			DbConfig2_TimeAlarmViewTime14,
			DbConfig2_TimeAlarmViewTime15,
			DbConfig2_TimeAlarmViewTime16,
			DbConfig2_TimeAlarmViewTime17,
			DbConfig2_TimeAlarmViewTime18,
			DbConfig2_TimeAlarmViewTime19,
			DbConfig2_TimeAlarmViewTime20,
			DbConfig2_DefaultIcon11,
			DbConfig2_DefaultIcon12,
			DbConfig2_DefaultIcon13,
			DbConfig2_DefaultIcon14,
			DbConfig2_DefaultIcon15,
			DbConfig2_DefaultIcon16,
			DbConfig2_DefaultIcon17,
			DbConfig2_DefaultIcon18,
			DbConfig2_DefaultIcon19,
			DbConfig2_DefaultIcon20,
			Scopes_Name = 0x5F01,
			Scopes_Icon,
			Scopes_Description,
			Scopes_Parent,
			Scopes_IsProfileScope,
			Scopes_IsAlarmProfileScope,
			Scopes_IsModulScope,
			Scopes_IsBatteryScope,
			Scopes_IsUserScope,
			Scopes_IsShiftScope,
			Scopes_IsFiProfileScope,
			Scopes_IsLocationScope,
			/// <summary>
			/// Starts a range above every 16-bit value, then counts up by one per member through
			/// DsTasks_Tesma_MaxFileCount at 0x10062.
			/// </summary>
			DbConfig2_Dummy = 0x10000,
			DbConfig2_ViewBatIdNumber,
			DbConfig2_ViewBatDescription,
			DbConfig2_ViewBatCompany,
			DbConfig2_ViewBatDepartment,
			DbConfig2_ViewBatDescription2,
			DbConfig2_ViewModulIntNumber,
			DbConfig2_ViewModulSerialNumber,
			DbConfig2_ViewModulDescription,
			DbConfig2_ViewModulManufacturer,
			DbConfig2_ViewModulModel,
			DbConfig2_ViewModulLiftPole,
			DbConfig2_ViewModulForkRake,
			DbConfig2_ViewModulAccessoryEquipment,
			DbConfig2_ViewModulTireFront,
			DbConfig2_ViewModulTireRear,
			DbConfig2_ViewModulDescription2,
			DbConfig2_ServicePartner_ExtraFieldBaujahr,
			DbConfig2_ServicePartner_CompanyName,
			DbConfig2_ServicePartner_CompanyLogo,
			DbConfig2_CustomMenueName0,
			DbConfig2_CustomMenueName1,
			DbConfig2_CustomMenueName2,
			DbConfig2_CustomMenueName3,
			DbConfig2_CustomMenueName4,
			DbConfig2_CustomMenueDest0,
			DbConfig2_CustomMenueDest1,
			DbConfig2_CustomMenueDest2,
			DbConfig2_CustomMenueDest3,
			DbConfig2_CustomMenueDest4,
			LannezoColors_NoData,
			LannezoColors_PowerOn,
			LannezoColors_PowerOff,
			LannezoColors_LogOn,
			LannezoColors_LogOff,
			LannezoColors_Effective,
			LannezoColors_CrashActive,
			LannezoColors_CrashPassive,
			LannezoColors_CrashFlash,
			LannezoColors_CrashFlashHighlight,
			LannezoColors_CrashRelais,
			LannezoColors_Garage,
			LannezoColors_AlarmShutDown,
			LannezoColors_Event1,
			LannezoColors_Event1Used,
			LannezoColors_Event2,
			LannezoColors_Event2Used,
			LannezoColors_Event1And2,
			LannezoColors_Event1And2Used,
			LannezoColors_Finance,
			LannezoColors_FinanceDontCalc,
			LannezoColors_AlarmOkGreen,
			LannezoColors_AlarmInactive,
			LannezoColors_AlarmWarning,
			LannezoColors_AlarmDue,
			LannezoColors_AlarmOverdue,
			LannezoColors_AlarmOverdueBlink,
			LannezoColors_AlarmDifferentSettings,
			DepartureControlText_Name,
			DepartureControlText_Vital,
			DepartureControlText_Login,
			DepartureControlText_ButtonOrder,
			DepartureControlText_Text1,
			DepartureControlText_Positive1,
			DepartureControlText_Negative1,
			DepartureControlText_Text2,
			DepartureControlText_Positive2,
			DepartureControlText_Negative2,
			DepartureControlText_Text3,
			DepartureControlText_Positive3,
			DepartureControlText_Negative3,
			DepartureControlText_Text4,
			DepartureControlText_Positive4,
			DepartureControlText_Negative4,
			DepartureControlList_Name,
			DepartureControlList_icon,
			DepartureControlList_Description,
			DepartureControlList_QuestionsPerDepartureControl,
			DepartureControlList_DM_T10,
			DepartureControlList_MEK_KonfigByte1,
			DepartureControlList_TextRemoved,
			DepartureControlList_TextAdded,
			DbGps_Computername,
			DbGps_DeleteSingleEntryTime,
			DbGps_DeleteTillTime,
			DbGps_DeleteAll,
			KpiLoadTypeName,
			KpiLoadTypeLoadRate,
			KpiLoginTypeName,
			KpiLoginTypeDescription,
			KpiLoginTypeFactorY,
			DsTasks_SyncWithTesma,
			DsTasks_Tesma_Url,
			DsTasks_Tesma_CustomerID,
			DsTasks_Tesma_Username,
			DsTasks_Tesma_PasswordChanged,
			DsTasks_Tesma_Protocol,
			DsTasks_Tesma_ExportPath,
			DsTasks_Tesma_MaxFileCount,

			/// <summary>
			/// Follows 0x10062 directly, so this run neither overlaps the one before nor leaves a
			/// gap.
			/// </summary>
			chkModulProfilesIndividualIcons = 0x10063,
			chkCrashProfilesIndividualIcons,
			chkKpiProfilesIndividualIcons,
			chkFinanceProfilesIndividualIcons,
			chkShiftModelsIndividualIcons,
		}


		/// <summary>
		/// One step written by the caller: it appends numbered entries to the header made by
		/// AddManualStep and counts them, so disposing it can drop a header that stayed empty.
		/// </summary>
		public class ManualStep : System.IDisposable
		{
			public event EventHandler StepsAdded;
			public event EventHandler StepDisposed;

			private DataSetDtTableAdapters.DtTraceStepsTableAdapter taTraceSteps;
			private DataSetDtTableAdapters.DtTraceLogTableAdapter taTraceLog;
			private Tables Table;
			private Guid StepID;
			/// <summary>
			/// Next entry number, starting at 0 for each step; each add method returns the number
			/// it used.
			/// </summary>
			private int Step;
			/// <summary>
			/// Number of adds that counted; a value of zero at Dispose removes the header.
			/// </summary>
			private int TraceCount;

			internal ManualStep(DataSetDtTableAdapters.DtTraceStepsTableAdapter taTraceSteps, DataSetDtTableAdapters.DtTraceLogTableAdapter taTraceLog, Tables Table, Guid StepID)
			{
				this.taTraceSteps = taTraceSteps;
				this.taTraceLog = taTraceLog;
				this.Table = Table;
				this.StepID = StepID;
			}

			/// <summary>
			/// With no counted entries, the header row is removed, so an abandoned manual step
			/// leaves nothing behind. Otherwise StepsAdded is raised and its errors are ignored.
			/// StepDisposed follows in both cases, so the logger stops tracking the step.
			/// </summary>
			public void Dispose()
			{
				if (this.TraceCount == 0)
				{
					this.taTraceSteps.RemoveStep(this.StepID);
				}
				else
				{
					try { this.OnStepsAdded(); }
					catch { }
				}
				this.OnStepDisposed();
			}

			/// <summary>
			/// Also changes the transaction of the logger's own steps and log adapters, since they
			/// are the same instances; the logger's other two adapters keep theirs.
			/// </summary>
			public SqlTransaction Transaction
			{
				get
				{
					return this.taTraceLog.Transaction;
				}
				set
				{
					this.taTraceLog.Transaction = value;
					this.taTraceSteps.Transaction = value;
				}
			}


			protected void OnStepDisposed()
			{
				if (this.StepDisposed != null)
				{ this.StepDisposed(this, EventArgs.Empty); }
			}

			protected void OnStepsAdded()
			{
				if (this.StepsAdded != null)
				{ this.StepsAdded(this, EventArgs.Empty); }
			}




			/// <summary>
			/// Skips a pair with the same type and text and returns -1: 5 and 5 are skipped, but an
			/// int 5 and a long 5 are logged. Computer-name columns pass through LannezoCrypt's
			/// Encrypt and are written only while LannezoCrypt.K is not null. When it is null,
			/// nothing is written, yet the call still counts, so Dispose keeps the header.
			/// </summary>
			public int AddManualTrace(Columns ManualColumn, Guid RowID, object ValueFrom, object ValueTo)
			{
				if (ValueFrom != null &&
					ValueTo != null &&
					ValueFrom.GetType() == ValueTo.GetType() &&
					ValueFrom.ToString() == ValueTo.ToString())
				{ return -1; }

				switch (ManualColumn)
				{
					case Columns.DgSwDatabase_Computername:
					case Columns.DgSwConfidentialLog_Computername:
					case Columns.DbLog_Computername:
					case Columns.DbBtr_Computername:
					case Columns.DbError_Computername:
						if (LannezoAes.LannezoCrypt.K != null)
						{
							using (var Encrypt = new LannezoAes.LannezoCrypt(false))
							{ this.taTraceLog.Insert(this.StepID, this.Step++, RowID, TraceLogger.Empty, TraceLogger.Empty, (int)ManualColumn, ManualColumn.ToString(), Encrypt.Encrypt(ValueFrom.ToString(), false), Encrypt.Encrypt(ValueTo.ToString(), false), false, false); }
						}
						break;
					default:
						this.taTraceLog.Insert(this.StepID, this.Step++, RowID, TraceLogger.Empty, TraceLogger.Empty, (int)ManualColumn, ManualColumn.ToString(), ValueFrom, ValueTo, false, false);
						break;
				}
				this.TraceCount++;

				// Step was incremented after the insert, so Step - 1 is the number of the last
				// entry written, 0 after the first write.
				return this.Step - 1;
			}





			/// <summary>
			/// Stores a free column name with ColumnNr 0, skipping unchanged pairs as above.
			/// </summary>
			public int AddManualTrace(string sColumnName, Guid RowID, object ValueFrom, object ValueTo)
			{
				if (ValueFrom != null &&
					ValueTo != null &&
					ValueFrom.GetType() == ValueTo.GetType() &&
					ValueFrom.ToString() == ValueTo.ToString())
				{ return -1; }

				this.taTraceLog.Insert(this.StepID, this.Step++, RowID, TraceLogger.Empty, TraceLogger.Empty, 0, sColumnName, ValueFrom, ValueTo, false, false);
				this.TraceCount++;
				return this.Step - 1;
			}

			/// <summary>
			/// As above, with a second row id in place of Empty.
			/// </summary>
			public int AddManualTrace(string sColumnName, Guid RowID, Guid RowID2, object ValueFrom, object ValueTo)
			{
				if (ValueFrom != null &&
					ValueTo != null &&
					ValueFrom.GetType() == ValueTo.GetType() &&
					ValueFrom.ToString() == ValueTo.ToString())
				{ return -1; }

				this.taTraceLog.Insert(this.StepID, this.Step++, RowID, RowID2, TraceLogger.Empty, 0, sColumnName, ValueFrom, ValueTo, false, false);
				this.TraceCount++;
				return this.Step - 1;
			}

			/// <summary>
			/// Writes even when both values are equal.
			/// </summary>
			public int AddManualTraceForce(string sColumn, Guid RowID, object ValueFrom, object ValueTo)
			{
				this.taTraceLog.Insert(this.StepID, this.Step++, RowID, TraceLogger.Empty, TraceLogger.Empty, 0, sColumn, ValueFrom, ValueTo, false, false);
				this.TraceCount++;
				return this.Step - 1;
			}

			public int AddManualTraceForce(string sColumn, Guid RowID1, Guid RowID2, object ValueFrom, object ValueTo)
			{
				this.taTraceLog.Insert(this.StepID, this.Step++, RowID1, RowID2, TraceLogger.Empty, 0, sColumn, ValueFrom, ValueTo, false, false);
				this.TraceCount++;
				return this.Step - 1;
			}

			/// <summary>
			/// Writes a bare ID entry pairing two rows, with a link flag for each.
			/// </summary>
			public int AddManualTrace(Guid RowID1, Guid RowID2, bool RowID1IsLink, bool RowID2IsLink)
			{
				this.taTraceLog.Insert(this.StepID, this.Step++, RowID1, RowID2, TraceLogger.Empty, 0, "ID", "", "", RowID1IsLink, RowID2IsLink);
				this.TraceCount++;
				return this.Step - 1;
			}

			/// <summary>
			/// Writes all pairs in one INSERT, each with the next entry number. Returns the last
			/// number used; an empty list writes nothing.
			/// </summary>
			public int AddManualBulkTrace(List<Guid[]> RowIDs)
			{
				if (RowIDs.Count == 0)
				{ return this.Step - 1; }
				var stepID = "'" + this.StepID.ToString() + "'";
				var SB = new StringBuilder();

				// Only these six columns are set; the table's own defaults decide the rest.
				SB.AppendLine("INSERT INTO DtTraceLog (ID, Step, RowID, RowID2, ColumnNr, ColumnName) VALUES ");
				foreach (var Row in RowIDs)
				{
					SB.Append("(");
					SB.Append(stepID);
					SB.Append(",");
					// Entry numbers go into the text as the counter advances. With Step at 4 and
					// three pairs, the rows get 4, 5 and 6, and the method returns 6.
					SB.Append(this.Step.ToString());
					SB.Append(",'");
					SB.Append(Row[0].ToString().Replace('{', '\'').Replace('}', '\''));
					SB.Append("','");
					SB.Append(Row[1].ToString().Replace('{', '\'').Replace('}', '\''));
					SB.AppendLine("',0,'ID'),");
					// The counters advance before the command runs, so if it fails those numbers
					// stay used.
					this.Step++;
					this.TraceCount++;
				}

				// Drops the trailing comma of the last VALUES row and runs on the trace-log
				// adapter's connection and transaction.
				using (var Command = new SqlCommand(SB.ToString().TrimEnd().TrimEnd(','), this.taTraceLog.Connection, this.taTraceLog.Transaction))
				{
					// Opens the connection only when it is not open, and closes it afterwards only
					// if it was closed before, so a connection the caller opened stays open.
					var LeaveState = this.taTraceLog.Connection.State;
					if ((this.taTraceLog.Connection.State & ConnectionState.Open) != ConnectionState.Open)
					{ this.taTraceLog.Connection.Open(); }
					try
					{
						Command.ExecuteNonQuery();
					}
					finally
					{
						if (LeaveState == ConnectionState.Closed)
						{ this.taTraceLog.Connection.Close(); }
					}
				}
				return this.Step - 1;
			}

			/// <summary>
			/// The third id goes in the slot where automatic entries carry the row's scope.
			/// </summary>
			public int AddManualTrace3(Guid RowID1, Guid RowID2, Guid RowID3)
			{
				this.taTraceLog.Insert(this.StepID, this.Step++, RowID1, RowID2, RowID3, 0, "ID", "", "", false, false);
				this.TraceCount++;
				return this.Step - 1;
			}

			/// <summary>
			/// Replaces the new value of an existing entry of this step; StepNr is a number
			/// returned by one of the add methods.
			/// </summary>
			public void ChangeManualTrace(int StepNr, object ValueTo)
			{
				this.taTraceLog.UpdateNewValue(ValueTo, this.StepID, StepNr);
			}



		}









	}
}
