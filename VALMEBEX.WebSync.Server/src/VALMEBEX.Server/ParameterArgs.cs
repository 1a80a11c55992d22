using System.Collections.Specialized;

namespace VALMEBEX.Server
{
    /// <summary>
    /// Arguments that carry named parameters.
    /// </summary>
    public class ParameterArgs
    {
        public virtual NameValueCollection Parameters { get; set; }
    }
}
