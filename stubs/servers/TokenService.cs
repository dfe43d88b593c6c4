// Stand-in for the token service (a sign-in service), over plain HTTP. It answers a posted
// RequestSecurityToken with a token response whose status is valid; it checks no certificate.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace StubServers
{
    public class TokenService : IDisposable
    {
        public static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        public static readonly XNamespace Trust = "http://schemas.xmlsoap.org/ws/2005/02/trust";
        private static readonly XNamespace RequestTrust = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";
        private static readonly XNamespace Policy = "http://schemas.xmlsoap.org/ws/2004/09/policy";
        private static readonly XNamespace Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        private static readonly XNamespace Saml = "urn:oasis:names:tc:SAML:2.0:assertion";
        private readonly HttpListener _listener = new HttpListener();

        public TokenService(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Set by a test to have every request refused.
        /// </summary>
        public bool RefuseTokens { get; set; }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    string request;
                    using (var reader = new StreamReader(context.Request.InputStream))
                        request = reader.ReadToEnd();
                    var reply = Encoding.UTF8.GetBytes(Answer(request));
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            }
            catch (HttpListenerException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private string Answer(string request)
        {
            XElement appliesTo = null;
            try
            {
                appliesTo = XDocument.Parse(request).Descendants(RequestTrust + "RequestSecurityToken")
                    .Elements(Policy + "AppliesTo").Descendants(Addressing + "Address").FirstOrDefault();
            }
            catch (XmlException)
            {
            }

            if (appliesTo == null)
                return Response("invalid", new XElement(Trust + "Reason", "The request is not a RequestSecurityToken with an AppliesTo address"));
            if (RefuseTokens)
                return Response("invalid", new XElement(Trust + "Reason", "The token service refuses this user"));

            var now = DateTime.UtcNow;
            // The assertion carries no signature, unlike one from a real SAML token service, which
            // signs the assertions it issues.
            return Response("valid", null, new XElement(Trust + "RequestedSecurityToken",
                new XElement(Saml + "Assertion",
                    new XAttribute("ID", "_" + Guid.NewGuid().ToString("N")),
                    new XAttribute("Version", "2.0"),
                    new XAttribute("IssueInstant", now.ToString("s") + "Z"),
                    new XElement(Saml + "Issuer", "token service stand-in"),
                    new XElement(Saml + "Conditions",
                        new XAttribute("NotBefore", now.ToString("s") + "Z"),
                        new XAttribute("NotOnOrAfter", now.AddHours(1).ToString("s") + "Z"),
                        new XElement(Saml + "AudienceRestriction", new XElement(Saml + "Audience", appliesTo.Value))))));
        }

        private static string Response(string status, XElement reason, XElement token = null)
        {
            return new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", Soap),
                new XAttribute(XNamespace.Xmlns + "wst", Trust),
                new XAttribute(XNamespace.Xmlns + "saml", Saml),
                new XElement(Soap + "Body",
                    new XElement(Trust + "RequestSecurityTokenResponse",
                        new XElement(Trust + "Status", new XElement(Trust + "Code", Trust.NamespaceName + "/status/" + status), reason),
                        token))).ToString();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
