/*
 * Encodes a plain RPC parameter as "0", the LPack-ed value and "f", so "1" becomes "00011f". A
 * null value becomes "4f".
 */
namespace gov.va.med.VBECS.XWBRPCBroker
{
    internal class XubRpcParatemer : XubRpcParatemerBase
    {
        private readonly string _innerValue;

        public XubRpcParatemer(string innerValue)
        {
            _innerValue = innerValue;
        }

        public override string GetString()
        {
            if (_innerValue == null)
                return "4f";

            return "0" + XubRpcUtils.LPack(_innerValue) + "f";
        }
    }
}
