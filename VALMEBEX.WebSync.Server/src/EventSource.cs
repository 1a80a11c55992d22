/*
 * Names what raised an event: Client, Publisher, Server or Idler.
 */
namespace VALMEBEX.WebSync.Server {

    public enum EventSource {
        Client = 0,
        Publisher = 1,
        Server = 2,
        Idler = 3
    }
}
