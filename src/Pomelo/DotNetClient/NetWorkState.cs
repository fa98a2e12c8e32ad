namespace Pomelo.DotNetClient
{
    /// <summary>
    /// Connection states reported by PomeloClient.NetWorkStateChangedEvent.
    /// </summary>
    public enum NetWorkState
    {
        /// <summary>Closed by disconnect().</summary>
        CLOSED,
        CONNECTING,
        CONNECTED,
        /// <summary>The server closed the connection.</summary>
        DISCONNECTED,
        /// <summary>No heartbeat or connect answer in time.</summary>
        TIMEOUT,
        /// <summary>The socket, the SSL check or the handshake failed.</summary>
        ERROR,
        /// <summary>The server sent a kick; the data carries its reason.</summary>
        KICKED
    }
}
