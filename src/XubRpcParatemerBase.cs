/*
 * Common base for RPC parameters. GetString returns each parameter's encoded wire form.
 */
namespace gov.va.med.VBECS.XWBRPCBroker
{
    public abstract class XubRpcParatemerBase
    {

        public abstract string GetString();
    }
}
