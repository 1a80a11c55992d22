namespace VALMEBEX
{
    /// <summary>
    /// Integer helpers that never throw on overflow.
    /// </summary>
    public static class MathAssistant
    {
        /// <summary>
        /// Gets the absolute value; int.MinValue, which has no positive counterpart, is returned unchanged.
        /// </summary>
        public static int Abs(int value)
        {
            return unchecked(value < 0 ? -value : value);
        }

        /// <summary>
        /// Gets the larger of two values.
        /// </summary>
        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }
    }
}
