using System;

namespace VALMEBEX.WebSync.Server
{
    /// <summary>
    /// Represents an internal cache.
    /// </summary>
    [Serializable]
    public class Cache : CacheBase<object>
    {
        #region Constructors

        public Cache()
            : base(new CacheAccessor<CachedClient, Guid>(),
                   new CacheAccessor<CachedBinding, string>(),
                   new CacheAccessor<CachedBinding, string>(),
                   new CacheAccessor<CachedSubscription, string>())
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Tick counts wrap around, so when lastActivity and the idle threshold are more than half
        /// the int range apart, lastActivity is shifted across the wrap before the two are
        /// compared.
        /// </summary>
        protected override bool HasIdled(int lastActivity, int allowedInactivity)
        {
            //if the difference between the lastActivity and the current idle threshold is
            //out of bounds (IE: the tick count has wrapped around) then correct it.
            var currentTickCount = this.GetCurrentTimestamp();
            var currentIdleTickCountLow = currentTickCount - allowedInactivity;
            // A gap larger than about 1073741823 ticks is taken to mean the counter wrapped
            // around, not that time really passed.
            const int possibleIdleError = int.MaxValue / 2;

            if (VALMEBEX.MathAssistant.Abs(lastActivity - currentIdleTickCountLow) > possibleIdleError)
            {
                //there must have been an overflow or underflow so correct it.
                if (lastActivity < currentIdleTickCountLow)
                {
                    //the last activity occurred in negative int space.
                    lastActivity = (int.MaxValue) + (lastActivity - int.MinValue);
                }
                else
                {
                    //the last activity occurred in positive int space.
                    lastActivity = (int.MinValue) - (int.MaxValue - lastActivity);
                }
            }

            //if the lastActivity is less than the CurrentIdle time then the client has idled out;
            //the two are compared by their wrapped difference, which holds across the wrap.
            return currentIdleTickCountLow - lastActivity >= 0;
        }

        /// <summary>
        /// Gets the current timestamp.
        /// <remarks>
        /// The metric for this timestamp depends wholly on the underlying cache implementation. Thusly the age of an
        /// item cannot be stored in object/item and instead must be agumented by the cache at the time of storage due to the
        /// fact that times are relative amongst various caching solutions.
        /// </remarks>
        /// </summary>
        /// <returns></returns>
        protected override int GetCurrentTimestamp()
        {
            // Environment.TickCount counts milliseconds and wraps to negative after about 24.9
            // days, which is why HasIdled corrects for wraparound.
            return Environment.TickCount;
        }

        public bool ClientExists(Guid clientId, Guid domainKey)
        {
            return this.Clients.Select(clientId, domainKey) != null;
        }

        #endregion
    }
}
