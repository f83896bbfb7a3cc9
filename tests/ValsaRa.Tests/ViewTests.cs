/*
 * Exercises the step and entry views against a live test database: each test writes trace steps,
 * either through a TraceLogger watching an in-memory DataTable or through manual steps, then fills
 * typed DataSetDt tables through LanteRelStepsView or LanteRelLogView. The results are compared
 * with step IDs or column names read back through Trail. The constructor clears the database and
 * opens one connection that the logger and both views share, and Dispose releases them with the
 * connection last. Session filters are checked by passing only some elements to
 * Database.AddToSession.
 */
namespace ValsaRa.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using LannezoSession;
	using LannezoTypes;
	using Xunit;
	using Tables = ValsaRa.TraceLogger.Tables;
	using TraceActions = ValsaRa.TraceLogger.TraceActions;

	/// <summary>
	/// xUnit does not run tests of one collection in parallel, which matters because every test
	/// clears the shared database in its constructor.
	/// </summary>
	[Collection("Database")]
	public class ViewTests : IDisposable
	{
		private readonly Database db;
		private readonly System.Data.SqlClient.SqlConnection connection;
		private readonly TraceLogger logger;
		private readonly LanteRelStepsView steps;
		private readonly LanteRelLogView log;
		/// <summary>
		/// A fresh session ID for each test instance; only elements passed to AddToSession with
		/// this ID count as inside the session.
		/// </summary>
		private readonly Session session = new Session { SessionID = Guid.NewGuid() };

		public ViewTests(Database Db)
		{
			// xUnit builds a new instance for each test, so clearing here gives every test an
			// empty database; the logger watches no tables and only writes manual steps.
			this.db = Db;
			this.db.Clear();
			this.connection = Db.Connect();
			this.logger = new TraceLogger(this.connection, null, Guid.NewGuid());
			this.steps = new LanteRelStepsView(this.connection);
			this.log = new LanteRelLogView(this.connection);
		}

		public void Dispose()
		{
			// The views and the logger are disposed before the connection they were built on.
			this.log.Dispose();
			this.steps.Dispose();
			this.logger.Dispose();
			this.connection.Dispose();
		}

		/// <summary>
		/// Writes a manual step of that table and action with one entry for the element; returns
		/// the step's ID.
		/// </summary>
		private Guid Step(int Table, int Action, Guid Element, string Column = "X", object From = null, object To = null, Guid? User = null)
		{
			// A random user is used unless one is given; From and To fall back to "a" and "b" only
			// when null, so empty strings stay empty, which the filter tests rely on.
			using (var step = this.logger.AddManualStep(User ?? Guid.NewGuid(), (TraceActions)Action, (Tables)Table))
			{ step.AddManualTraceForce(Column, Element, From ?? "a", To ?? "b"); }
			// The last row of Trail.Steps is taken as the step just written.
			return (Guid)Trail.Steps(this.logger).Last()["ID"];
		}

		private List<Guid> Fill(Func<DataSetDt.DtTraceStepsDataTable, int> FillBy)
		{
			DataSetDt.DtTraceStepsDataTable table = new DataSetDt.DtTraceStepsDataTable();
			FillBy(table);
			// Row order is kept as the view produced it, so tests can assert orderings such as
			// newest first.
			return table.Select(r => (Guid)r["ID"]).ToList();
		}

		private List<string> Entries(Func<DataSetDt.DtTraceLogDataTable, int> FillBy)
		{
			DataSetDt.DtTraceLogDataTable table = new DataSetDt.DtTraceLogDataTable();
			FillBy(table);
			// Entries are sorted by their Step column first, so assertions do not depend on the
			// order the view returns them in.
			return table.OrderBy(r => (int)r["Step"]).Select(r => (string)r["ColumnName"]).ToList();
		}

		private static List<string> Keys(List<LanteRelStepsView.DtColumnName> Names)
		{
			// Sorted so the assertion ignores the order in which column names are reported.
			return Names.Select(n => n.Key).OrderBy(k => k).ToList();
		}

		[Fact]
		public void ListsTheStepsOfASessionNewestFirst()
		{
			DataTable users = Trail.Table("Users", "ID", typeof(Guid), "Name", typeof(string), "Phone", typeof(string));
			Guid inSession = Guid.NewGuid(), outside = Guid.NewGuid();
			// Row 0 belongs to an element outside the session; its later rename must not show up
			// in the user-session fill.
			users.Rows.Add(outside, "Bo", "1");
			this.db.AddToSession(this.session.SessionID, inSession);
			// The watcher is expected to record the insert of the in-session row as all[0], its
			// Name and Phone change as all[1] and the outside rename as all[2]; the manual Modules
			// step becomes all[3].
			using (var watcher = new TraceLogger(this.connection, new[] { users }, Guid.NewGuid()))
			{
				DataRow row = users.NewRow();
				row["ID"] = inSession;
				users.Rows.Add(row);
				watcher.NextTraceStep();
				row["Name"] = "Anna";
				row["Phone"] = "2";
				watcher.NextTraceStep();
				users.Rows[0]["Name"] = "Bob";
			}
			this.Step((int)Tables.Modules, (int)TraceActions.ChangeData, inSession);
			var all = Trail.Steps(this.logger).Select(s => (Guid)s["ID"]).ToList();

			// The user-session fill lists only the two user steps on the in-session row, newest
			// first; FillBySessionID also picks up the Modules step because its element is in the
			// session.
			Assert.Equal(new[] { all[1], all[0] }, this.Fill(t => this.steps.FillByUserSession(t, this.session)));
			Assert.Equal(new[] { "Users.Name", "Users.Phone" }, Keys(this.steps.GetColumnNames()));
			Assert.Equal(new[] { all[3], all[1], all[0] }, this.Fill(t => this.steps.FillBySessionID(t, this.session.SessionID)));
		}

		[Fact]
		public void ListsTheEntriesOfAStep()
		{
			Guid element = Guid.NewGuid(), stepID;
			this.db.AddToSession(this.session.SessionID, element);
			using (var step = this.logger.AddManualStep(Guid.NewGuid(), TraceActions.ChangeData, Tables.Modules))
			{
				step.AddManualTrace("A", element, "1", "2");
				step.AddManualTrace("B", Guid.NewGuid(), "3", "4");
			}
			stepID = (Guid)Trail.Steps(this.logger).Single()["ID"];

			// Fill returns every entry of the step, while FillBySessionID drops B because its
			// element was never added to the session.
			Assert.Equal(new[] { "A", "B" }, this.Entries(t => this.log.Fill(t, stepID)));
			Assert.Equal(new[] { "A" }, this.Entries(t => this.log.FillBySessionID(t, stepID, this.session.SessionID)));
		}

		[Fact]
		public void EachCategoryFindsItsOwnSteps()
		{
			// Each tuple pairs a category fill with the table and action written for its own step;
			// several fills take no session and must select by table and action alone.
			var cases = new List<(Func<DataSetDt.DtTraceStepsDataTable, int> Fill, int Table, int Action)>
			{
				(t => this.steps.FillByModulSession(t, this.session), (int)Tables.Modules, (int)SqlAction.RowUpdate),
				(t => this.steps.FillByBatterySession(t, this.session), (int)DtLogTable.BatteryLink, 0),
				(t => this.steps.FillBySwUserSession(t, this.session), (int)DtLogTable.SwUserMemo, 0),
				(t => this.steps.FillByProfileSession(t, this.session, true, true, true), (int)DtLogTable.Info, 0),
				(t => this.steps.FillByAlarmProfileSession(t, this.session), (int)DtLogTable.AlarmProfile, 0),
				(t => this.steps.FillByLocationSession(t, this.session), (int)DtLogTable.Company, 0),
				(t => this.steps.FillByFinanceSession(t, this.session), (int)DtLogTable.FiPayPeriod, 0),
				(t => this.steps.FillByShiftSession(t, this.session), (int)DtLogTable.Schedule, 0),
				(t => this.steps.FillBySwSettings(t), (int)DtLogTable.Settings, (int)SqlAction.Label),
				(t => this.steps.FillBySwAdminSession(t, this.session), (int)DtLogTable.SwAdmin, 0),
				(t => this.steps.FillByScopeSession(t, this.session), (int)DtLogTable.SwRight, 0),
				(t => this.steps.FillBySwRightGlobalSession(t, this.session), (int)DtLogTable.SwRightGlobal, 0),
				(t => this.steps.FillBySwRightScopeSession(t, this.session), (int)DtLogTable.SwRightScope, 0),
				(t => this.steps.FillByDbSettings(t), (int)DtLogTable.StatusObject, 0),
				(t => this.steps.FillBySheduler(t), (int)DtLogTable.DbShedulerTask, 0),
				(t => this.steps.FillByLogin(t), (int)DtLogTable.Settings, (int)SqlAction.CheckVersions),
				(t => this.steps.FillByBackupExport(t), (int)DtLogTable.DbBackup, (int)SqlAction.RowInsert),
				(t => this.steps.FillByConfidentialData(t), (int)DtLogTable.GrpAuthInfo, 0),
				(t => this.steps.FillByTrainingEventPdfForms(t), (int)Tables.TrainingEventPdfForms, 0),
			};
			Guid element = Guid.NewGuid();
			this.db.AddToSession(this.session.SessionID, element);
			// The decoy uses table 0 and action 0 on an element outside the session, so no
			// category fill may return it.
			Guid decoy = this.Step(0, 0, Guid.NewGuid());
			// own[i] is the step written for cases[i], all on the same in-session element.
			List<Guid> own = cases.Select(c => this.Step(c.Table, c.Action, element)).ToList();
			// A step with table and action 0 whose user is the scheduler-task GUID, which
			// FillBySheduler must still find.
			Guid byScheduler = this.Step(0, 0, Guid.NewGuid(), User: LANNEZO3.LannezoGuids.GuidShedulerTasks);

			for (int i = 0; i < cases.Count; i++)
			{
				var found = this.Fill(cases[i].Fill);
				Assert.Contains(own[i], found);
				Assert.DoesNotContain(decoy, found);
				// A step may appear only once in a fill, even when the view matches it through
				// several conditions.
				Assert.Equal(found.Distinct(), found);
			}
			Assert.Contains(byScheduler, this.Fill(t => this.steps.FillBySheduler(t)));
			// The Modules step of case 0 is in the session but must not appear in the battery
			// category.
			Assert.DoesNotContain(own[0], this.Fill(t => this.steps.FillByBatterySession(t, this.session)));
			// Given the RowID stored for the decoy's entry, FillBySingleElement must return just
			// the decoy step.
			Assert.Equal(new[] { decoy }, this.Fill(t => this.steps.FillBySingleElement(t, (Guid)Trail.Entries(this.logger, decoy)[0]["RowID"])));
		}

		[Fact]
		public void StepsAreNarrowedByFilterAndSearch()
		{
			Guid element = Guid.NewGuid(), other = Guid.NewGuid(), user = Guid.NewGuid();
			this.db.AddToSession(this.session.SessionID, element);
			// The Mail step below is written with empty From and To values.
			Guid name = this.Step(6, 3, element, "Users.Name", "Anna", "Anne");
			this.Step(6, 3, element, "Users.Phone", "1", "2");
			this.Step(6, 3, element, "Users.Mail", "", "");
			Guid byUser = this.Step(6, 3, element, "Users.Note", "a", "b", user);
			Guid second;
			// This Note entry also carries the other GUID, which serves below as a GUID search
			// target.
			using (var step = this.logger.AddManualStep(Guid.NewGuid(), TraceActions.ChangeData, Tables.Users))
			{ step.AddManualTraceForce("Users.Note", element, other, "c", "d"); }
			second = (Guid)Trail.Steps(this.logger).Last()["ID"];
			Func<List<Guid>> fill = () => this.Fill(t => this.steps.FillByUserSession(t, this.session));

			// Only the Name step comes back: the Mail step is not returned although Mail is in the
			// filter list, and its entry values are empty.
			this.steps.Filter = new List<string> { "Users.Name", "Users.Mail" };
			Assert.Equal(new[] { name }, fill());
			// The column names are expected to be Name, Note and Phone without Mail, and the
			// battery variant gives the same names under Batteries.
			Assert.Equal(new[] { "Users.Name", "Users.Note", "Users.Phone" }, Keys(this.steps.GetColumnNames()));
			Assert.Equal(new[] { "Batteries.Name", "Batteries.Note", "Batteries.Phone" }, Keys(this.steps.GetBatteryColumnNames()));
			// An empty list filters nothing: all five steps return, the Mail step included.
			this.steps.Filter = new List<string>();
			Assert.Equal(5, fill().Count);
			this.steps.Filter = null;
			// The search is matched as a pattern against whole values: "Ann" matches neither Anna
			// nor Anne, while "Ann%" finds the Name step.
			this.steps.Search = "Ann";
			Assert.Empty(fill());
			this.steps.Search = "Ann%";
			Assert.Equal(new[] { name }, fill());
			// With SearchIsGuid set, "Ann%" still finds the Name step, and a GUID string finds the
			// step whose entry carries that GUID or the step written by that user.
			this.steps.SearchIsGuid = true;
			Assert.Equal(new[] { name }, fill());
			this.steps.Search = other.ToString();
			Assert.Equal(new[] { second }, fill());
			this.steps.Search = user.ToString();
			Assert.Equal(new[] { byUser }, fill());
		}

		[Fact]
		public void EntriesAreNarrowedByFilterAndSearch()
		{
			Guid element = Guid.NewGuid(), other = Guid.NewGuid(), stepID;
			using (var step = this.logger.AddManualStep(Guid.NewGuid(), TraceActions.ChangeData, Tables.Users))
			{
				step.AddManualTrace("A", element, "x", "y");
				// B is forced in with empty values; the filter drops it below, but an unfiltered
				// fill keeps it.
				step.AddManualTraceForce("B", element, "", "");
				step.AddManualTrace("C", element, "Anna", "Bob");
				step.AddManualTrace("D", element, other, "u", "v");
			}
			stepID = (Guid)Trail.Steps(this.logger).Single()["ID"];
			Func<List<string>> fill = () => this.Entries(t => this.log.Fill(t, stepID));

			// B is in the filter list, yet only A comes back.
			this.log.Filter = new List<string> { "A", "B" };
			Assert.Equal(new[] { "A" }, fill());
			// With UseFilter off the list no longer applies; "Bob" matches C's To value, and "B%"
			// does not return B, so column names themselves are not searched.
			this.log.UseFilter = false;
			this.log.Search = "Bob";
			Assert.Equal(new[] { "C" }, fill());
			this.log.Search = "B%";
			Assert.Equal(new[] { "C" }, fill());
			// Without SearchIsGuid the GUID string matches nothing; with it set, D is found
			// through the GUID attached to its entry.
			this.log.Search = other.ToString();
			Assert.Empty(fill());
			this.log.SearchIsGuid = true;
			Assert.Equal(new[] { "D" }, fill());
			// Turning UseSearch off and then setting an empty filter list both give all four
			// entries.
			this.log.UseSearch = false;
			Assert.Equal(new[] { "A", "B", "C", "D" }, fill());
			this.log.UseFilter = true;
			this.log.Filter = new List<string>();
			Assert.Equal(new[] { "A", "B", "C", "D" }, fill());
		}

		[Fact]
		public void ViewDeletedOnlyKeepsStepsOfDeletedElements()
		{
			DataTable modules = Trail.Table("Modules", "ID", typeof(Guid), "Name", typeof(string), "Icon", typeof(Guid));
			Guid kept = Guid.NewGuid(), deleted = Guid.NewGuid();
			modules.Rows.Add(kept, "A", Guid.NewGuid());
			modules.Rows.Add(deleted, "B", Guid.NewGuid());
			this.db.AddToSession(this.session.SessionID, kept, deleted);
			// The watcher is expected to record the rename of the kept row as all[0] and the
			// deletion of the second row as all[1].
			using (var watcher = new TraceLogger(this.connection, new[] { modules }, Guid.NewGuid()))
			{
				modules.Rows[0]["Name"] = "A2";
				watcher.NextTraceStep();
				modules.Rows[1].Delete();
			}
			var all = Trail.Steps(this.logger).Select(s => (Guid)s["ID"]).ToList();
			Guid mixed;
			using (var step = this.logger.AddManualStep(Guid.NewGuid(), TraceActions.ChangeData, Tables.Modules))
			{
				step.AddManualTrace("Kept", kept, "1", "2");
				// This entry's element is new, but its extra GUID is the deleted row's ID.
				step.AddManualTrace("Deleted", Guid.NewGuid(), deleted, "1", "2");
			}
			mixed = (Guid)Trail.Steps(this.logger).Last()["ID"];

			// Only steps touching a deleted element remain, newest first: the mixed step and the
			// delete step; the rename of the kept row is gone.
			this.steps.ViewDeletedOnly = true;
			Assert.Equal(new[] { mixed, all[1] }, this.Fill(t => this.steps.FillBySessionID(t, this.session.SessionID)));
			// Entries are narrowed the same way, with and without the session restriction.
			this.log.ViewDeletedOnly = true;
			Assert.Equal(new[] { "Deleted" }, this.Entries(t => this.log.Fill(t, mixed)));
			Assert.Equal(new[] { "Deleted" }, this.Entries(t => this.log.FillBySessionID(t, mixed, this.session.SessionID)));
		}

		[Fact]
		public void RootSelectedListsRightsOutsideTheSession()
		{
			Guid element = Guid.NewGuid();
			this.db.AddToSession(this.session.SessionID, element);
			// Admin and scope steps are written once inside and once outside the session; the
			// global-rights step must appear in neither fill.
			Guid adminIn = this.Step((int)DtLogTable.SwAdmin, 3, element);
			Guid adminOut = this.Step((int)DtLogTable.SwAdmin, 3, Guid.NewGuid());
			Guid rightIn = this.Step((int)DtLogTable.SwRightScope, 3, element);
			Guid rightOut = this.Step((int)DtLogTable.SwRight, 3, Guid.NewGuid());
			this.Step((int)DtLogTable.SwRightGlobal, 3, Guid.NewGuid());

			Assert.Equal(new[] { adminIn }, this.Fill(t => this.steps.FillBySwAdminSession(t, this.session)));
			Assert.Equal(new[] { rightIn }, this.Fill(t => this.steps.FillByScopeSession(t, this.session)));
			// RootSelected lifts the session restriction for both fills, so the outside steps
			// join, ahead of the inside ones in newest-first order.
			this.session.RootSelected = true;
			Assert.Equal(new[] { adminOut, adminIn }, this.Fill(t => this.steps.FillBySwAdminSession(t, this.session)));
			Assert.Equal(new[] { rightOut, rightIn }, this.Fill(t => this.steps.FillByScopeSession(t, this.session)));
		}

		[Fact]
		public void ProfileSessionHonoursItsAllowFlags()
		{
			Guid element = Guid.NewGuid();
			this.db.AddToSession(this.session.SessionID, element);
			Guid profile = this.Step((int)DtLogTable.Profile, 3, element);
			Guid plan = this.Step((int)DtLogTable.ProfilePlanForm, 3, element);
			Guid finance = this.Step((int)DtLogTable.FiProfile, 3, element);
			Guid shift = this.Step((int)DtLogTable.WorkTime, 3, element);

			// With all flags false only the plain Profile step returns; the second flag alone adds
			// the FiProfile step, and the first and third together add the plan-form and work-time
			// steps.
			Assert.Equal(new[] { profile }, this.Fill(t => this.steps.FillByProfileSession(t, this.session, false, false, false)));
			Assert.Equal(new[] { shift, plan, profile }, this.Fill(t => this.steps.FillByProfileSession(t, this.session, true, false, true)));
			Assert.Equal(new[] { finance, profile }, this.Fill(t => this.steps.FillByProfileSession(t, this.session, false, true, false)));
		}

		[Fact]
		public void EntriesWithTheEmptyGuidOrScopeJoinTheSession()
		{
			Guid element = Guid.NewGuid(), stepID;
			this.db.AddToSession(this.session.SessionID, element);
			// Four entries: one on the session element, one on Guid.Empty, one carrying the scope
			// GUID and one unrelated.
			using (var step = this.logger.AddManualStep(Guid.NewGuid(), TraceActions.ChangeData, Tables.Scopes))
			{
				step.AddManualTrace("InSession", element, "1", "2");
				step.AddManualTrace("Empty", Guid.Empty, "1", "2");
				step.AddManualTrace("Scope", Guid.NewGuid(), LANNEZO3.LannezoGuids.GuidScope, "1", "2");
				step.AddManualTrace("Other", Guid.NewGuid(), "1", "2");
			}
			stepID = (Guid)Trail.Steps(this.logger).Single()["ID"];

			// The Empty and Scope entries join the in-session one, in Step order, and only Other
			// is dropped.
			Assert.Equal(new[] { "InSession", "Empty", "Scope" }, this.Entries(t => this.log.FillBySessionIDWithGuidEmpty(t, stepID, this.session.SessionID)));
		}
	}
}
