namespace VALMEBEX.Server
{
    /// <summary>
    /// The access to the ASP.NET session that a handler holds while it runs.
    /// </summary>
    public enum SessionAccessLevel
    {
        None,
        Read,
        Exclusive
    }
}
