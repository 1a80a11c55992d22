/*
 * Runs a background loop that asks the provider to disconnect clients idle longer than the allowed
 * inactivity and raises a forced-disconnect event, attributed to the idler, for each client it
 * returns. A pass runs only while RequestHandler.IsEndpoint is set, and errors are logged without
 * stopping the loop. Shutdown sets a flag, then spins until the loop marks itself inactive.
 */
using System;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using VALMEBEX.Server;
using Logger = VALMEBEX.Server.Logger;
using System.Collections.Concurrent;
using VALMEBEX.WebSync.Server.Configuration;

namespace VALMEBEX.WebSync.Server
{
	//------------------------------------------------------------------------------------
	// IdleThread

	/// <summary>
	/// The idle thread used to disconnect idle clients.
	/// </summary>
	internal class IdleThread
	{
		private Provider Provider;
		private volatile bool Inactive;
		private volatile bool ShuttingDown;
		private Thread Thread;

		private int Interval = BaseConfig<Config, ServerConfig>.Current.Server.LatencyBuffer;
		/// <summary>
		/// Timeout, ReconnectInterval and LatencyBuffer are summed, e.g. 30000 + 1000 + 2000 gives
		/// 33000.
		/// </summary>
		private int AllowedInactivity = BaseConfig<Config, ServerConfig>.Current.Server.Timeout +
									BaseConfig<Config, ServerConfig>.Current.Server.ReconnectInterval +
									   BaseConfig<Config, ServerConfig>.Current.Server.LatencyBuffer;

		/// <summary>
		/// Starts the idle thread for the given provider.
		/// </summary>
		public IdleThread(Provider provider)
		{
			this.Provider = provider;
			Logger.Log.Info("Starting idle thread.");
			this.Thread = new Thread(this.Loop);
			// A background thread does not keep the process alive on exit.
			this.Thread.IsBackground = true;
			this.Thread.Start();
		}

		internal void Shutdown()
		{
			Logger.Log.Info("Shutting down idle thread.");
			this.ShuttingDown = true;
			// Inactive is true only while sleeping or after the loop exits, so this returns
			// between passes.
			while (!this.Inactive) { Thread.Sleep(1); }
		}

		private void Loop()
		{
			while (!ShuttingDown)
			{
				if (RequestHandler.IsEndpoint) {
					try
					{
						ClientReference[] clients = this.Provider._DisconnectIdleClients(AllowedInactivity);
						if (clients != null)
						{
							foreach (ClientReference client in clients) {
								RequestManager.RaiseForcedDisconnect(new WebSyncClientReference(client), EventSource.Idler);
							}
						}
					}
					catch (Exception ex)
					{
						Logger.Log.Error("Unknown error in idle thread.", ex);
					}
				}

				Inactive = true;
				// Waits at least 1000, e.g. an Interval of 500 still sleeps 1000.
				Thread.Sleep(Math.Max(1000, this.Interval));
				Inactive = false;
			}
			Inactive = true;
		}
	}
}
