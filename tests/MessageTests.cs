/*
 * Checks the broker messages against their expected wire text, the reply factory against the two
 * segment bytes that open each reply, and the token response reader against the status in a SOAP
 * reply.
 */
using gov.va.med.VBECS.Communication.Common;
using gov.va.med.VBECS.XWBRPCBroker;
using gov.va.med.VBECS.XWBRPCBroker.Messages;
using System;
using System.Text;
using Xunit;

namespace XWBRPCBroker.Tests
{
    public class MessageTests
    {
        private static string Wire(IMessage message) => Encoding.ASCII.GetString(message.GetBytes());

        [Fact]
        public void MessagesWriteTheBrokerWireText()
        {
            var ip = TCPConnectMessage.GetLocalIPAddress();
            var packedIp = ip.Length.ToString("000") + ip;
            // TCPConnect is a command: the last header character is 4, and its 10-character name
            // is packed behind character 10, a line feed. Its literals are the IP, 0 and the IP
            // again.
            Assert.Equal($"[XWB]10304\nTCPConnect50{packedIp}f00010f0{packedIp}f", Wire(new TCPConnectMessage()));
            // The header ends in 2 for an RPC. Version 0 is packed behind one length character,
            // and so is the 16-character name, hence character 16. Then come 5 and two literals,
            // empty and 1.
            Assert.Equal("[XWB]11302\u00010\u0010XUS SIGNON SETUP50000f00011f", Wire(new XusSignonSetup()));
            // XUS GET TOKEN has 13 characters and one empty parameter, written as 4 and then f.
            Assert.Equal("[XWB]11302\u00010\u000dXUS GET TOKEN54f", Wire(new XusGetAppHandle()));
            Assert.Equal((char)200 + new string('a', 200), XubRpcUtils.SPack(new string('a', 200)));
        }

        [Fact]
        public void EssoValidateSendsTheTokenInChunksOf200()
        {
            var token = new string('a', 200) + new string('b', 200) + new string('c', 50);
            // The 450-character token goes as chunks of 200, 200 and 50. Each chunk is its packed
            // index, 0 to 2, then the text with a three-digit length. The chunks are joined by t
            // and ended by f.
            Assert.Equal("[XWB]11302\u00010\u0011XUS ESSO VALIDATE53"
                         + "0010200" + new string('a', 200) + "t0011200" + new string('b', 200) + "t0012050" + new string('c', 50) + "f",
                Wire(new XusEssoValidate(token)));
        }

        [Fact]
        public void FactoryReadsTheSegmentBytes()
        {
            var factory = new XwbBrokerMessageFactory();
            // Two zero bytes leave the rest as text. A non-zero first byte gives a security error
            // and a non-zero second byte an application error, both thrown only when GetBytes is
            // called.
            Assert.Equal("handle", ((TextMessage)factory.CreateMessage(Encoding.ASCII.GetBytes("\0\0handle"))).Text);
            Assert.Contains("Security", Assert.Throws<XWBRPCException>(() => factory.CreateMessage(new byte[] { 1, 0, 65 }).GetBytes()).Message);
            Assert.Contains("Application", Assert.Throws<XWBRPCException>(() => factory.CreateMessage(new byte[] { 0, 1, 65 }).GetBytes()).Message);
            // This text counts as a failure even though both segment bytes are zero.
            Assert.IsType<ErrorMessage>(factory.CreateMessage(Encoding.ASCII.GetBytes("\0\0Not Authenticated")));
            // A reply too short for both segment bytes throws at once instead of becoming an error
            // message.
            Assert.Throws<ArgumentException>(() => factory.CreateMessage(new byte[] { 0 }));
        }

        private const string Response = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:wst=\"http://schemas.xmlsoap.org/ws/2005/02/trust\">"
                                        + "<soapenv:Body><wst:RequestSecurityTokenResponse>{0}</wst:RequestSecurityTokenResponse></soapenv:Body></soapenv:Envelope>";

        [Fact]
        public void SamlReadsTheResponseStatus()
        {
            var valid = new Saml(string.Format(Response, "<wst:Status><wst:Code>http://schemas.xmlsoap.org/ws/2005/02/trust/status/valid</wst:Code></wst:Status>"));
            Assert.True(valid.AuthenticationStatus);
            Assert.Null(valid.FailureReason);

            var invalid = new Saml(string.Format(Response, "<wst:Status><wst:Code>urn:status/invalid</wst:Code><wst:Reason>expired</wst:Reason></wst:Status>"));
            Assert.False(invalid.AuthenticationStatus);
            Assert.Equal("urn:status/invalid", invalid.StatusCode);
            Assert.Equal("expired", invalid.FailureReason);

            // A response with no Status has no code and counts as not authenticated.
            var none = new Saml(string.Format(Response, ""));
            Assert.False(none.AuthenticationStatus);
            Assert.Null(none.StatusCode);
        }
    }
}
