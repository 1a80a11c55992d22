namespace VALMEBEX.WebSync.Server {
    /// <summary>
    /// Called when shutdown is detected.
    /// </summary>
    internal delegate void ShutdownMonitorShutdown();
}
