/*
 * Internal request kinds numbered 0 to 9, from Handshake through Service.
 */
namespace VALMEBEX.WebSync.Server {
    internal enum RequestType {
        Handshake = 0,
        Connect = 1,
        Disconnect = 2,
        Bind = 3,
        Unbind = 4,
        Subscribe = 5,
        Unsubscribe = 6,
        Publish = 7,
        Notify = 8,
        Service = 9
    }
}
