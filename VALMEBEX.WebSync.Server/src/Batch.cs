using System;

namespace VALMEBEX.WebSync.Server
{
    /// <summary>Batch info.</summary>
    public class Batch
    {
        #region Properties

        /// <summary>Gets the index.</summary>
        public int Index { get; internal set; }

        /// <summary>Gets the length (size of batch).</summary>
        public int Length { get; internal set; }

        /// <summary>Gets whether this is the start of the batch (index is 0).</summary>
        public bool IsStart { get { return Index == 0; } }

        /// <summary>Gets whether this is the end of the batch (index is last index).</summary>
        public bool IsEnd { get { return Index == Length - 1; } }

        /// <summary>Gets or sets the tag.</summary>
        public object Tag { get; set; }

        #endregion Properties
    }
}
