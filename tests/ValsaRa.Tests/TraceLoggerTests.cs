namespace ValsaRa.Tests
{
	using System;
	using System.Data;
	using Xunit;
	using Tables = ValsaRa.TraceLogger.Tables;
	using TraceActions = ValsaRa.TraceLogger.TraceActions;

	[Collection("Database")]
	public class TraceLoggerTests
	{
		private readonly Database db;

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
				logger.NextTraceStep();
				row["Name"] = "Forklift";
				logger.NextTraceStep();
				row["Deleted"] = true;

				var steps = Trail.Steps(logger);
				Assert.Equal(new[] { TraceActions.AddRow, TraceActions.ChangeData, TraceActions.DelRow }, steps.ConvertAll(s => (TraceActions)(byte)s["Action"]));
				Assert.All(steps, s => Assert.Equal((short)Tables.Modules, s["TableNr"]));
				Assert.All(steps, s => Assert.Equal(user, s["ActualUser"]));
				Assert.All(steps, s => Assert.Equal(Environment.MachineName, s["ActualPC"]));
				var added = Trail.Entries(logger, steps[0]["ID"]);
				Assert.Equal("ID", Assert.Single(added)["ColumnName"]);
				Assert.Equal(id, added[0]["RowID"]);
				var changed = Assert.Single(Trail.Entries(logger, steps[1]["ID"]));
				Assert.Equal(("Modules.Name", 2 * 256 + 1, (object)DBNull.Value, (object)"Forklift"), ((string)changed["ColumnName"], (int)changed["ColumnNr"], changed["OldValue"], changed["NewValue"]));
				Assert.Equal(id, Assert.Single(Trail.Entries(logger, steps[2]["ID"]))["RowID"]);
			}
		}
	}
}
