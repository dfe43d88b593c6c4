using gov.va.med.VBECS.Communication.Channels;
using gov.va.med.VBECS.Communication.Clients;
using gov.va.med.VBECS.Communication.Common;
using System;
using System.Collections.Concurrent;

namespace gov.va.med.VBECS.Communication.Utils
{
    /// <summary>
    /// Exchanges messages one at a time: each request waits for the next message received.
    /// </summary>
    public class SequentialMessager<T> : IDisposable where T : IPinger
    {
        private readonly TcpMessageClient<T> _client;
        private readonly int _timeoutMilliseconds;
        private readonly BlockingCollection<IMessage> _received = new BlockingCollection<IMessage>();

        public SequentialMessager(TcpMessageClient<T> client, int timeoutMilliseconds)
        {
            _client = client;
            _timeoutMilliseconds = timeoutMilliseconds;
            _client.MessageReceived += _received.Add;
            _client.Disconnected += (sender, args) => Disconnected?.Invoke(this, args);
        }

        /// <summary>
        /// Raised when the connection closes, whether the server closed it or Dispose did.
        /// </summary>
        public event EventHandler Disconnected;

        public void Connect()
        {
            _client.Connect();
        }

        /// <summary>
        /// Sends the message and returns the next message received. Throws TimeoutException when
        /// none arrives in time.
        /// </summary>
        public IMessage SendReceive(IMessage message)
        {
            _client.Send(message);
            IMessage reply;
            if (!_received.TryTake(out reply, _timeoutMilliseconds))
                throw new TimeoutException($"No reply received within {_timeoutMilliseconds} ms");
            return reply;
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
