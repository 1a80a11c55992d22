namespace VALMEBEX.WebSync.Server.Schema
{
}
