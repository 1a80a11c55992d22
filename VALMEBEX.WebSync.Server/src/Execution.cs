/*
 * Two execution modes; the event attribute defaults to Normal.
 */
namespace VALMEBEX.WebSync.Server {
    public enum Execution {
        FireAndForget = 1,
        Normal = 2
    }
}
