using gov.va.med.VBECS.Communication.Common;
using System;

namespace gov.va.med.VBECS.Communication.Channels
{
    /// <summary>
    /// Keeps an open connection alive by sending messages through the given send action.
    /// </summary>
    public interface IPinger
    {
        void Start(Action<IMessage> send);
        void Stop();
    }

    /// <summary>
    /// A pinger that sends nothing, for servers that keep idle connections open.
    /// </summary>
    public class MockPinger : IPinger
    {
        public void Start(Action<IMessage> send)
        {
        }

        public void Stop()
        {
        }
    }
}
