using System;

namespace VALMEBEX.WebSync.Server
{
    /// <summary>
    /// Pairs a message with the domain key it belongs to and the time it was created.
    /// </summary>
    public class Envelope
    {
        #region Properties

        /// <summary>
        /// The message for the envelope.
        /// </summary>
        public Message Message { get; set; }

        /// <summary>
        /// The domain key the envelope is associated with.
        /// </summary>
        public Guid DomainKey { get; set; }

        /// <summary>
        /// The DateTime when the envelope was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        #endregion
    }
}
