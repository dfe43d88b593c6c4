/*
 * Tests the EOT-framed protocol and SequentialMessager over a loopback TcpListener that each test
 * drives by hand as the server side. The constructor connects the messager before any test
 * accepts, so the connection waits in the listener backlog until the test calls AcceptTcpClient.
 * The test then writes raw bytes or closes the socket, and checks what SendReceive or the
 * Disconnected event reports.
 */
using gov.va.med.VBECS.Communication.Channels;
using gov.va.med.VBECS.Communication.Clients;
using gov.va.med.VBECS.Communication.Common;
using gov.va.med.VBECS.Communication.Protocols;
using gov.va.med.VBECS.Communication.Utils;
using gov.va.med.VBECS.XWBRPCBroker;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace XWBRPCBroker.Tests
{
    /// <summary>
    /// The EOT framing and SequentialMessager against a loopback listener.
    /// </summary>
    public class TransportTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back from LocalEndpoint after
        /// Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly SequentialMessager<MockPinger> _messager;

        public TransportTests()
        {
            _listener.Start();
            var endPoint = (IPEndPoint)_listener.LocalEndpoint;
            _messager = new SequentialMessager<MockPinger>(
                ClientFactory.CreateClient<MockPinger>(endPoint, new MessagesProtocolEot(null, new XwbBrokerMessageFactory())), 1000);
            _messager.Connect();
        }

        private static IMessage Text(string text) => new TextMessage(Encoding.ASCII.GetBytes(text));

        [Fact]
        public void RepliesAreCutAtEachEot()
        {
            using (var server = _listener.AcceptTcpClient())
            {
                var stream = server.GetStream();
                var request = new byte[5];
                var reply = new Thread(() =>
                {
                    // The request is read as 5 bytes: ping plus its EOT terminator.
                    stream.Read(request, 0, 5);
                    var bytes = Encoding.ASCII.GetBytes("\0\0first part\u0004\0\0second\u0004");
                    // The reply is split into two writes 100 ms apart so the first frame arrives
                    // in pieces. The second frame goes out in the same burst, so the next
                    // SendReceive reads it from bytes that have already arrived.
                    stream.Write(bytes, 0, 8);
                    Thread.Sleep(100);
                    stream.Write(bytes, 8, bytes.Length - 8);
                });
                reply.Start();
                // The assertions show that the two leading NUL bytes and the EOT are dropped from
                // the reply text.
                Assert.Equal("first part", ((TextMessage)_messager.SendReceive(Text("ping"))).Text);
                reply.Join();
                Assert.Equal("ping\u0004", Encoding.ASCII.GetString(request));
                Assert.Equal("second", ((TextMessage)_messager.SendReceive(Text("next"))).Text);
            }
        }

        [Fact]
        public void NoReplyTimesOut()
        {
            // The connection is accepted but never answered.
            using (_listener.AcceptTcpClient())
                Assert.Throws<TimeoutException>(() => _messager.SendReceive(Text("ping")));
        }

        [Fact]
        public void ServerClosingRaisesDisconnected()
        {
            var disconnected = new ManualResetEventSlim();
            _messager.Disconnected += (sender, args) => disconnected.Set();
            // Closing the accepted socket right away ends the stream the client is reading.
            _listener.AcceptTcpClient().Close();
            Assert.True(disconnected.Wait(5000));
        }

        public void Dispose()
        {
            _messager.Dispose();
            _listener.Stop();
        }
    }
}
