namespace ValsaRa.Tests
{
	using System;
	using System.Data;
	using System.Linq;
	using Xunit;
	using Tables = ValsaRa.TraceLogger.Tables;
	using TraceActions = ValsaRa.TraceLogger.TraceActions;

	/// <summary>
	/// Joining the Database collection gives every test the one shared server fixture. xUnit also
	/// runs tests of one collection one at a time, which matters because they all share and clear
	/// the same tables.
	/// </summary>
	[Collection("Database")]
	public class TraceLoggerTests
	{
		private readonly Database db;

		/// <summary>
		/// xUnit creates a new instance for every test, so this Clear runs before each test and the
		/// assertions below see only that test's rows.
		/// </summary>
		public TraceLoggerTests(Database Db)
		{
			this.db = Db;
			this.db.Clear();
		}

		[Fact]
		public void TracesEditsOfWatchedTables()
		{
			DataTable modules = Trail.Table("Modules", "ID", typeof(Guid), "Name", typeof(string), "Deleted", typeof(bool));
			Guid user = Guid.NewGuid(), id = Guid.NewGuid();
			using (var connection = this.db.Connect())
			using (var logger = new TraceLogger(connection, new[] { modules }, user))
			{
				DataRow row = modules.NewRow();
				row["ID"] = id;
				row["Deleted"] = false;
				modules.Rows.Add(row);
				// NextTraceStep closes the current step so the next edit starts its own step.
				// Without it, edits of the same table would land in one step, as
				// OpensANewStepForAnotherTable shows.
				logger.NextTraceStep();
				row["Name"] = "Forklift";
				logger.NextTraceStep();
				row["Deleted"] = true;

				var steps = Trail.Steps(logger);
				// Three steps are expected: the added row as AddRow, the Name edit as ChangeData,
				// and setting Deleted to true as DelRow rather than ChangeData.
				Assert.Equal(new[] { TraceActions.AddRow, TraceActions.ChangeData, TraceActions.DelRow }, steps.ConvertAll(s => (TraceActions)(byte)s["Action"]));
				Assert.All(steps, s => Assert.Equal((short)Tables.Modules, s["TableNr"]));
				Assert.All(steps, s => Assert.Equal(user, s["ActualUser"]));
				Assert.All(steps, s => Assert.Equal(Environment.MachineName, s["ActualPC"]));
				var added = Trail.Entries(logger, steps[0]["ID"]);
				// An added row is expected to leave a single entry named ID, with RowID set to the
				// row's key, rather than one entry per column.
				Assert.Equal("ID", Assert.Single(added)["ColumnName"]);
				Assert.Equal(id, added[0]["RowID"]);
				var changed = Assert.Single(Trail.Entries(logger, steps[1]["ID"]));
				// The column name is table-qualified and the old value of the fresh row is DBNull.
				// The expected ColumnNr is 2 * 256 + 1, where 1 is the Name column's index.
				Assert.Equal(("Modules.Name", 2 * 256 + 1, (object)DBNull.Value, (object)"Forklift"), ((string)changed["ColumnName"], (int)changed["ColumnNr"], changed["OldValue"], changed["NewValue"]));
				Assert.Equal(id, Assert.Single(Trail.Entries(logger, steps[2]["ID"]))["RowID"]);
			}
		}

