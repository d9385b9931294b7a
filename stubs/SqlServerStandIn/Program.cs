/*
 * Stand-in for SQL Server: starts the TDS server on 127.0.0.1 at the port given as the first
 * argument and serves until the process is stopped. The data lives in memory for that long.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            using (var server = new TdsServer(int.Parse(args[0])))
            {
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
                await Task.Delay(Timeout.Infinite);
            }
        }
    }
}
