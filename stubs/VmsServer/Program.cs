// Stand-in for the video-management server: the console program. It serves until it is stopped.
using System;
using System.Net;
using System.Threading;

namespace VmsServer
{
    public static class Program
    {
        /// <summary>
        /// Arguments: [address] [port] [admin password] [second server address]. The second
        /// address makes it list server 102 there and serve it too.
        /// </summary>
        public static void Main(string[] args)
        {
            var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            var port = args.Length > 1 ? int.Parse(args[1]) : 8080;
            var password = args.Length > 2 ? args[2] : "admin";
            var second = args.Length > 3 ? IPAddress.Parse(args[3]) : null;
            using (var main = new StandInServer(address, port, password, StandInServer.MainServerId, second))
            using (second == null ? null : new StandInServer(second, port, password, StandInServer.MainServerId + 1))
            {
                Console.WriteLine($"Serving on {address}:{port}" + (second == null ? "" : $" and {second}:{port}"));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
