// Signs on to an RPC broker server and prints the application handle:
// Example.exe <broker address> <broker port>
using gov.va.med.VBECS.XWBRPCBroker;
using System;

namespace Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var broker = new XwbRpcBroker();
            broker.ConnectionStateChanged += connected => Console.WriteLine(connected ? "Signed on" : "Disconnected");

            var result = broker.Connect(new BrokerEndPoint(args[0], int.Parse(args[1])), exception => Console.WriteLine($"Connect failed: {exception}"));
            Console.WriteLine($"Connect returned {result}, AppHandle: {broker.AppHandle}");

            Console.WriteLine("Press Enter to close.");
            Console.ReadLine();
            broker.Close();
        }
    }
}
