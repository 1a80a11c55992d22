/*
 * Sends a heartbeat through a StickyProvider on a background thread, once per configured interval,
 * from construction until Shutdown. The caller and the loop share two volatile flags: ShuttingDown
 * asks the loop to stop, and Inactive tells Shutdown that the loop is outside a heartbeat call.
 */
using System.Threading;

namespace VALMEBEX.WebSync.Server.Providers.Threads
{
    internal class HeartbeatThread
    {
        private StickyProvider StickyProvider;

        private int HeartbeatInterval = Config.Current.Server.HeartbeatInterval;

        /// <summary>
        /// Inactive is true while the loop sleeps or after it exits, so Shutdown can return between
        /// heartbeats.
        /// </summary>
        private volatile bool Inactive = false;
        private volatile bool ShuttingDown = false;

        //My thread
        private Thread Thread;

        public HeartbeatThread(StickyProvider stickyProvider)
        {
            StickyProvider = stickyProvider;

            Log.Info("Starting heartbeat thread.");

            Thread = new Thread(Loop);
            // A background thread does not keep the process alive.
            Thread.IsBackground = true;
            Thread.Start();
        }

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
                // Failures are logged and the loop keeps going, so one failed heartbeat does not
                // stop later ones.
                try
                {
                    //Send heartbeat to StickyProvider
                    StickyProvider.Heartbeat();
                }
                catch (System.Exception exception)
                {
                    Log.Error("Could not heartbeat.", exception);
                }

                Inactive = true;
                Thread.Sleep(HeartbeatInterval);
                Inactive = false;
            }

            Inactive = true;
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(HeartbeatThread));
    }
}
