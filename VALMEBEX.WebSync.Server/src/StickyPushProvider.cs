using System;

namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// A base class from which push providers should derive, such as an ActiveMQ provider using non-segmented STOMP channels.
	/// </summary>
	public abstract class StickyPushProvider : StickyProvider
	{
		/// <summary>
		/// This method should be called by the derived provider class for any messages sent to clients on this
		/// server (ie, wherever IServerRequestHandler.ConsumeMessage has been called).  This method utalizes the
		/// cache to handle a push-style queue.
		/// </summary>
		/// <param name="message">The message that should be distributed locally.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>True if one or more local client were identified as the recipient of the message.</returns>
		protected bool DistributeMessage(Message message, Guid domainKey)
		{
			// Push providers call this when a message arrives from the queue. It returns true only
			// if a client in this server's cache received the message.
			return Cache.DistributeMessage(message, domainKey);
		}
	}
}
