using gov.va.med.vbecs.Common.AppServices;
using gov.va.med.vbecs.Common.Configuration;
using gov.va.med.vbecs.Common.Log;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace gov.va.med.VBECS.XWBRPCBroker
{
    /// <summary>
    /// Fetches an identity token by posting a request over TLS with a client certificate that the
    /// user picks from the current user's store.
    /// </summary>
    public class SamlProviderHttpClient
    {
        private readonly ILogger _logger = LogManager.Instance().LoggerLocator.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Certificates are kept only when their issuer name starts with this setting. If the
        /// setting is null, StartsWith throws for every certificate.
        /// </summary>
        private string _certsFilter = GlobalContext.Instance().AppSettingsReader.GetValue<string>(ApplicationNames.Vbecs, "TokenFilter");

        /// <summary>
        /// Get the SAML Token based on the user's selection of a certificate
        /// </summary>
        /// <returns></returns>
        public string GetToken(Uri url, string iamMessagePart, IntPtr? parentWindow = null)
        {
            try
            {
                // Use WebRequestHandler to process the headers
                var webRequestHandler = new WebRequestHandler
                {
                    // Disable any default credentials
                    UseDefaultCredentials = false,
                    // Do not follow any redirects
                    AllowAutoRedirect = false,
                    // Disable any cookies
                    UseCookies = false,
                    // Use Manual to allow a certificate to be selected
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                };

                // Create a certificate store and open it with only existing certificates
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // OpenExistingOnly makes the call throw rather than create the personal store when
                // it does not exist.
                store.Open(OpenFlags.OpenExistingOnly);

                // Find all certificates that are still valid
                var certs = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);

                // Limit the list to smart card certificates
                var filteredCerts = new X509Certificate2Collection();
                foreach (var cert in certs)
                {
                    // The match is case-sensitive and by prefix only.
                    if (cert.Issuer.StartsWith(_certsFilter))
                        filteredCerts.Add(cert);
                }

                // Check if there is at least one certificate available
                if (filteredCerts.Count == 0)
                    throw new ApplicationException("No user certificates are available.");

                // Present the X509 selection dialog with a WinForm instance as the parent
                var selectedCerts = !parentWindow.HasValue
                    ? X509Certificate2UI.SelectFromCollection(
                        filteredCerts,
                        "Test Certificate Select",
                        "Select a certificate from the following list to get information on that certificate",
                        X509SelectionFlag.SingleSelection)
                    : X509Certificate2UI.SelectFromCollection(
                        filteredCerts,
                        "Test Certificate Select",
                        "Select a certificate from the following list to get information on that certificate",
                        X509SelectionFlag.SingleSelection,
                        parentWindow.Value);

                // An empty selection means the user canceled. The caller treats null as a cancel,
                // not as an error.
                if (selectedCerts.Count == 0)
                    return null;

                // Addup selected certificate to the client request
                webRequestHandler.ClientCertificates.Add(selectedCerts[selectedCerts.Count - 1]);

                // Send request with selected certificate and get the response
                var respondingTask = SendRequestAsync(url.AbsoluteUri, iamMessagePart, webRequestHandler);
                // Blocking on .Result wraps any fault in an AggregateException. A non-success
                // status, including the 500 that SendRequestAsync builds on failure, throws here.
                respondingTask.Result.EnsureSuccessStatusCode();

                // GetResponseString returns null when the body cannot be read, and the empty check
                // below turns that into an exception.
                var respondingTaskResult = GetResponseString(respondingTask.Result).Result;

                if (string.IsNullOrEmpty(respondingTaskResult))
                    throw new ApplicationException("Failed to receive data or no data was received");

                // The response must parse as XML here. Parse errors surface as XmlException and go
                // through the catch below.
                var saml = new Saml(respondingTaskResult);

                if (!saml.AuthenticationStatus)
                    throw new ApplicationException(string.Format("Invalid IAM token received {0}", Environment.NewLine) +
                                                   string.Format(
                                                       "reason: {0}{1}status code: {2}",
                                                       saml.FailureReason ?? "<none>",
                                                       Environment.NewLine,
                                                       saml.StatusCode));
                
                // removing extra lines
                return respondingTaskResult.Replace("\r", string.Empty).Replace("\n", string.Empty);
            }
            catch (Exception ex)
            {
                // Only the message is logged, so the token and certificate never reach the log.
                _logger.Warn($"Failed to get IAM token: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Read failures are swallowed and turned into a null result, which the caller rejects as
        /// empty data.
        /// </summary>
        private static async Task<string> GetResponseString(HttpResponseMessage msgResponseMessage)
        {
            string result;
            try
            {
                result = await msgResponseMessage.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Send http post request with selected user certificate to the web service
        /// </summary>
        /// <returns></returns>
        private static async Task<HttpResponseMessage> SendRequestAsync(string serverAddress, string content, WebRequestHandler handler)
        {
            // Disposing the client also disposes the handler, so each handler can serve only one
            // request. Responses larger than 256,000 bytes fail the read.
            using (var client = new HttpClient(handler) { MaxResponseContentBufferSize = 256000})
            {
                // The User-Agent and Connection request header seem to be required
                // by the backend web service. Not doing so will result in a
                // https reset error.
                client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (Windows NT 6.1; Win64; x64; Trident / 7.0; rv: 11.0) like Gecko");
                client.DefaultRequestHeaders.Add("Connection", "Keep-Alive");
                // Sends Expect: 100-continue, so the body is held until the server agrees to
                // accept it.
                client.DefaultRequestHeaders.ExpectContinue = true;
                
                // The body is ASCII encoded, so any non-ASCII character in the request is replaced
                // with '?'.
                var stringContent = new StringContent(content, Encoding.ASCII, "text/plain");

                HttpResponseMessage responseMessage = null;

                try
                {
                    // ConfigureAwait(false) keeps the continuation off the UI thread. Without it,
                    // the caller blocking on .Result would deadlock under a WinForms context.
                    responseMessage = await client.PostAsync(serverAddress, stringContent).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Network failures do not throw here. They come back as a synthetic 500 whose
                    // reason phrase holds the exception text, on one line as the setter requires.
                    if (responseMessage == null)
                        responseMessage = new HttpResponseMessage();
                    
                    responseMessage.StatusCode = HttpStatusCode.InternalServerError;
                    responseMessage.ReasonPhrase = $"RestHttpClient.SendRequest failed: {ex}".Replace("\r", string.Empty).Replace("\n", " ");
                }

                return responseMessage;
            }
        }
    }
}
