<%@ Application Language="C#" %>
<script runat="server">
    // The routes an application adds at start, for tests/site.sh.
    void Application_Start(object sender, EventArgs e)
    {
        VALMEBEX.WebSync.Server.WebSyncServer.AddRoute("routes/plain");
        VALMEBEX.WebSync.Server.WebSyncServer.AddSessionRoute("routes/session");
        VALMEBEX.WebSync.Server.WebSyncServer.AddExclusiveSessionRoute("routes/exclusive");
    }
</script>
