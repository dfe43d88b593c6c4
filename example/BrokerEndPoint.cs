/*
 * Carries a broker server's address and port and turns them into an IPEndPoint for connecting; the
 * address must be a literal IP, because IPAddress.Parse does no name lookup.
 */
using gov.va.med.vbecs.Common.Interfaces;
using System.Net;

namespace Example
{
    /// <summary>
    /// A broker server's IP address and port.
    /// </summary>
    public class BrokerEndPoint : IVbecsEndPoint
    {
        public BrokerEndPoint(string address, int portNumber)
        {
            Address = address;
            PortNumber = portNumber;
        }

        public string Address { get; }
        public int PortNumber { get; }

        public IPEndPoint GetConnectionEndPoint()
        {
            return new IPEndPoint(IPAddress.Parse(Address), PortNumber);
        }
    }
}
