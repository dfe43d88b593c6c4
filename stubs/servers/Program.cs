// Starts the two stand-ins on 127.0.0.1 and runs until it is stopped:
// StubServers.exe <broker port> <token service port>
using System;
using System.Threading;

namespace StubServers
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (new BrokerServer(int.Parse(args[0])))
            using (new TokenService(int.Parse(args[1])))
            {
                Console.WriteLine($"Broker server replacement on 127.0.0.1:{args[0]}, token service stand-in on http://127.0.0.1:{args[1]}/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
