using System;

namespace VALMEBEX.WebSync.Server.Utilities
{
    /// <summary>
    /// Thrown when an event method does not have the required signature.
    /// </summary>
    public class SignatureException : Exception
    {
        public SignatureException(string message) : base(message) { }
    }
}
