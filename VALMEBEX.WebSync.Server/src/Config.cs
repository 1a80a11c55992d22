/*
 * Closes the generic base configuration over itself and ServerConfig, adding no members.
 */
using VALMEBEX.WebSync.Server.Configuration;

namespace VALMEBEX.WebSync.Server
{
    public class Config : VALMEBEX.Server.BaseConfig<VALMEBEX.WebSync.Server.Config, VALMEBEX.WebSync.Server.Configuration.ServerConfig>
    {
    
    }
}
