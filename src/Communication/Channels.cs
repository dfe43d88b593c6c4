namespace gov.va.med.VBECS.Communication.Channels
{
    /// <summary>
    /// A kind of keep-alive, which a client names by its type argument.
    /// </summary>
    public interface IPinger
    {
    }

    /// <summary>
    /// A pinger that sends nothing, for servers that keep idle connections open.
    /// </summary>
    public class MockPinger : IPinger
    {
    }
}
