using System;

namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// Defines a sticky provider with the ability to pick up and distribute messages.
	/// </summary>
	public abstract class StickyPullProvider : StickyProvider
	{
		#region Members
		/// <summary>
		/// Created lazily on the first client connect; stays null if initialization throws.
		/// </summary>
		private PickUpAndDistributeThread PickupAndDistributeThread;

		private object PullClientSupportLock = new object();
		/// <summary>
		/// Volatile so the unlocked first check sees a true written by another thread under the
		/// lock.
		/// </summary>
		private volatile bool PullClientSupportInitialized = false;
		#endregion

		#region Methods

		/// <summary>
		/// Picks up a batch of messages intended for the client side of this server.
		/// </summary>
		/// <param name="serverId">The identifier of this server.</param>
		/// <returns>
		/// Returns a batch of undelivered messages intended for the client side of
		/// this server.
		/// </returns>
		/// <remarks>
		/// The recommended implementation (for integrity sensitive messages) would: Start
		/// a transaction, lock and update the top N rows that have expired to a
		/// not-expired state, commit the transaction.
		/// </remarks>
		public abstract Envelope[] PickUpMessages(Guid serverId);

		private void InitializePullClientSupport()
		{
			this.PickupAndDistributeThread = new PickUpAndDistributeThread(this);
		}

		/// <summary>
		/// Called when the provider needs to cleanup resources.
		/// </summary>
		internal override void _Shutdown()
		{
			// The thread exists only after a client has connected, so shutdown before that skips
			// it.
			if (this.PickupAndDistributeThread != null)
			{
				this.PickupAndDistributeThread.Shutdown();
			}
			base._Shutdown();
		}

		internal override bool _ConnectClient(Guid domainKey, out Guid clientId, out Guid sessionId)
		{
			bool result = base._ConnectClient(domainKey, out clientId, out sessionId);

			// Double-checked locking: the cheap unlocked test avoids taking the lock on every
			// connect once setup has run.
			if (this.PullClientSupportInitialized == false)
			{
				lock (this.PullClientSupportLock)
				{
					if (this.PullClientSupportInitialized == false)
					{
						try
						{
							InitializePullClientSupport();
							// Set only when initialization succeeded, so a failed setup is attempted
							// again on the next connect.
							this.PullClientSupportInitialized = true;
						}
						catch (Exception ex)
						{
							VALMEBEX.Server.Logger.Log.Error("Could not initialize sticky-pull client support.", ex);
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Picks up and distributes a batch of messages intended for the client side of this server.
		/// </summary>
		/// <remarks>
		/// The recommended implementation (for integrity sensitive messages) would: Start
		/// a transaction, lock and update the top N rows that have expired to a
		/// not-expired state, commit the transaction and, if messages were picked up,
		/// distribute it.
		/// </remarks>
		internal void PickUpAndDistribute()
		{
			Envelope[] envelopes = null;
			try
			{
				envelopes = PickUpMessages(this.ServerId);
			}
			catch (Exception ex)
			{
				// A failed pickup is logged and this round distributes nothing; no retry happens
				// here.
				VALMEBEX.Server.Logger.Log.Error("Could not pickup messages.", ex);
				return;
			}

			// A null batch means nothing to deliver; an empty array simply skips the loop.
			if (envelopes == null)
			{
				return;
			}

			foreach (Envelope envelope in envelopes)
			{
				this.Cache.DistributeMessage(envelope.Message, envelope.DomainKey);
			}
		}
		#endregion
	}
}
