/*
 * Connects to a VistA server and logs on through a fixed RPC handshake, keeping one message
 * channel per session. Connect builds the channel and sends TCPConnect, XUS SIGNON SETUP, XUS ESSO
 * VALIDATE with a SAML token from SamlContext, and XUS GET TOKEN, whose reply becomes AppHandle.
 * IsConnected turns true only after the whole sequence succeeds. A channel disconnect or disposal
 * clears it, and a disconnect also raises ConnectionStateChanged with false. Close, Dispose and
 * the finalizer share one dispose path guarded by a flag.
 */
using gov.va.med.VBECS.Communication.Channels;
using gov.va.med.VBECS.Communication.Common;
using gov.va.med.VBECS.Communication.Clients;
using gov.va.med.VBECS.Communication.Protocols;
using gov.va.med.VBECS.Communication.Utils;
using gov.va.med.vbecs.Common.Log;
using gov.va.med.VBECS.XWBRPCBroker.Messages;
using gov.va.med.vbecs.Common.Interfaces;
using System;
using System.Reflection;

namespace gov.va.med.VBECS.XWBRPCBroker
{
    public partial class XwbRpcBroker : IDisposable, IBroker
    {
        /// <summary>
        /// Timeout passed to the sequential messager for its requests.
        /// </summary>
        private const int DefaultRpcRequestTimeout = 30000;
        private readonly ILogger _logger = LogManager.Instance().LoggerLocator.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Serializes Connect calls so only one handshake at a time builds or replaces _messager.
        /// </summary>
        private readonly object _lockerObject = new object();

        private SequentialMessager<MockPinger> _messager;
        private IVbecsEndPoint _vistAEndPoint;
        /// <summary>
        /// Set only at the end of a successful handshake. It is cleared when a new connect starts,
        /// on disconnect and on dispose.
        /// </summary>
        private bool _isLoggedOn;
        /// <summary>
        /// Parent window for the certificate selection dialog. When it is null, the dialog is shown
        /// without an owner.
        /// </summary>
        private readonly IntPtr? _parentWindow;

        public XwbRpcBroker(IntPtr? parentWindow = null)
        {
            _parentWindow = parentWindow;
        }

        public string AppHandle { get; private set; }

        public event UpdateStatusEventHandler ConnectionStateChanged;

