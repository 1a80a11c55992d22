namespace VALMEBEX.WebSync.Server.Utilities
{
    /// <summary>
    /// Which assemblies are searched for event methods.
    /// </summary>
    public enum TargetedScan
    {
        /// <summary>Every type of every loaded assembly.</summary>
        Off,
        /// <summary>Only the types that an assembly names with [assembly: WebSyncMethodContainer].</summary>
        On,
        /// <summary>Every type, skipping the product's, log4net's and Microsoft's assemblies.</summary>
        On_and_AutoOff
    }
}