		[Fact]
		public void TracesRowDeletion()
		{
			DataTable modules = Trail.Table("Modules", "ID", typeof(Guid), "Name", typeof(string), "Icon", typeof(Guid), "ParentScope", typeof(Guid));
			DataTable users = Trail.Table("Users", "ID", typeof(Guid), "Firstname", typeof(string), "Lastname", typeof(string), "UserType", typeof(byte), "Icon", typeof(Guid), "ParentScope", typeof(Guid));
			Guid module = Guid.NewGuid(), battery = Guid.NewGuid(), icon = Guid.NewGuid(), scope = Guid.NewGuid();
			modules.Rows.Add(module, "Forklift", icon, scope);
			users.Rows.Add(battery, "Anna", "Berg", (byte)1, icon, scope);
			using (var connection = this.db.Connect())
			using (var logger = new TraceLogger(connection, new[] { modules, users }, Guid.NewGuid()))
			{
				modules.Rows[0].Delete();
				logger.NextTraceStep();
				users.Rows[0].Delete();

				// GetDeletedElementsRow is expected to return the saved record of a deleted row:
				// its name, icon, table number and ParentScope. For a key that was never deleted
				// it returns null.
				var deleted = logger.GetDeletedElementsRow(module);
				Assert.Equal(("Forklift", icon, (short)Tables.Modules, scope), ((string)deleted["Name"], (Guid)deleted["Icon"], (short)deleted["TableNr"], (Guid)deleted["ParentScope"]));
				// A Users row with UserType 1 is filed under Batteries, and its saved name joins
				// Firstname and Lastname with a space ("Anna Berg").
				Assert.Equal(("Anna Berg", (short)Tables.Batteries), ((string)logger.GetDeletedElementsRow(battery)["Name"], (short)logger.GetDeletedElementsRow(battery)["TableNr"]));
				Assert.Null(logger.GetDeletedElementsRow(Guid.NewGuid()));
				var steps = Trail.Steps(logger);
				Assert.Equal(new object[] { (short)Tables.Modules, (short)Tables.Batteries }, steps.ConvertAll(s => s["TableNr"]));
				Assert.All(steps, s => Assert.Equal((byte)TraceActions.DelRow, s["Action"]));
				var entry = Assert.Single(Trail.Entries(logger, steps[0]["ID"]));
				// A deletion entry is named ID, carries the deleted key in RowID and the row's
				// ParentScope in RowID3.
				Assert.Equal(("ID", module, scope), ((string)entry["ColumnName"], (Guid)entry["RowID"], (Guid)entry["RowID3"]));
				Assert.Equal(battery, Assert.Single(Trail.Entries(logger, steps[1]["ID"]))["RowID"]);
			}
		}

		[Fact]
		public void WritesManualSteps()
		{
			Guid user = Guid.NewGuid(), row = Guid.NewGuid(), row2 = Guid.NewGuid();
			using (var connection = this.db.Connect())
			using (var logger = new TraceLogger(connection, null, false, 0, null))
			{
				// Counts ManualStepsAdded so the test can check that only the step with entries
				// raises it.
				int raised = 0;
				logger.ManualStepsAdded += (sender, e) => raised++;
				using (TraceLogger.ManualStep step = logger.AddManualStep(user, TraceActions.ChangeData, Tables.DsTasks))
				{
					Assert.Equal(0, step.AddManualTrace(TraceLogger.Columns.DsTasks_TriggerInterval, row, 5, 10));
					// Equal old and new values return -1 and write nothing. AddManualTraceForce
					// below writes them anyway and gets index 2. Each return value is the entry's
					// Step index within the manual step.
					Assert.Equal(-1, step.AddManualTrace("A", row, "same", "same"));
					// Old value int 1 and new value string "1" count as a change here, so the
					// entry is written and gets index 1.
					Assert.Equal(1, step.AddManualTrace("B", row, row2, 1, "1"));
					Assert.Equal(2, step.AddManualTraceForce("C", row, "same", "same"));
					Assert.Equal(3, step.AddManualTraceForce("D", row, row2, null, "x"));
					Assert.Equal(4, step.AddManualTrace(row, row2, true, false));
					Assert.Equal(5, step.AddManualTrace3(row, row2, user));
					// A bulk trace of two key pairs writes entries 6 and 7 and returns the last
					// index, 7. An empty list writes nothing and returns 7 again.
					Assert.Equal(7, step.AddManualBulkTrace(new System.Collections.Generic.List<Guid[]> { new[] { row, row2 }, new[] { row2, row } }));
					Assert.Equal(7, step.AddManualBulkTrace(new System.Collections.Generic.List<Guid[]>()));
					// ChangeManualTrace replaces the new value of entry 2 before the step is
					// disposed, so "changed" is what gets stored.
					step.ChangeManualTrace(2, "changed");
				}
				// A manual step closed without any trace is expected to store no step and to raise
				// no event. That is why only one step and one event are counted below.
				using (logger.AddManualStep(user, TraceActions.Login, Tables.DsTasks))
				{ }

				Assert.Equal(1, raised);
				var step1 = Assert.Single(Trail.Steps(logger));
				Assert.Equal((user, (byte)TraceActions.ChangeData, (short)Tables.DsTasks), ((Guid)step1["ActualUser"], (byte)step1["Action"], (short)step1["TableNr"]));
				var entries = Trail.Entries(logger, step1["ID"]);
				// Entries come back in Step order 0 to 7. The second bulk pair is stored with
				// RowID and RowID2 in its own order and the column name ID.
				Assert.Equal(new object[] { 0, 1, 2, 3, 4, 5, 6, 7 }, entries.ConvertAll(e => e["Step"]));
				Assert.Equal(("DsTasks_TriggerInterval", 0x3402, 5, 10), ((string)entries[0]["ColumnName"], (int)entries[0]["ColumnNr"], entries[0]["OldValue"], entries[0]["NewValue"]));
				Assert.Equal((row2, (object)1, (object)"1"), ((Guid)entries[1]["RowID2"], entries[1]["OldValue"], entries[1]["NewValue"]));
				Assert.Equal(("same", "changed"), (entries[2]["OldValue"], entries[2]["NewValue"]));
				Assert.Equal((DBNull.Value, (object)"x"), (entries[3]["OldValue"], entries[3]["NewValue"]));
				Assert.Equal((true, false), ((bool)entries[4]["Row1IsLink"], (bool)entries[4]["Row2IsLink"]));
				Assert.Equal(user, entries[5]["RowID3"]);
				Assert.Equal((row2, row, "ID"), ((Guid)entries[7]["RowID"], (Guid)entries[7]["RowID2"], (string)entries[7]["ColumnName"]));
			}
		}

