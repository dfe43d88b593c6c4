/*
 * Builds the opening TCPConnect request as ASCII bytes and embeds the machine's first IPv4 address
 * twice. After a fixed header and a line feed come the command name and three "0"-typed
 * parameters, each packed with LPack and closed by "f": the local address, the literal "0", and
 * the local address again.
 */
using gov.va.med.VBECS.Communication.Common;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace gov.va.med.VBECS.XWBRPCBroker.Messages
{
    public class TCPConnectMessage : BaseMessage
    {
        private const char LF = '\n';

        public override byte[] GetBytes()
        {
            var localip = GetLocalIPAddress();
            // LPack puts a three-digit length in front, so an address of 11 characters is packed
            // as "011" followed by the address.
            var rpcLayout = $"[XWB]10" +
                            $"{XubRpcUtils.CountWidth}" +
                            $"04" +
                            $"{LF}" +
                            $"TCPConnect" +
                            $"5" +
                            $"0" +
                            $"{XubRpcUtils.LPack(localip)}" +
                            $"f" +
                            $"0" +
                            $"{XubRpcUtils.LPack("0")}" +
                            $"f" +
                            $"0" +
                            $"{XubRpcUtils.LPack(localip)}" +
                            $"f";

            return Encoding.ASCII.GetBytes(rpcLayout);
        }

        
        /// <summary>
        /// Returns the first IPv4 entry resolved for the local host name. It throws when the host
        /// resolves only to non-IPv4 addresses.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork))
            {
                return ip.ToString();
            }
            throw new Exception("Local IP Address Not Found!");

        }
    }
}
