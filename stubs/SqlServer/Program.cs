// Stand-in for SQL Server (not the real product): starts TdsServer on 127.0.0.1 at the given port
// with the given schema script, prints the port and runs until stopped.
// Usage: dotnet run --project stubs/SqlServer -- <port> src/DataSetDt.sql
namespace SqlServerStandIn
{
	using System;
	using System.Threading;

	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: SqlServer <port> <schema.sql>");
				return 2;
			}
			using (TdsServer server = new TdsServer(int.Parse(args[0]), System.IO.File.ReadAllText(args[1])))
			{
				Console.WriteLine(server.Port);
				Thread.Sleep(Timeout.Infinite);
			}
			return 0;
		}
	}
}