		[Fact]
		public void EncryptsComputerNames()
		{
			Guid row = Guid.NewGuid();
			using (var connection = this.db.Connect())
			using (var logger = new TraceLogger(connection, null, false, 0, null))
			{
				try
				{
					// With no key set, a trace of the computer-name column is expected to store
					// the step but no entry.
					LannezoAes.LannezoCrypt.K = null;
					using (var step = logger.AddManualStep(Guid.NewGuid(), TraceActions.ChangeData, Tables.DgSwDatabase))
					{ step.AddManualTrace(TraceLogger.Columns.DgSwDatabase_Computername, row, "PC-1", "PC-2"); }
					Assert.Empty(Trail.Entries(logger, Assert.Single(Trail.Steps(logger))["ID"]));

					this.db.Clear();
					// A fixed seed gives the same 32-byte key on every run. The key sits in a
					// static field, so the finally block puts it back to null for the other tests.
					LannezoAes.LannezoCrypt.K = new byte[32];
					new Random(7).NextBytes(LannezoAes.LannezoCrypt.K);
					using (var step = logger.AddManualStep(Guid.NewGuid(), TraceActions.ChangeData, Tables.DgSwDatabase))
					{ step.AddManualTrace(TraceLogger.Columns.DgSwDatabase_Computername, row, "PC-1", "PC-2"); }
					var entry = Assert.Single(Trail.Entries(logger, Assert.Single(Trail.Steps(logger))["ID"]));
					// With a key, the stored old and new values are ciphertext that Decrypt turns
					// back into "PC-1" and "PC-2".
					Assert.Equal(("PC-1", "PC-2"), (Decrypt((string)entry["OldValue"]), Decrypt((string)entry["NewValue"])));
				}
				finally
				{ LannezoAes.LannezoCrypt.K = null; }
			}
		}

		/// <summary>
		/// Reads the stored form the test expects: Base64 of a 16-byte IV followed by AES
		/// ciphertext. Aes.Create defaults to CBC with PKCS7 padding, and the result is decrypted
		/// with the shared key and read as UTF-8.
		/// </summary>
		private static string Decrypt(string Text)
		{
			byte[] data = Convert.FromBase64String(Text);
			using (var aes = System.Security.Cryptography.Aes.Create())
			{
				aes.Key = LannezoAes.LannezoCrypt.K;
				aes.IV = data[..16];
				return System.Text.Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
			}
		}

		[Fact]
		public void ReadsTheTrailBack()
		{
			DataTable modules = Trail.Table("Modules", "ID", typeof(Guid), "Name", typeof(string));
			Guid id = Guid.NewGuid();
			modules.Rows.Add(id, "A");
			// This logger constructor takes no user, and the test expects the static ActualUser to
			// be stamped on the step.
			TraceLogger.ActualUser = Guid.NewGuid();
			using (var connection = this.db.Connect())
			using (var logger = new TraceLogger(connection, new[] { modules }, false, 0, null))
			{
				modules.Rows[0]["Name"] = "B";
				var step = Assert.Single(Trail.Steps(logger));
				Assert.Equal(TraceLogger.ActualUser, step["ActualUser"]);
				DataSetDt.DtTraceLogDataTable log = new DataSetDt.DtTraceLogDataTable();
				// A row is placed in the table first. Assert.Single then shows that FillTraceLog
				// drops existing rows before it loads the step's entries.
				log.Rows.Add(Guid.NewGuid(), 0);
				logger.FillTraceLog(log, (Guid)step["ID"]);
				Assert.Equal("B", Assert.Single(log)["NewValue"]);
				// GetTraceStepsLogDataTable joins steps with their entries for one table number.
				// The Users query finds nothing because only Modules was edited.
				var joined = Assert.Single(logger.GetTraceStepsLogDataTable(Tables.Modules));
				Assert.Equal((step["ID"], (object)id, (object)"Modules.Name", (object)"A", (object)"B"), (joined["ID"], joined["RowID"], joined["ColumnName"], joined["OldValue"], joined["NewValue"]));
				Assert.Empty(logger.GetTraceStepsLogDataTable(Tables.Users));
			}
		}

