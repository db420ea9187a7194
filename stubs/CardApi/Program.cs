// Stand-in for the card provider's and the instant-payment provider's HTTP APIs.
// Usage: CardApiStandIn <journalFile> [port=18080]
using System;
using System.Threading;

namespace CardApiStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: CardApiStandIn <journalFile> [port=18080]");
                return 2;
            }
            ApiServer server = new ApiServer(args[0]);
            int port = server.Start(args.Length > 1 ? int.Parse(args[1]) : 18080);
            Console.WriteLine("API stand-in listening on http://127.0.0.1:" + port + "/, journal " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
