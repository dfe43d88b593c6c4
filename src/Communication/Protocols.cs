using gov.va.med.VBECS.Communication.Common;
using System;
using System.Collections.Generic;

namespace gov.va.med.VBECS.Communication.Protocols
{
    /// <summary>
    /// Frames messages with EOT (byte 4): a message goes out as its bytes followed by EOT, and the
    /// bytes received are cut at each EOT into messages made by the factory.
    /// </summary>
    public class MessagesProtocolEot
    {
        public const byte Eot = 4;
        private readonly IMessageFactory _messageFactory;
        /// <summary>
        /// Bytes of a message whose EOT has not arrived yet.
        /// </summary>
        private readonly List<byte> _pending = new List<byte>();

        /// <param name="firstMessage">Sent as soon as the connection opens; null sends nothing.</param>
        /// <param name="messageFactory">Makes a message of each piece received.</param>
        public MessagesProtocolEot(IMessage firstMessage, IMessageFactory messageFactory)
        {
            FirstMessage = firstMessage;
            _messageFactory = messageFactory;
        }

        public IMessage FirstMessage { get; }

        public byte[] GetBytes(IMessage message)
        {
            var bytes = message.GetBytes();
            var framed = new byte[bytes.Length + 1];
            bytes.CopyTo(framed, 0);
            framed[bytes.Length] = Eot;
            return framed;
        }

        /// <summary>
        /// Returns the messages that the received bytes complete. A piece the factory rejects
        /// becomes an ErrorMessage, so the receiver sees the failure as a reply.
        /// </summary>
        public IList<IMessage> CreateMessages(byte[] bytes, int count)
        {
            var messages = new List<IMessage>();
            for (var i = 0; i < count; i++)
            {
                if (bytes[i] != Eot)
                {
                    _pending.Add(bytes[i]);
                    continue;
                }

                var piece = _pending.ToArray();
                _pending.Clear();
                try
                {
                    messages.Add(_messageFactory.CreateMessage(piece));
                }
                catch (Exception ex)
                {
                    messages.Add(new ErrorMessage(ex, new TextMessage(piece)));
                }
            }
            return messages;
        }
    }
}