		/// <summary>
		/// A subclass gives access to NextDeleteTime. With these base arguments, DeleteOldEntries
		/// keeps a 10-day-old step and removes 100-day-old ones.
		/// </summary>
		private class ScheduledLogger : TraceLogger
		{
			public ScheduledLogger(System.Data.SqlClient.SqlConnection Connection, TimeSpan? AtTimeOfDay)
				: base(Connection, null, true, 90, AtTimeOfDay)
			{ }

			public static DateTime Next
			{
				get { return NextDeleteTime; }
				set { NextDeleteTime = value; }
			}
		}

		/// <summary>
		/// Each aged step gets one log entry with the same ID at Step 0, so AssertKept can check
		/// that clean-up removes both tables' rows together.
		/// </summary>
		private Guid[] AddAgedSteps(TraceLogger Logger, params int[] DaysAgo)
		{
			Guid[] ids = new Guid[DaysAgo.Length];
			for (int i = 0; i < DaysAgo.Length; i++)
			{
				ids[i] = Guid.NewGuid();
				Logger.InsertStep(ids[i], DateTime.Now.AddDays(-DaysAgo[i]), 0, Guid.NewGuid(), (byte)TraceActions.ChangeData, (short)Tables.Modules);
				Logger.taTraceLog.Insert(ids[i], 0, Guid.NewGuid(), Guid.Empty, Guid.Empty, 0, "X", "a", "b", false, false);
			}
			return ids;
		}

		/// <summary>
		/// Compares sorted IDs in both DtTraceSteps and DtTraceLog with the expected set. The log
		/// is read with a plain SELECT because it spans all steps.
		/// </summary>
		private void AssertKept(TraceLogger Logger, params Guid[] Ids)
		{
			Assert.Equal(Ids.OrderBy(i => i), Trail.Steps(Logger).Select(s => (Guid)s["ID"]).OrderBy(i => i));
			DataSetDt.DtTraceLogDataTable log = new DataSetDt.DtTraceLogDataTable();
			using (var adapter = new DataSetDtTableAdapters.DtTraceLogTableAdapter { Connection = Logger.taTraceLog.Connection })
			{ adapter.FillByCommand(log, new System.Data.SqlClient.SqlCommand("SELECT * FROM DtTraceLog", Logger.taTraceLog.Connection)); }
			Assert.Equal(Ids.OrderBy(i => i), log.Select(r => (Guid)r["ID"]).OrderBy(i => i));
		}

		[Fact]
		public void DeletesOldEntriesOnSchedule()
		{
			using (var connection = this.db.Connect())
			using (var logger = new ScheduledLogger(connection, null))
			{
				Guid recent = this.AddAgedSteps(logger, 10, 100)[0];
				// The static overload deletes everything older than the given cutoff: the 100-day
				// step goes and the 10-day step stays.
				TraceLogger.DeleteOldEntries(connection, DateTime.Now.AddDays(-50));
				this.AssertKept(logger, recent);

				// Without a time of day: due now, then again an hour later.
				this.AddAgedSteps(logger, 100);
				// Setting the next run a minute into the past makes the clean-up due now.
				// Afterwards the next run is expected about an hour ahead.
				ScheduledLogger.Next = DateTime.Now.AddMinutes(-1);
				logger.DeleteOldEntries();
				this.AssertKept(logger, recent);
				Assert.InRange(ScheduledLogger.Next, DateTime.Now.AddMinutes(59), DateTime.Now.AddMinutes(61));
				Guid old = this.AddAgedSteps(logger, 100)[0];
				// This call falls within that hour, so nothing is deleted and the new 100-day step
				// stays next to the recent one.
				logger.DeleteOldEntries();
				this.AssertKept(logger, recent, old);
			}
			// With a time of day: once a day at that time.
			using (var connection = this.db.Connect())
			using (var logger = new ScheduledLogger(connection, TimeSpan.Zero))
			{
				// With a time of day of midnight, the constructor schedules the first run for
				// tomorrow's midnight, since today's has already passed.
				Assert.Equal(DateTime.Today.AddDays(1), ScheduledLogger.Next);
				ScheduledLogger.Next = DateTime.Today;
				logger.DeleteOldEntries();
				// Steps from the first block are still in the table. After this run only the
				// 10-day step is left, so the 100-day step kept earlier is removed too.
				Assert.Equal(10, (int)Math.Round((DateTime.Now - (DateTime)Assert.Single(Trail.Steps(logger))["TimeStamp"]).TotalDays));
				Assert.Equal(DateTime.Today.AddDays(1), ScheduledLogger.Next);
			}
		}

