using System;
using System.Net;

namespace gov.va.med.vbecs.Common.Interfaces
{
    /// <summary>
    /// Reports a connection state change: true when signed on, false when disconnected.
    /// </summary>
    public delegate void UpdateStatusEventHandler(bool status);

    /// <summary>
    /// A session with a server.
    /// </summary>
    public interface IBroker : IDisposable
    {
        bool IsConnected { get; }
        IVbecsEndPoint VistAEndPoint { get; }
        void Close();
    }

    /// <summary>
    /// Where a broker connects: the server's address and port.
    /// </summary>
    public interface IVbecsEndPoint
    {
        string Address { get; }
        int PortNumber { get; }
        IPEndPoint GetConnectionEndPoint();
    }
}
