using gov.va.med.VBECS.Communication.Common;
using System.Text;

namespace gov.va.med.VBECS.XWBRPCBroker.Messages
{
    /// <summary>
    /// Requests the application handle. It carries one fixed literal parameter instead of a
    /// parameter list.
    /// </summary>
    public class XusGetAppHandle : BaseMessage 
    {
        private const string _rpcVersion = "0";
        private const string _rpcName = "XUS GET TOKEN";

        public override byte[] GetBytes()
        {
            // "[XWB]11", the count width and "02" form the header. The two SPack fields give the RPC
            // version and name.
            string rpcLayout = $"[XWB]11" +
                               $"{XubRpcUtils.CountWidth}" +
                               $"02" +
                               $"{XubRpcUtils.SPack(_rpcVersion)}" +
                               $"{XubRpcUtils.SPack(_rpcName)}" +
                               $"54f";

            return Encoding.ASCII.GetBytes(rpcLayout);
        }
        
    }
}