		[Fact]
		public void CommitsOrRollsBackWithTheTransaction()
		{
			DataTable modules = Trail.Table("Modules", "ID", typeof(Guid), "Name", typeof(string));
			using (var connection = this.db.Connect())
			using (var logger = new TraceLogger(connection, new[] { modules }, Guid.NewGuid()))
			{
				// The connection must be open before BeginTransaction. Both the logger and the
				// manual step get the transaction, so every write joins it.
				connection.Open();
				foreach (bool commit in new[] { false, true })
				{
					using (var transaction = connection.BeginTransaction())
					{
						logger.Transaction = transaction;
						// The row is never added to the table. The commit case still expects a
						// step with one entry from this edit, next to the manual step with two
						// entries.
						modules.NewRow()["ID"] = Guid.NewGuid();
						logger.NextTraceStep();
						using (var step = logger.AddManualStep(Guid.NewGuid(), TraceActions.ChangeData, Tables.Modules))
						{
							step.Transaction = transaction;
							step.AddManualTrace("X", Guid.NewGuid(), 1, 2);
							step.AddManualBulkTrace(new System.Collections.Generic.List<Guid[]> { new[] { Guid.NewGuid(), Guid.NewGuid() } });
						}
						if (commit) transaction.Commit(); else transaction.Rollback();
					}
					// Cleared before reading back, so the reads below are not tied to the finished
					// transaction.
					logger.Transaction = null;
					var steps = Trail.Steps(logger);
					Assert.Equal(commit ? 2 : 0, steps.Count);
					// Rollback is expected to leave no steps or entries. Commit leaves two steps
					// whose entry counts, sorted, are 1 and 2.
					Assert.Equal(commit ? new[] { 1, 2 } : new int[0], steps.Select(s => Trail.Entries(logger, s["ID"]).Count).OrderBy(n => n));
				}
			}
		}

		/// <summary>
		/// Sets only the first Values.Length columns. The rest keep their DefaultValue, which the
		/// remapping test relies on.
		/// </summary>
		private static DataRow Insert(DataTable Table, params object[] Values)
		{
			DataRow row = Table.NewRow();
			for (int i = 0; i < Values.Length; i++)
			{ row[i] = Values[i]; }
			Table.Rows.Add(row);
			return row;
		}

