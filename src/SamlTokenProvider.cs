/*
 * Supplies SAML tokens by posting a fixed SOAP RequestSecurityToken message of Validate type to
 * the server URL in the "SAML_URL" application setting. Each GetToken call hands the message to a
 * new SamlProviderHttpClient. That client asks the user to pick a certificate and returns the
 * token, or null if the selection is cancelled.
 */
using gov.va.med.vbecs.Common.AppServices;
using gov.va.med.vbecs.Common.Configuration;
using System;

namespace gov.va.med.VBECS.XWBRPCBroker
{
    /// <summary>
    /// Used to retrieve SAML tokens.
    /// </summary>
    public class SamlTokenProvider
    {
        private string _samlServer = GlobalContext.Instance().AppSettingsReader.GetValue<string>(ApplicationNames.Vbecs, "SAML_URL");

        public SamlTokenProvider()
        {
            // The setting is read again here. If this read yields null, the value from the field
            // initializer is kept.
            _samlServer = GlobalContext.Instance().AppSettingsReader.GetValue<string>(ApplicationNames.Vbecs, "SAML_URL") ?? _samlServer;
        }

        /// <summary>
        /// The AppliesTo address embeds this machine's name, which is fixed when the provider is
        /// created.
        /// </summary>
        private readonly string _iamPostMessage = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ns=\"http://docs.oasis-open.org/ws-sx/ws-trust/200512\"><soapenv:Header/><soapenv:Body><ns:RequestSecurityToken><ns:Base><wss:TLS xmlns:wss=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\"/></ns:Base><wsp:AppliesTo xmlns:wsp=\"http://schemas.xmlsoap.org/ws/2004/09/policy\"><wsa:EndpointReference xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\"><wsa:Address>https://" + Environment.MachineName + "/vbecs</wsa:Address></wsa:EndpointReference></wsp:AppliesTo><ns:Issuer><wsa:Address xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\">https://DNS            /Issuer/smtoken/SAML2</wsa:Address></ns:Issuer><ns:RequestType>http://schemas.xmlsoap.org/ws/2005/02/trust/Validate</ns:RequestType></ns:RequestSecurityToken></soapenv:Body></soapenv:Envelope>";

        public string GetToken(IntPtr? parentWindow = null)
        {
            var client = new SamlProviderHttpClient();

            // new Uri throws when the server setting is null or not a valid absolute URI.
            return client.GetToken(new Uri(_samlServer), _iamPostMessage, parentWindow);
        }
    }
}
