using System;
using System.Text;

namespace gov.va.med.VBECS.Communication.Common
{
    /// <summary>
    /// A message that can be written to a connection.
    /// </summary>
    public interface IMessage
    {
        byte[] GetBytes();
    }

    /// <summary>
    /// Base of the messages that build their own wire bytes.
    /// </summary>
    public abstract class BaseMessage : IMessage
    {
        public abstract byte[] GetBytes();
    }

    /// <summary>
    /// A message received as raw bytes. Text reads them as ASCII.
    /// </summary>
    public class TextMessage : BaseMessage
    {
        private readonly byte[] _bytes;

        public TextMessage(byte[] bytes)
        {
            _bytes = bytes;
        }

        public string Text => Encoding.ASCII.GetString(_bytes);

        public override byte[] GetBytes()
        {
            return _bytes;
        }
    }

    /// <summary>
    /// A reply that stands for a failure. GetBytes throws the exception it holds.
    /// </summary>
    public class ErrorMessage : BaseMessage
    {
        private readonly Exception _exception;

        public ErrorMessage(Exception exception, IMessage message)
        {
            _exception = exception;
        }

        public override byte[] GetBytes()
        {
            throw _exception;
        }
    }

    /// <summary>
    /// Turns the bytes of one received message into a message.
    /// </summary>
    public interface IMessageFactory
    {
        IMessage CreateMessage(byte[] bytes);
    }
}
