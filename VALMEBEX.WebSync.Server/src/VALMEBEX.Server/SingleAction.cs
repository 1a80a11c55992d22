namespace VALMEBEX.Server
{
    /// <summary>
    /// A method that takes one argument.
    /// </summary>
    public delegate void SingleAction<T>(T arg);
}
