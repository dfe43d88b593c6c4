/*
 * Parses a SOAP security-token response from the SAML server and reports whether it carries a
 * valid status. The constructor reads the XML once through an XPath navigator, with DTDs ignored
 * and no external resolver, and sets every property there. Nothing is parsed later.
 */
using gov.va.med.vbecs.Common.Log;
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace gov.va.med.VBECS.XWBRPCBroker
{
    internal class Saml
    {
        public Saml(string originalSamlData)
        {
            OriginalSamlData = originalSamlData;
            using (var xmlStringReader = new StringReader(originalSamlData))
            using (var xmlReader = XmlReader.Create(xmlStringReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                var xPathDocument = new XPathDocument(xmlReader);
                var navigator = xPathDocument.CreateNavigator();
                if (navigator.NameTable == null)
                    throw new ApplicationException("");

                XmlNamespaceManager namespaceManager = null;
                if (navigator.NameTable != null)
                {
                    namespaceManager = new XmlNamespaceManager(navigator.NameTable);
                    namespaceManager.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
                    namespaceManager.AddNamespace("wst", "http://schemas.xmlsoap.org/ws/2005/02/trust");
                    namespaceManager.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
                }
                // Only the first matching Status/Code node is read. With no such node,
                // AuthenticationStatus stays false and StatusCode stays null.
                var iterator = navigator.Select("//soapenv:Envelope/soapenv:Body/wst:RequestSecurityTokenResponse/wst:Status/wst:Code", namespaceManager);
                if (!iterator.MoveNext())
                    AuthenticationStatus = false;
                else
                {
                    StatusCode = iterator.Current.Value;

                    // Success depends on the suffix alone: a code ending in "status/valid" counts
                    // as valid, and any other code leaves the status false.
                    if (StatusCode.EndsWith("status/valid"))
                        AuthenticationStatus = true;
                }

                if (!AuthenticationStatus)
                {
                    iterator = navigator.Select("//soapenv:Envelope/soapenv:Body/wst:RequestSecurityTokenResponse/wst:Status/wst:Reason", namespaceManager);

                    if (iterator.MoveNext())
                        FailureReason = iterator.Current.Value;
                }
            }
        }

        public bool AuthenticationStatus { get; private set; }
        public string StatusCode { get; }
        /// <summary>
        /// Original, verbatim token from SAML server
        /// </summary>
        public string OriginalSamlData { get; }
        public string FailureReason { get; }
    }
}
