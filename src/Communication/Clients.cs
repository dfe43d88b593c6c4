/*
 * Opens a TCP connection to one endpoint and exchanges framed messages over it. Connect opens the
 * socket and marks it open. It then starts a background thread that reads and raises
 * MessageReceived for every completed message, and sends the protocol's first message, if any.
 * Send writes on the caller's thread, while Receive reads on its own thread. When the server
 * closes or reading fails, that thread disposes the client, and the atomically swapped _open flag
 * lets only the first of the two Dispose calls raise Disconnected.
 */
using gov.va.med.VBECS.Communication.Channels;
using gov.va.med.VBECS.Communication.Common;
using gov.va.med.VBECS.Communication.Protocols;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace gov.va.med.VBECS.Communication.Clients
{
    public static class ClientFactory
    {
        public static TcpMessageClient<T> CreateClient<T>(IPEndPoint endPoint, MessagesProtocolEot protocol) where T : IPinger
        {
            return new TcpMessageClient<T>(endPoint, protocol);
        }
    }

    /// <summary>
    /// A TCP connection that sends and receives messages through the protocol.
    /// </summary>
    public class TcpMessageClient<T> : IDisposable where T : IPinger
    {
        private readonly IPEndPoint _endPoint;
        private readonly MessagesProtocolEot _protocol;
        private TcpClient _tcpClient;
        /// <summary>
        /// 1 while the connection is open. Whoever sets it to 0 reports the disconnect.
        /// </summary>
        private int _open;

        public TcpMessageClient(IPEndPoint endPoint, MessagesProtocolEot protocol)
        {
            _endPoint = endPoint;
            _protocol = protocol;
        }

        /// <summary>
        /// Raised on the receiving thread for each message received.
        /// </summary>
        public event Action<IMessage> MessageReceived;

        /// <summary>
        /// Raised once when an open connection closes, by the server or by Dispose.
        /// </summary>
        public event EventHandler Disconnected;

        public void Connect()
        {
            _tcpClient = new TcpClient();
            _tcpClient.Connect(_endPoint);
            // Set before the reader starts, so a read that fails at once still finds 1 here and
            // reports the disconnect instead of leaving the flag set.
            _open = 1;
            new Thread(Receive) { IsBackground = true }.Start();
            if (_protocol.FirstMessage != null)
                Send(_protocol.FirstMessage);
        }

        public void Send(IMessage message)
        {
            var bytes = _protocol.GetBytes(message);
            _tcpClient.GetStream().Write(bytes, 0, bytes.Length);
        }

        private void Receive()
        {
            var buffer = new byte[4096];
            try
            {
                var stream = _tcpClient.GetStream();
                int count;
                // Read returns 0 when the server closes its side, which ends the loop. One
                // 4096-byte read may hold part of a message or several; the protocol keeps the
                // unfinished tail for the next read.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    foreach (var message in _protocol.CreateMessages(buffer, count))
                        MessageReceived?.Invoke(message);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            // Reached on a normal close and after each caught failure alike, so the socket is
            // always closed and Disconnected raised.
            Dispose();
        }

        public void Dispose()
        {
            // Exchange clears the flag and reads its old value in one step, so a Dispose from the
            // caller racing the reader raises Disconnected only once. The socket is closed on
            // every call, even a repeated one.
            var wasOpen = Interlocked.Exchange(ref _open, 0) == 1;
            _tcpClient?.Close();
            if (!wasOpen)
                return;
            Disconnected?.Invoke(this, EventArgs.Empty);
        }
    }
}
