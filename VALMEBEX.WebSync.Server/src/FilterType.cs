/*
 * Kinds of filter string an event attribute can carry.
 */
namespace VALMEBEX.WebSync.Server {
    public enum FilterType {
        Template = 0,
        Regex = 1,
        None = 2
    }
}
