// Stand-in for SQL Server: serves the plug-in's four stored procedures over TDS from a DataSet XML file.
// Usage: SqlServerStandIn <dataFile> [port=14330]
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: SqlServerStandIn <dataFile> [port=14330]");
                return 2;
            }
            TdsServer server = new TdsServer(args[0]);
            int port = server.Start(args.Length > 1 ? int.Parse(args[1]) : 14330);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port + " with " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