        /// <summary>
        /// Connects to Vista server.
        /// </summary>
        /// <param name="serverConnectionInfo">Connection information provided by Server Service(IVbecsEndPoint)</param>
        /// <param name="exceptionCallback">Receives any exception raised while connecting</param>
        /// <param name="nonBloking">Not used</param>
        /// <returns></returns>
        public bool Connect(IVbecsEndPoint serverConnectionInfo, Action<Exception> exceptionCallback, bool nonBloking = false)
        {
            try
            {
                if (serverConnectionInfo == null) 
                    throw new ArgumentNullException(nameof(serverConnectionInfo));

                lock (_lockerObject)
                {
                    // A logged-on broker asked for the same address and port returns true without
                    // reconnecting. A different endpoint, or a broker that is not logged on, goes
                    // on to build a new session.
                    if (IsConnected)
                    {
                        if (serverConnectionInfo.Address == VistAEndPoint?.Address 
                            && serverConnectionInfo.PortNumber == VistAEndPoint?.PortNumber)
                        {
                            _logger.Warn($"Rpc Broker is already logged on to: {VistAEndPoint?.Address}:{VistAEndPoint?.PortNumber}");

                            return true;
                        }
                    }
                    _logger.Debug($"Connect is called. IP: {serverConnectionInfo.Address}, PORT: {serverConnectionInfo.PortNumber}");

                    // used to determine whether to logout during Dispose.
                    _vistAEndPoint = serverConnectionInfo;

                    try
                    {
                        // The old channel is unsubscribed before disposal, so its disconnect
                        // events no longer reach this broker once it is replaced.
                        if (_messager != null)
                        {
                            _messager.Disconnected -= client_on_disconnected;
                        }

                        _messager?.Dispose();

                        _isLoggedOn = false;

                        _messager = new SequentialMessager<MockPinger>(
                            ClientFactory.CreateClient<MockPinger>(
                                serverConnectionInfo.GetConnectionEndPoint(),
                                new MessagesProtocolEot(
                                    null, 
                                    new XwbBrokerMessageFactory() )),
                            DefaultRpcRequestTimeout );

                        _messager.Disconnected += client_on_disconnected;
                        // A new session can be disposed again, even after an earlier Close.
                        _disposed = false;

                        _messager.Connect();
                    }
                    catch
                    {
                        // If building or connecting the channel fails, Close tears down the
                        // partial session, and the rethrown exception then reaches the outer
                        // catch.
                        _logger.Error("Connection to VistA failed. Close and re-throw exception");
                        Close();
                        throw;
                    }

                    _logger.Debug("Send: TCPConnectMessage");
                    var message = _messager.SendReceive(new TCPConnectMessage());
                    if (message is ErrorMessage) message.GetBytes();

                    _logger.Debug("Send: XusSignonSetup");
                    message = _messager.SendReceive(new XusSignonSetup());
                    if (message is ErrorMessage)
                        message.GetBytes();

                    _logger.Debug("Send: XusEssoValidate");
                    // GetToken shows the certificate dialog. A null token means the user
                    // cancelled, so Connect returns false with AppHandle null and without raising
                    // ConnectionStateChanged. Other token failures throw into the outer catch.
                    var token = SamlContext.Instance().SamlTokenProvider.GetToken(_parentWindow);
                    if (token != null)
                    {
                        message = _messager.SendReceive(new XusEssoValidate(token));
                        if (message is ErrorMessage)
                            message.GetBytes();
                    }
                    else
                    {
                        AppHandle = null;
                        _logger.Debug("User canceled certificate selection");
                        return false;
                    }
                    

                    _logger.Debug("Send: XusGetAppHandle");
                    // The cast throws if the reply is an ErrorMessage. The outer catch turns that
                    // into a false result, or rethrows it when no callback is given.
                    AppHandle = ((TextMessage) _messager.SendReceive(new XusGetAppHandle())).Text;
                    // An empty reply fails the logon even though the channel returned a text
                    // message.
                    if (String.IsNullOrEmpty(AppHandle)) 
                        throw new XWBRPCException("XusGetAppHandle: no data received");
                    
                    // The logged-on flag is set, and subscribers are told, only after the handle
                    // is stored.
                    _isLoggedOn = true;
                    ConnectionStateChanged?.Invoke(true);
                }
            }
            catch (Exception exc)
            {
                // Any failure disposes the channel. With a callback, the exception goes to it and
                // Connect returns false; without one, the exception propagates to the caller.
                _messager?.Dispose();
                if (exceptionCallback != null) exceptionCallback(exc); // swallow exc if exceptionCallback is provided as it is to be handled there
                else throw;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handler for the channel's Disconnected event. It marks the broker logged off and
        /// notifies subscribers with false.
        /// </summary>
        private void client_on_disconnected(object sender, EventArgs eventArgs)
        {
            _logger.Debug("client_on_disconnected called, inform subscribers");
            _isLoggedOn = false;
            ConnectionStateChanged?.Invoke(false);
        }

        #region IBroker members

        public bool IsConnected => _isLoggedOn;

        // used to determine whether to logout during Dispose.
        public IVbecsEndPoint VistAEndPoint => _vistAEndPoint;

        /// <summary>
        /// Close and Dispose are the same operation. Once either has run, later disposal calls do
        /// nothing until Connect opens a new session.
        /// </summary>
        public void Close()
        {
            Dispose();
        }

        ~XwbRpcBroker()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose and Close call this with true, and the finalizer calls it with false. Only the
        /// true path releases the channel and forgets the endpoint. Both paths set _disposed, so
        /// later calls return at once until Connect clears the flag.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                lock (this)
                {
                    if (disposing)
                    {
                        if (_messager != null)
                        {
                            _messager.Dispose();
                            _messager.Disconnected -= client_on_disconnected;
                            _isLoggedOn = false;
                            _messager = null;
                        }
                        // With the endpoint cleared, VistAEndPoint returns null after disposal.
                        _vistAEndPoint = null;
                    }

                    // If disposing equals false, the method has been called by the runtime
                    // from inside the finalizer and you should not reference other objects.
                    // Only unmanaged resources can be disposed.
                }
                _disposed = true;
            }
        }

        private bool _disposed;
        public void Dispose()
        {
            _logger.Debug("Dispose is called");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion // IBroker members
    }
    #region EXCEPTIONS
    /// <summary>
    /// Thrown or wrapped for non-empty segments and unauthenticated replies in the message factory,
    /// and when Connect receives an empty application handle.
    /// </summary>
    public class XWBRPCException : Exception
    {
        public XWBRPCException(string message)
            : base(message)
        {
        }
    }
    #endregion // EXCEPTIONS
}
