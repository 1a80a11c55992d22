<%@ WebHandler Language="C#" Class="Relay" %>
using System.Web;
using VALMEBEX.WebSync.Server;

// An application handler that relays a client's batch to the site named by the query's "to", for
// tests/site.sh. Its hooks mark what passes through them.
public class Relay : IHttpHandler
{
    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        new WebSyncProxy
        {
            OnRequest = e => e.SetExtensionValueJson("viaRelay", "true"),
            OnResponse = e => e.SetExtensionValueJson("relayed", "true")
        }.Route(context, context.Request.QueryString["to"]);
    }
}
