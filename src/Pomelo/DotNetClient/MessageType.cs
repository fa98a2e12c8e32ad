namespace Pomelo.DotNetClient
{
    /// <summary>
    /// The kind of a data message, kept in the upper bits of its flag byte.
    /// </summary>
    public enum MessageType
    {
        MSG_REQUEST = 0,
        MSG_NOTIFY = 1,
        MSG_RESPONSE = 2,
        MSG_PUSH = 3
    }
}
