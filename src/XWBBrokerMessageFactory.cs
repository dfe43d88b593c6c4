/*
 * Turns each received frame into a message. The first two bytes are the security and application
 * segments, and a non-zero value in either yields an ErrorMessage holding the whole frame.
 * Otherwise the remaining bytes are text, and a reply reading "NOT AUTHENTICATED" in any letter
 * case also becomes an error.
 */
using gov.va.med.VBECS.Communication.Common;

namespace gov.va.med.VBECS.XWBRPCBroker
{
    public class XwbBrokerMessageFactory : IMessageFactory
    {
        public IMessage CreateMessage(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 2)
                throw new System.ArgumentException("XwbBrokerMessageFactory: Not enough data is deceived");

            if (bytes[0] > 0)
                return new ErrorMessage(
                    new XWBRPCException("Security Segment is not empty"),
                    new TextMessage(bytes)
                );

            if ( bytes[1] > 0 )
                return new ErrorMessage(
                    new XWBRPCException("Application Segment is not empty"),
                    new TextMessage(bytes)
                );

            // For example, the bytes 0, 0, 'O', 'K' give a TextMessage with the text "OK".
            var messageBytes = new byte[bytes.Length - 2];
            System.Array.Copy( bytes, 2, messageBytes, 0, bytes.Length - 2);
            var textMessage = new TextMessage(messageBytes);
            if (textMessage.Text.ToUpper() == "NOT AUTHENTICATED")
                return new ErrorMessage( new XWBRPCException("not authenticated"), textMessage );

            return new TextMessage( messageBytes ); 
        }

    }
}
