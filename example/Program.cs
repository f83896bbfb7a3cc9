// The library's example: traces edits of a Modules table and one manual step, then reads the
// trail back through LanteRelStepsView and LanteRelLogView.
// Usage: dotnet run --project example -- "<connection string>"
namespace ValsaRa.Example
{
	using System;
	using System.Data;
	using System.Data.SqlClient;

	public static class Program
	{
		public static void Main(string[] args)
		{
			// args[0] is the connection string, so running without arguments throws
			// IndexOutOfRangeException here. The connection is never opened in this method; the
			// logger and both views receive it as it is.
			using (SqlConnection connection = new SqlConnection(args[0]))
			{
				DataTable modules = new DataTable("Modules");
				modules.Columns.Add("ID", typeof(Guid));
				modules.Columns.Add("Name", typeof(string));
				modules.Columns.Add("Icon", typeof(Guid));
				modules.Columns.Add("ParentScope", typeof(Guid));

				// This is set before the logger is built and read again for the manual step and
				// the printed header, so all of them carry the same user Guid.
				TraceLogger.ActualUser = Guid.NewGuid();
				Guid moduleID = Guid.NewGuid();
				using (TraceLogger logger = new TraceLogger(connection, new[] { modules }, false, 0, null))
				{
					DataRow row = modules.NewRow();
					row["ID"] = moduleID;
					row["Name"] = "Forklift 1";
					row["Icon"] = Guid.NewGuid();
					modules.Rows.Add(row);
					// AcceptChanges turns the added row Unchanged, so the rename below leaves it
					// Modified with "Forklift 1" kept as its Original value.
					modules.AcceptChanges();
					logger.NextTraceStep();

					row["Name"] = "Forklift A";
					logger.NextTraceStep();

					using (TraceLogger.ManualStep step = logger.AddManualStep(TraceLogger.ActualUser, TraceLogger.TraceActions.ChangeData, TraceLogger.Tables.Modules))
					{ step.AddManualTrace("Modules.Inspection", moduleID, "due", "done"); }

					// Delete marks the row Deleted rather than removing it, so its values stay
					// readable through the Original version.
					row.Delete();
					logger.NextTraceStep();
				}

				Console.WriteLine("User " + TraceLogger.ActualUser + ", module " + moduleID);
				using (LanteRelStepsView stepsView = new LanteRelStepsView(connection))
				using (LanteRelLogView logView = new LanteRelLogView(connection))
				{
					DataSetDt.DtTraceStepsDataTable steps = new DataSetDt.DtTraceStepsDataTable();
					stepsView.FillBySingleElement(steps, moduleID);
					foreach (DataRow step in steps.Rows)
					{
						// The unboxing casts need exact types: TableNr is short and Action is byte
						// in DtTraceStepsDataTable, so casting either straight to an enum's int or
						// to int would throw.
						Console.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} #{1} {2} {3} by {4} on {5}", step["TimeStamp"], step["SubTime"],
							(TraceLogger.Tables)(short)step["TableNr"], (TraceLogger.TraceActions)(byte)step["Action"], step["ActualUser"], step["ActualPC"]));
						DataSetDt.DtTraceLogDataTable log = new DataSetDt.DtTraceLogDataTable();
						// The step's ID selects its log entries; DtTraceLogDataTable keys on (ID,
						// Step), so one step can own several entries.
						logView.Fill(log, (Guid)step["ID"]);
						foreach (DataRow entry in log.Rows)
						{ Console.WriteLine(string.Format("    {0} ({1}): '{2}' -> '{3}'", entry["ColumnName"], entry["ColumnNr"], entry["OldValue"], entry["NewValue"])); }
					}
				}
			}
		}
	}
}
