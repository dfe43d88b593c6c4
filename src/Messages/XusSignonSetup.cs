/*
 * Builds the XUS SIGNON SETUP request with two fixed literal parameters: an empty string and "1".
 */
using gov.va.med.VBECS.Communication.Common;
using gov.va.med.VBECS.XWBRPCBroker.Extensions;
using System.Collections.Generic;
using System.Text;

namespace gov.va.med.VBECS.XWBRPCBroker.Messages
{
    public class XusSignonSetup : BaseMessage
    {
        private const string _rpcVersion = "0";
        private const string _rpcName = "XUS SIGNON SETUP";

        public override byte[] GetBytes()
        {
            string rpcLayout = $"[XWB]11" +
                               $"{XubRpcUtils.CountWidth}" +
                               $"02" +
                               $"{XubRpcUtils.SPack(_rpcVersion)}" +
                               $"{XubRpcUtils.SPack(_rpcName)}" +
                               $"{rpcParatemers.AggregateRpcs()}";

            return Encoding.ASCII.GetBytes(rpcLayout);
        }

        /// <summary>
        /// AggregateRpcs writes "5", then "0000f" for the empty value (LPack of an empty string
        /// yields "000"), then "00011f" for "1". Together these give "50000f00011f".
        /// </summary>
        private readonly IList<XubRpcParatemerBase> rpcParatemers = new List<XubRpcParatemerBase>()
        {
            new XubRpcParatemer(string.Empty),
            new XubRpcParatemer("1")
        };
    }
}
