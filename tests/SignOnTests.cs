/*
 * Runs sign-on tests through XwbRpcBroker against a stub token service and a stub broker server,
 * feeding the certificate choice through console input. Each test gets its own instance, so every
 * test has fresh stubs and a fresh broker, which Dispose closes afterwards. Connection state
 * changes collect in _states and errors passed to the error callback collect in _errors, and the
 * tests assert on both.
 */
using Example;
using gov.va.med.VBECS.XWBRPCBroker;
using StubServers;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;
using Xunit;

namespace XWBRPCBroker.Tests
{
    /// <summary>
    /// Sign-on through the library as the example joins it, against the stand-ins in stubs/. Needs
    /// the certificate that stubs/certificate.sh adds.
    /// </summary>
    public class SignOnTests : IDisposable
    {
        /// <summary>
        /// The token stub listens on the port taken from the SAML_URL setting.
        /// </summary>
        private readonly TokenService _tokenService = new TokenService(new Uri(ConfigurationManager.AppSettings["SAML_URL"]).Port);
        private readonly BrokerServer _brokerServer = new BrokerServer(0);
        private readonly XwbRpcBroker _broker = new XwbRpcBroker();
        private readonly List<bool> _states = new List<bool>();
        private readonly List<Exception> _errors = new List<Exception>();

        public SignOnTests()
        {
            // The lock is there because the event can be raised from another thread, as in the
            // disconnect test.
            _broker.ConnectionStateChanged += state => { lock (_states) _states.Add(state); };
        }

        /// <summary>
        /// Connects to the broker server replacement, answering the certificate choice with the given input.
        /// </summary>
        private bool Connect(string certificateChoice)
        {
            // Console input is replaced before every connect. An empty string leaves nothing to
            // read, which the cancel test treats as a cancelled choice.
            Console.SetIn(new StringReader(certificateChoice));
            return _broker.Connect(new BrokerEndPoint("127.0.0.1", _brokerServer.Port), _errors.Add);
        }

        [Fact]
        public void SignsOnWithAHandle()
        {
            Assert.True(Connect("1\n"));
            Assert.Empty(_errors);
            Assert.True(_broker.IsConnected);
            Assert.StartsWith("XWB", _broker.AppHandle);
            Assert.Equal(new[] { true }, _states);
        }

        [Fact]
        public void SecondConnectToTheSameEndPointKeepsTheSession()
        {
            Assert.True(Connect("1\n"));
            var handle = _broker.AppHandle;
            // The empty input means this call succeeds without a certificate choice. _states
            // staying at one entry shows that no second connect event was raised.
            Assert.True(Connect(""));
            Assert.Equal(handle, _broker.AppHandle);
            Assert.Equal(new[] { true }, _states);
        }

        [Fact]
        public void CancelledCertificateChoiceReturnsFalseWithoutError()
        {
            Assert.False(Connect(""));
            Assert.Empty(_errors);
            Assert.False(_broker.IsConnected);
            Assert.Null(_broker.AppHandle);
        }

        [Fact]
        public void RefusedTokenReachesTheCallback()
        {
            _tokenService.RefuseTokens = true;
            Assert.False(Connect("1\n"));
            Assert.Contains("refuses", Assert.Single(_errors).Message);
            Assert.False(_broker.IsConnected);
        }

        [Fact]
        public void UnreachableTokenServiceReachesTheCallback()
        {
            // Disposing the token stub before connecting leaves the token request with nothing to
            // answer it.
            _tokenService.Dispose();
            Assert.False(Connect("1\n"));
            Assert.Contains("SendRequest failed", Assert.Single(_errors).Message);
        }

        [Fact]
        public void ServerClosingRaisesTheDisconnect()
        {
            Assert.True(Connect("1\n"));
            _brokerServer.Dispose();
            // Polls for the second state for at most 50 × 100 ms, which is five seconds.
            for (var i = 0; i < 50 && _states.Count < 2; i++)
                Thread.Sleep(100);
            Assert.False(_broker.IsConnected);
            Assert.Equal(new[] { true, false }, _states);
        }

        public void Dispose()
        {
            _broker.Close();
            _brokerServer.Dispose();
            _tokenService.Dispose();
        }
    }
}
