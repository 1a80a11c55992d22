namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Defaults used when a request names no domain.
    /// </summary>
    public static class Defaults
    {
        public static readonly System.Guid DomainKey = new System.Guid("11111111-1111-1111-1111-111111111111");
        public const string DomainName = "localhost";
    }
}
