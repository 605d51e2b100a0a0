/*
 * Helpers shared by the tests. FreePort gets an unused loopback port by binding port 0 and reading
 * the port the system chose. Until polls a condition every 20 ms up to a time limit.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// Tests share statics (cApiUrl, the console, the version cache, the working directory).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Navien.Tests
{
    internal static class Loopback
    {
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            // The condition is checked before each sleep, so one that is already true returns at
            // once. With 5000 ms it is checked up to 251 times, at 0, 20, … 5000 ms, before false
            // is returned.
            for (int waited = 0; !condition(); waited += 20)
            {
                if (waited >= milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
