/*
 * Builds the XUS ESSO VALIDATE request, which carries a token as a single global-style parameter.
 * The header and SPack fields match the other XUS messages. The parameter section comes from
 * AggregateRpcs, so the token is split into chunks of up to 200 characters.
 */
using gov.va.med.VBECS.Communication.Common;
using gov.va.med.VBECS.XWBRPCBroker.Extensions;
using System.Collections.Generic;
using System.Text;

namespace gov.va.med.VBECS.XWBRPCBroker.Messages
{
    public class XusEssoValidate : BaseMessage
    {
        private const string _rpcVersion = "0";
        private const string _rpcName = "XUS ESSO VALIDATE";
        private readonly IList<XubRpcParatemerBase> rpcParatemers;

        public XusEssoValidate(string token)
        {
            rpcParatemers = new List<XubRpcParatemerBase>() {new XubRpcGlobalParatemer(token)};
        }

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
    }



}