		[Fact]
		public void KeepsKeyPairsOfMultiKeyTables()
		{
			DataTable links = Trail.Table("ModulLinks", "ModulGroup", typeof(Guid), "Modul", typeof(Guid));
			DataTable twoKey = Trail.Table("nmTrainingeventUser", "User", typeof(Guid), "Nr", typeof(int), "Passed", typeof(bool));
			DataTable holidays = Trail.Table("Holidays", "ID", typeof(Guid), "Date", typeof(DateTime), "Name", typeof(string));
			DataTable events = Trail.Table("TrainingEvents", "ID", typeof(Guid), "Nr", typeof(int), "ParentScope", typeof(Guid), "TrainingEventName", typeof(string));
			Guid a = Guid.NewGuid(), b = Guid.NewGuid();
			DateTime date = new DateTime(2026, 12, 24);
			using (var connection = this.db.Connect())
			using (var logger = new TraceLogger(connection, new[] { links, twoKey, holidays, events }, Guid.NewGuid()))
			{
				Insert(links, a, b);
				Insert(twoKey, a, 5, true);
				Insert(holidays, a, date, "Christmas");
				Insert(events, a, 1, b, "Safety");

				var steps = Trail.Steps(logger);
				// Each table gets its own AddRow step, with the table numbers the test fixes here.
				Assert.Equal(new object[] { (short)8, (short)111, (short)109, (short)26 }, steps.ConvertAll(s => s["TableNr"]));
				Assert.All(steps, s => Assert.Equal((byte)TraceActions.AddRow, s["Action"]));
				var link = Assert.Single(Trail.Entries(logger, steps[0]["ID"]));
				// Two Guid keys go into RowID and RowID2, with both link flags set, in a single
				// entry.
				Assert.Equal((a, b, true, true), ((Guid)link["RowID"], (Guid)link["RowID2"], (bool)link["Row1IsLink"], (bool)link["Row2IsLink"]));
				// The int key Nr 5 is expected as a Guid with 5 in its first field and 0xFF in its
				// last eight bytes.
				Guid nr = new Guid(5, 0, 0, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff);
				var pair = Trail.Entries(logger, steps[1]["ID"]);
				// For the User/Nr table the Nr Guid is RowID and the user is RowID2. There is an
				// ID entry plus one for Passed, whose ColumnNr is 111 * 256 + 2, the TableNr
				// expected above with Passed's index 2.
				Assert.Equal(new[] { ("ID", nr, a), ("nmTrainingeventUser.Passed", nr, a) }, pair.Select(e => ((string)e["ColumnName"], (Guid)e["RowID"], (Guid)e["RowID2"])));
				Assert.Equal(111 * 256 + 2, pair[1]["ColumnNr"]);
				var holiday = Assert.Single(Trail.Entries(logger, steps[2]["ID"]));
				// The Date key is expected as a Guid with zeros in its first three fields and the
				// bytes of the date's Ticks in the last eight. The ID goes to RowID2, and only
				// Name is logged.
				Assert.Equal(("Holidays.Name", new Guid(0, 0, 0, BitConverter.GetBytes(date.Ticks)), a), ((string)holiday["ColumnName"], (Guid)holiday["RowID"], (Guid)holiday["RowID2"]));
				var trainingEvent = Assert.Single(Trail.Entries(logger, steps[3]["ID"]));
				// For TrainingEvents, RowID is the ID and RowID2 the ParentScope. Nr and the keys
				// give no entries.
				Assert.Equal(("TrainingEvents.TrainingEventName", a, b), ((string)trainingEvent["ColumnName"], (Guid)trainingEvent["RowID"], (Guid)trainingEvent["RowID2"]));
			}
		}

		[Fact]
		public void RemapsUserRowsToBatteriesAndSoftwareUsers()
		{
			DataTable users = Trail.Table("Users", "ID", typeof(Guid), "Name", typeof(string), "UserType", typeof(byte));
			DataTable groups = Trail.Table("UserGroups", "ID", typeof(Guid), "IsBatteryGroup", typeof(bool), "IsSwUserGroup", typeof(bool));
			DataTable links = Trail.Table("UserLinks", "UserGroup", typeof(Guid), "User", typeof(Guid), "IsBattery", typeof(bool), "IsSwUser", typeof(bool));
			using (var connection = this.db.Connect())
			using (var logger = new TraceLogger(connection, new[] { users, groups, links }, Guid.NewGuid()))
			{
				users.Columns["UserType"].DefaultValue = (byte)1;
				// Only ID is set, so UserType comes from the DefaultValue of 1 and the row is
				// filed under Batteries.
				DataRow battery = Insert(users, Guid.NewGuid());
				logger.NextTraceStep();
				// The default is reset so the clerk row gets its explicit UserType 2 and is filed
				// under SwUsers. It is also the row deleted at the end.
				users.Columns["UserType"].DefaultValue = DBNull.Value;
				Insert(users, Guid.NewGuid(), "Clerk", (byte)2);
				logger.NextTraceStep();
				Insert(groups, Guid.NewGuid(), true);
				logger.NextTraceStep();
				// IsSwUser is true through its default, so the link row is filed under
				// SwUsersLinks. The group with IsBatteryGroup true goes to BatteryGroups.
				links.Columns["IsSwUser"].DefaultValue = true;
				Insert(links, Guid.NewGuid(), Guid.NewGuid());
				logger.NextTraceStep();
				battery["Name"] = "Battery 2";
				logger.NextTraceStep();
				users.Rows[1].Delete();

				var steps = Trail.Steps(logger);
				Assert.Equal(new object[] { (short)Tables.Batteries, (short)Tables.SwUsers, (short)Tables.BatteryGroups, (short)Tables.SwUsersLinks, (short)Tables.Batteries, (short)Tables.SwUsers },
					steps.ConvertAll(s => s["TableNr"]));
				// IsUser is expected true only for software-user steps, and IsBattery only for
				// battery steps.
				Assert.Equal(new[] { false, true, false, true, false, true }, steps.ConvertAll(s => (bool)s["IsUser"]));
				Assert.Equal(new[] { true, false, true, false, true, false }, steps.ConvertAll(s => (bool)s["IsBattery"]));
				var change = Assert.Single(Trail.Entries(logger, steps[4]["ID"]));
				// The later edit of the battery row stays under Batteries. Its entry keeps the
				// "Users." column name and ColumnNr 11 * 256 + 1, with Name at index 1.
				Assert.Equal(("Users.Name", 11 * 256 + 1, "Battery 2"), ((string)change["ColumnName"], (int)change["ColumnNr"], change["NewValue"]));
			}
		}

