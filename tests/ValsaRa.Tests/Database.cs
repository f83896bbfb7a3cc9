namespace ValsaRa.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.IO;
	using SqlServerStandIn;
	using Xunit;

	/// <summary>
	/// Starts the SQL Server stand-in in the test process on a free loopback port with
	/// src/DataSetDt.sql, and gives the tests connections to it.
	/// </summary>
	public sealed class Database : IDisposable
	{
		private readonly TdsServer server;

		public Database()
		{
			string dir = AppContext.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "src", "DataSetDt.sql")))
			{ dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)); }
			this.server = new TdsServer(0, File.ReadAllText(Path.Combine(dir, "src", "DataSetDt.sql")));
		}

		public SqlConnection Connect()
		{
			return new SqlConnection("Data Source=127.0.0.1," + this.server.Port + ";User ID=sa;Password=x;Encrypt=false");
		}

		/// <summary>
		/// Empties the trail and the session table, so each test reads only what it wrote.
		/// </summary>
		public void Clear()
		{
			this.Execute("DELETE FROM DtTraceLog; DELETE FROM DtTraceSteps; DELETE FROM DtDeletedElements; DELETE FROM DxNmSession");
		}

		public void AddToSession(Guid SessionID, params Guid[] Elements)
		{
			foreach (Guid element in Elements)
			{ this.Execute("INSERT INTO DxNmSession (SessionID, ModulID) VALUES (@SessionID, @ModulID)", new SqlParameter("@SessionID", SessionID), new SqlParameter("@ModulID", element)); }
		}

		public void Execute(string Sql, params SqlParameter[] Parameters)
		{
			using (SqlConnection connection = this.Connect())
			using (SqlCommand command = new SqlCommand(Sql, connection))
			{
				command.Parameters.AddRange(Parameters);
				connection.Open();
				command.ExecuteNonQuery();
			}
		}

		public void Dispose()
		{
			this.server.Dispose();
		}
	}

	[CollectionDefinition("Database")]
	public class DatabaseCollection : ICollectionFixture<Database>
	{
	}

	/// <summary>
	/// Watched tables as a caller builds them, and the trail read back through the logger.
	/// </summary>
	public static class Trail
	{
		public static DataTable Table(string Name, params object[] NamesAndTypes)
		{
			DataTable table = new DataTable(Name);
			for (int i = 0; i < NamesAndTypes.Length; i += 2)
			{ table.Columns.Add((string)NamesAndTypes[i], (Type)NamesAndTypes[i + 1]); }
			return table;
		}

		public static List<DataSetDt.DtTraceStepsRow> Steps(TraceLogger Logger)
		{
			DataSetDt.DtTraceStepsDataTable steps = new DataSetDt.DtTraceStepsDataTable();
			Logger.Fill(steps);
			return new List<DataSetDt.DtTraceStepsRow>(steps);
		}

		public static List<DataSetDt.DtTraceLogRow> Entries(TraceLogger Logger, object StepID)
		{
			DataSetDt.DtTraceLogDataTable log = new DataSetDt.DtTraceLogDataTable();
			Logger.FillTraceLog(log, (Guid)StepID);
			return new List<DataSetDt.DtTraceLogRow>(log);
		}
	}
}
