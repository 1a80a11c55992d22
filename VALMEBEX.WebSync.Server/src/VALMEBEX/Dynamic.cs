using System;

namespace VALMEBEX
{
    /// <summary>
    /// Base class for objects that applications may extend with their own members.
    /// </summary>
    [Serializable]
    public class Dynamic
    {
    }
}