		[Fact]
		public void LogsSoftDeletesAsDelRow()
		{
			DataTable users = Trail.Table("Users", "ID", typeof(Guid), "Name", typeof(string), "IsDeleted", typeof(bool), "ParentScope", typeof(Guid));
			DataTable links = Trail.Table("UserLinks", "UserGroup", typeof(Guid), "User", typeof(Guid), "Deleted", typeof(bool));
			Guid user = Guid.NewGuid(), group = Guid.NewGuid(), scope = Guid.NewGuid();
			users.Rows.Add(user, "Anna", false, scope);
			links.Rows.Add(group, user, false);
			using (var connection = this.db.Connect())
			using (var logger = new TraceLogger(connection, new[] { users, links }, Guid.NewGuid()))
			{
				users.Rows[0]["Name"] = "Anna B";
				// The Name edit and IsDeleted set to true fall in one step. The test expects that
				// step as DelRow, with the Name entry first and then an ID entry.
				users.Rows[0]["IsDeleted"] = true;
				logger.NextTraceStep();
				links.Rows[0]["Deleted"] = true;

				var steps = Trail.Steps(logger);
				Assert.All(steps, s => Assert.Equal((byte)TraceActions.DelRow, s["Action"]));
				var userEntries = Trail.Entries(logger, steps[0]["ID"]);
				Assert.Equal(new[] { "Users.Name", "ID" }, userEntries.Select(e => (string)e["ColumnName"]));
				Assert.Equal((user, scope), ((Guid)userEntries[1]["RowID"], (Guid)userEntries[1]["RowID3"]));
				var link = Assert.Single(Trail.Entries(logger, steps[1]["ID"]));
				// A soft-deleted link gets one entry named after UserGroup. Its old value is the
				// group key and Row1IsLink is set.
				Assert.Equal(("UserLinks.UserGroup", group, user, (object)group, true), ((string)link["ColumnName"], (Guid)link["RowID"], (Guid)link["RowID2"], link["OldValue"], (bool)link["Row1IsLink"]));
			}
		}

		[Fact]
		public void SkipsChangesThatAreNotTraced()
		{
			DataTable modules = Trail.Table("Modules", "ID", typeof(Guid), "Name", typeof(string), "Icon", typeof(Guid), "IsValid", typeof(bool), "ModulGroup", typeof(Guid), "Timestamp", typeof(DateTime), "Note", typeof(string));
			DataTable macs = Trail.Table("nmLocationMac", "Location", typeof(Guid), "Mac", typeof(Guid), "DelTime", typeof(DateTime), "FromDateSec", typeof(int), "ToDateDay", typeof(short));
			DataTable profiles = Trail.Table("FiProfile", "ID", typeof(Guid), "ProfitA", typeof(string));
			DataTable users = Trail.Table("Users", "ID", typeof(Guid), "UserGroup", typeof(Guid), "SwLoginMode", typeof(int));
			// Six values for seven columns leave Note as DBNull.
			modules.Rows.Add(Guid.NewGuid(), "A", DBNull.Value, true, Guid.NewGuid(), DateTime.Now);
			macs.Rows.Add(Guid.NewGuid(), Guid.NewGuid(), DBNull.Value, DBNull.Value, DBNull.Value);
			profiles.Rows.Add(Guid.NewGuid(), DBNull.Value);
			users.Rows.Add(Guid.NewGuid(), Guid.NewGuid(), 0);
			using (var connection = this.db.Connect())
			using (var logger = new TraceLogger(connection, new[] { modules, macs, profiles, users }, Guid.NewGuid()))
			{
				// Every edit below is expected to leave no step. These include setting a value it
				// already had and switching between DBNull and "", Guid.Empty or Globals.NullDate.
				// They also include edits of columns such as IsValid, ModulGroup, Timestamp,
				// ProfitA, UserGroup and SwLoginMode.
				DataRow module = modules.Rows[0], mac = macs.Rows[0];
				module["Name"] = "A";
				module["Note"] = "";
				module["Icon"] = Guid.Empty;
				module["Icon"] = DBNull.Value;
				module["IsValid"] = false;
				module["ModulGroup"] = Guid.NewGuid();
				module["Timestamp"] = DateTime.Now.AddDays(1);
				mac["DelTime"] = LANNEZO3.Globals.NullDate;
				mac["DelTime"] = DBNull.Value;
				mac["FromDateSec"] = 0;
				mac["ToDateDay"] = short.MaxValue;
				profiles.Rows[0]["ProfitA"] = "12";
				users.Rows[0]["UserGroup"] = Guid.NewGuid();
				users.Rows[0]["SwLoginMode"] = 1;
				Assert.Empty(Trail.Steps(logger));

				// DisableTrace suppresses even a real change of a traced column.
				logger.DisableTrace = true;
				module["Name"] = "B";
				Assert.Empty(Trail.Steps(logger));
			}
		}

