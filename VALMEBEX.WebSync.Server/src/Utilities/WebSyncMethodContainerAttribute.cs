using System;

namespace VALMEBEX.WebSync.Server.Utilities
{
    /// <summary>
    /// Names a type of the assembly that holds event methods, for the targeted scan.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class WebSyncMethodContainerAttribute : Attribute
    {
        public WebSyncMethodContainerAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }
    }
}
