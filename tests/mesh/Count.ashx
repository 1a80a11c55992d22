<%@ WebHandler Language="C#" Class="Count" %>
using System.Web;
using VALMEBEX.WebSync.Server;

// Answers the server's global client count and client list length, for tests/mesh.sh.
public class Count : IHttpHandler
{
    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        context.Response.Write(WebSyncServer.GetClientCount() + " " + WebSyncServer.GetClients().Length);
    }
}