		[Fact]
		public void LogsModulTypeAndConnectorAsGuidsAndCutsLongText()
		{
			DataTable modules = Trail.Table("Modules", "ID", typeof(Guid), "ModulType", typeof(int), "OptionalConnector", typeof(int), "Description", typeof(string));
			modules.Rows.Add(Guid.NewGuid(), 0, 0, "");
			using (var connection = this.db.Connect())
			using (var logger = new TraceLogger(connection, new[] { modules }, Guid.NewGuid()))
			{
				DataRow module = modules.Rows[0];
				// Each of these edits gets its own entry in one step, and each old value is the
				// previous new value. A known ModulType or connector number is stored as its Guid,
				// while 99 has none and is kept as the text "99".
				module["ModulType"] = (int)LANNEZO3.ModulTypes.SMARTLOCK_V2;
				module["ModulType"] = 1;
				module["ModulType"] = 99;
				module["OptionalConnector"] = (int)LANNEZO3.OptionalConnectorTypes.WLAN;
				module["Description"] = new string('x', 8000);

				var entries = Trail.Entries(logger, Assert.Single(Trail.Steps(logger))["ID"]);
				// The first old value, ModulType 0, is expected as "", while OptionalConnector 0
				// is expected as the None Guid.
				Assert.Equal(new object[] { "", LANNEZO3.LannezoGuids.GuidModulTypeSmartLockV2, LANNEZO3.LannezoGuids.GuidModulTypeBasicSmart2, LANNEZO3.LannezoGuids.GuidOptionalConnectorNone, "" },
					entries.Select(e => e["OldValue"]));
				Assert.Equal(new object[] { LANNEZO3.LannezoGuids.GuidModulTypeSmartLockV2, LANNEZO3.LannezoGuids.GuidModulTypeBasicSmart2, "99", LANNEZO3.LannezoGuids.GuidOptionalConnectorWLAN },
					entries.Take(4).Select(e => e["NewValue"]));
				// 8000 characters are cut to 7996 plus "...", 7999 characters in all.
				Assert.Equal(new string('x', 7996) + "...", entries[4]["NewValue"]);
			}
		}

		[Fact]
		public void OpensANewStepForAnotherTable()
		{
			DataTable modules = Trail.Table("Modules", "ID", typeof(Guid), "Name", typeof(string));
			DataTable locations = Trail.Table("Locations", "ID", typeof(Guid), "Name", typeof(string));
			modules.Rows.Add(Guid.NewGuid(), "A");
			locations.Rows.Add(Guid.NewGuid(), "A");
			using (var connection = this.db.Connect())
			using (var logger = new TraceLogger(connection, new[] { modules, locations }, Guid.NewGuid()))
			{
				// Both Name edits of Modules are expected to share one step with two entries. The
				// Locations edit opens a second step, and the IsModul and IsLocation flags follow
				// each step's table.
				modules.Rows[0]["Name"] = "B";
				modules.Rows[0]["Name"] = "C";
				locations.Rows[0]["Name"] = "B";

				var steps = Trail.Steps(logger);
				Assert.Equal(new object[] { (short)Tables.Modules, (short)Tables.Locations }, steps.ConvertAll(s => s["TableNr"]));
				Assert.Equal((true, false), ((bool)steps[0]["IsModul"], (bool)steps[0]["IsLocation"]));
				Assert.True((bool)steps[1]["IsLocation"]);
				Assert.Equal(2, Trail.Entries(logger, steps[0]["ID"]).Count);
			}
		}
	}
}
