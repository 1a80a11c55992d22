namespace VALMEBEX.WebSync
{
    /// <summary>
    /// What a client should do after a reply (Bayeux advice "reconnect").
    /// </summary>
    public enum Reconnect
    {
        Retry,
        Handshake,
        None
    }

    /// <summary>
    /// The ways a client can hold its connection open.
    /// </summary>
    public enum ConnectionType
    {
        LongPolling,
        Streaming,
        WebSocket
    }

    /// <summary>
    /// The kind of a message, taken from its channel. Connect is a /meta/connect request, and
    /// Stream is what /meta/connect gives back: its reply and the messages it delivers.
    /// </summary>
    public enum MessageType
    {
        Handshake,
        Connect,
        Disconnect,
        Bind,
        Unbind,
        Subscribe,
        Unsubscribe,
        Publish,
        Notify,
        Service,
        Stream
    }
}
