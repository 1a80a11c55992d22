/*
 * Pairs an accepted inbound connection with an outbound client connection.
 */
namespace VALMEBEX.WebSync.Server
{
    internal class MeshTcpLink
    {
        public MeshTcpServer Server { get; set; }
        public MeshTcpClient Client { get; set; }
    }
}
