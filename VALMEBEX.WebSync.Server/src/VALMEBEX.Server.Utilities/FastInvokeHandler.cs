namespace VALMEBEX.Server.Utilities
{
    /// <summary>
    /// Calls a method on a target with an argument array.
    /// </summary>
    public delegate object FastInvokeHandler(object target, object[] parameters);
}
