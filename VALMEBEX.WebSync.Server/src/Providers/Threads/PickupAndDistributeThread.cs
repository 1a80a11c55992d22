/*
 * Runs PickupAndDistribute on a StickyPullProvider on a background thread, pausing between passes,
 * until Shutdown is called. The caller sets the volatile ShuttingDown flag, and the loop raises
 * Inactive whenever it is not inside a pickup call. Shutdown polls every millisecond until it sees
 * Inactive.
 */
using System.Threading;

namespace VALMEBEX.WebSync.Server.Providers.Threads
{
    internal class PickupAndDistributeThread
    {
        private StickyPullProvider StickyPullProvider;

        private int PickupAndDistributeInterval = Config.Current.Server.DistributeInterval;

        private volatile bool Inactive = false;
        private volatile bool ShuttingDown = false;

        //My thread
        private Thread Thread;

        public PickupAndDistributeThread(StickyPullProvider stickyPullProvider)
        {
            StickyPullProvider = stickyPullProvider;

            Log.Info("Starting pickup-and-distribute thread.");

            Thread = new Thread(Loop);
            Thread.IsBackground = true;
            Thread.Start();
        }

        /// <summary>
        /// Returns once the loop is sleeping or has finished, so a pickup already in progress
        /// completes first.
        /// </summary>
        internal void Shutdown()
        {
            //Tell thread to shut down
            ShuttingDown = true;

            //Wait for thread to die
            while (!Inactive)
            {
                Thread.Sleep(1);
            }
        }

        private void Loop()
        {
            while (!ShuttingDown)
            {
                // Any exception is logged and swallowed, so the loop still runs at the next
                // interval.
                try
                {
                    StickyPullProvider.PickupAndDistribute();
                }
                catch (System.Exception exception)
                {
                    Log.Error("Unknown error in pickup-and-distribute thread.", exception);
                }

                Inactive = true;
                // The pause starts after a pass ends, so passes begin interval plus pass time
                // apart: a 100 ms interval with a 30 ms pass gives 130 ms spacing.
                Thread.Sleep(PickupAndDistributeInterval);
                Inactive = false;
            }

            Inactive = true;
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(PickupAndDistributeThread));
    }
}
