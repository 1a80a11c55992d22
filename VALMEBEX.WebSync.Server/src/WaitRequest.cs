/*
 * Holds one pending wait for a client session: its ids, state, extensions, request id, timestamp
 * and the callback that receives messages. Its creation time is recorded so IsTimedOut can check
 * it against a cutoff.
 */
namespace VALMEBEX.WebSync.Server {

    using System;

    internal class WaitRequest : Extensible {

        #region Constructors

        internal WaitRequest(Guid clientId, Guid sessionId, State state, Extensions extensions, String id, DateTime timestamp, Action<Message[]> callback) {
            this.ClientId = clientId;
            this.SessionId = sessionId;
            // Taken from the UTC clock, not from the timestamp argument, so the timeout counts
            // time spent waiting here.
            this.DateTimeAdded = DateTime.UtcNow;
            this.State = state;
            this.Extensions = extensions;
            this.Id = id;
            this.Timestamp = timestamp;
            this.Callback = callback;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// The timeout is in milliseconds: with 30000 and an object added 31 s ago it returns true;
        /// at exactly 30 s the ticks are equal and it returns false.
        /// </summary>
        internal Boolean IsTimedOut(Int32 timeout) {
            Int64 cutoffTicks = DateTime.UtcNow.AddMilliseconds(-timeout).Ticks;
            return this.DateTimeAdded.Ticks < cutoffTicks;
        }

        #endregion


        #region Properties

        internal Guid ClientId {
            get;
            private set;
        }

        internal Guid SessionId {
            get;
            private set;
        }

        internal DateTime DateTimeAdded {
            get;
            private set;
        }

        internal State State {
            get;
            private set;
        }

        internal Action<Message[]> Callback {
            get;
            private set;
        }

        internal String Id {
            get;
            private set;
        }

        internal DateTime Timestamp {
            get;
            private set;
        }

        #endregion

    }
}
