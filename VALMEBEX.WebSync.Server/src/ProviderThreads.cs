/*
 * Runs three kinds of background worker, each owning one background thread that loops until asked
 * to stop. HeartbeatThread registers the provider once and then calls its heartbeat on a timer.
 * PickUpAndDistributeThread repeatedly asks a sticky pull provider to pick up and distribute
 * messages. WaitThread holds queued wait requests, fetches messages for all still-connected
 * clients in one batch, answers those with messages, and answers disconnected, failed, timed-out
 * or ejected requests with a connect response. Each Shutdown sets a volatile flag and polls every
 * millisecond until its loop reports it is idle or holds no requests. Errors inside a loop step
 * are logged and the loop carries on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VALMEBEX.WebSync.Server.Configuration;
using VALMEBEX.Server;
using VALMEBEX.Server.Logger;

namespace VALMEBEX.WebSync.Server
{
	internal class HeartbeatThread
	{
		private StickyProvider Provider;
		/// <summary>
		/// Field initializers run before the constructor body, so the configured interval is
		/// captured once per instance; later configuration changes are not seen by a running
		/// thread.
		/// </summary>
		private int Interval = BaseConfig<Config, ServerConfig>.Current.Server.HeartbeatInterval;

		/// <summary>
		/// True while the loop is sleeping or has exited, so Shutdown knows no heartbeat call is in
		/// progress.
		/// </summary>
		private volatile bool Inactive;
		private volatile bool ShuttingDown;
		private Thread Thread;

		public HeartbeatThread(StickyProvider provider)
		{
			Provider = provider;

			Log.Info("Starting heartbeat thread.");

			try
			{
				// A failed registration is only logged; the heartbeat thread is still started
				// below.
				Provider._Register();
			}
			catch (Exception x)
			{
				Log.Error("Could not register.", x);
			}

			Thread = new Thread(Loop);
			Thread.IsBackground = true;
			// As a background thread it does not keep the process alive if Shutdown is never
			// called.
			Thread.Start();
		}

		/// <summary>
		/// ShuttingDown is set before waiting, so once this returns no new heartbeat call can
		/// start: a loop woken from its sleep sees the flag and exits without calling the provider
		/// again.
		/// </summary>
		internal void Shutdown()
		{
			Log.Info("Shutting down heartbeat thread.");

			ShuttingDown = true;

			while (!Inactive)
			{
				// give background thread time to finish.
				Thread.Sleep(1);
			}
		}

		private void Loop()
		{
			while (!ShuttingDown)
			{
				try
				{
					// Any exception is logged and swallowed so one failed heartbeat does not end
					// the thread.
					Provider._Heartbeat();
				}
				catch (Exception x)
				{
					Log.Error("Could not heartbeat.", x);
				}

				// Marked inactive only around the sleep, so Shutdown can return during the wait
				// instead of blocking for up to the whole interval.
				Inactive = true;

				// wake up every check interval for sticky connections.
				Thread.Sleep(Math.Max(5000, Interval));

				// Set back to false before the loop condition is read, so Shutdown keeps waiting
				// if the loop goes on to call the provider again.
				Inactive = false;
			}

			// Also set on exit so a Shutdown waiting at that moment is released.
			Inactive = true;
		}
	}

	internal class PickUpAndDistributeThread
	{
		private StickyPullProvider StickyPullProvider;
		/// <summary>
		/// Read once at construction, like the heartbeat interval.
		/// </summary>
		private int PickupAndDistributeInterval = BaseConfig<Config, ServerConfig>.Current.Server.DistributeInterval;
		
		private volatile bool Inactive;
		private volatile bool ShuttingDown;
		private Thread Thread;

		public PickUpAndDistributeThread(StickyPullProvider stickyPullProvider) 
		{
			StickyPullProvider = stickyPullProvider;

			Log.Info("Starting pickup-and-distribute thread.");

			Thread = new Thread(Loop);
			Thread.IsBackground = true;
			Thread.Start();
		}

		internal void Shutdown()
		{
			Log.Info("Shutting down pickup-and-distribute thread.");

			// Same handshake as the heartbeat thread: return as soon as the loop is between calls.
			ShuttingDown = true;

			while (!Inactive)
			{
				// give background thread time to finish.
				Thread.Sleep(1);
			}
		}

		private void Loop()
		{
			while (!ShuttingDown)
			{
				try 
				{
					StickyPullProvider.PickUpAndDistribute(); // Distribute the pulled messages accross the proper channels. 
				}
				catch (Exception x)
				{
					Log.Error("Unknown error in pickup-and-distribute thread.", x);
				}

				// Set only around the sleep, so Shutdown waits while a pickup call is running.
				Inactive = true;

				// wake up every distribute interval for new messages.
				Thread.Sleep(Math.Max(1, PickupAndDistributeInterval));

				// Cleared before the loop condition is checked again, so a call that starts after
				// waking keeps Shutdown waiting.
				Inactive = false;
			}

			Inactive = true;
		}
	}

	/// <summary>
	/// Used to maintain a background thread for message delivery.
	/// </summary>
	internal class WaitThread
	{
		private Provider Provider;
		/// <summary>
		/// Requests are added from other threads through QueueRequest and walked and removed only
		/// by this class's loop.
		/// </summary>
		private FunnelQueue<WaitRequest> RequestQueue = new FunnelQueue<WaitRequest>();
		private int DistributeInterval = BaseConfig<Config, ServerConfig>.Current.Server.DistributeInterval;
		private int Timeout = BaseConfig<Config, ServerConfig>.Current.Server.Timeout;
		/// <summary>
		/// Static, so each new instance overwrites the value used by PostProcess in every instance.
		/// </summary>
		private static int YieldAfterResponses;

		/// <summary>
		/// Refreshed at the start of each pass from the queue length; Shutdown waits on it.
		/// </summary>
		private volatile bool HasRequests;
		private volatile bool ShuttingDown;
		private volatile bool EjectRequests;
		private Thread Thread;
		/// <summary>
		/// Counts responses attempted on the wait thread; only PostProcess reads or changes it.
		/// </summary>
		private int PostProcessCounter;

		internal WaitThread(Provider provider)
		{
			Provider = provider;

			int maxThreads, maxCompletion;
			ThreadPool.GetMaxThreads(out maxThreads, out maxCompletion);
			// For 800 worker threads on 4 processors this is 800 / 4 / 10 = 20; with 16 threads on
			// 8 processors the quotient is 0 and the second argument, 1, is passed instead.
			YieldAfterResponses = MathAssistant.Max((maxThreads / Environment.ProcessorCount) / 10, 1);

			Log.Info("Starting wait thread (yield after " + YieldAfterResponses + " responses).");

			Thread = new Thread(Loop);
			Thread.IsBackground = true;
			Thread.Start();
		}

		internal void QueueRequest(WaitRequest request)
		{
			if (request == null)
			{
				return;
			}

			// The request stays queued until the loop answers it with messages or a timeout
			// response.
			RequestQueue.Add(request);
		}

		/// <summary>
		/// With ejectRequests true, the next pass answers every request that has no messages with a
		/// timeout response, which empties the queue quickly; with false, Shutdown waits until each
		/// remaining request gets messages, disconnects or times out.
		/// </summary>
		internal void Shutdown(bool ejectRequests)
		{
			Log.Info("Shutting down wait thread.");

			ShuttingDown = true;
			EjectRequests = ejectRequests;

			// Relies on the loop running and refreshing HasRequests.
			while (HasRequests)
			{
				// give background thread time to finish.
				Thread.Sleep(1);
			}
		}

		/// <summary>
		/// Timings in milliseconds from Environment.TickCount, plus counts, for one pass over the
		/// queue.
		/// </summary>
		private class Metric
		{
			public int InitializeMilliseconds { get; set; }
			public int RetrieveMessagesMilliseconds { get; set; }
			public int DeliverMessagesMilliseconds { get; set; }
			public int DeliverTimeoutsMilliseconds { get; set; }
			public int MessageResponses { get; set; }
			public int TimeoutResponses { get; set; }
			public int MessagesDelivered { get; set; }
		}

		private void Loop()
		{
			var metrics = new List<Metric>();
			int lastDumped = Environment.TickCount;

			while (true)
			{
				// When this is false nothing is processed, but the loop still sleeps and checks
				// again.
				if (RequestHandler.IsEndpoint)
				{
					try
					{
						int count = RequestQueue.Length;
						// Exit happens only when a shutdown is pending and the queue is empty, so
						// queued requests are always handled first.
						HasRequests = count > 0;

						if (!HasRequests && ShuttingDown)
						{
							// condition to break out of loop.
							break;
						}

						if (HasRequests)
						{
							var metric = new Metric();
							int ticks = Environment.TickCount;

							// remove requests with disconnected transports.
							var timedOutRequests = new List<WaitRequest>();
							FunnelQueueNode<WaitRequest> last, node;

							// setup a client references array we can query the messages.
							var clients = new List<ClientReference>(count);
							// iterate the requests.
							last = null;
							node = RequestQueue.First;
							// Only the count read above is visited, so the pass works on a fixed
							// number of nodes even if requests are queued meanwhile.
							for (int index = 0; index < count; index++)
							{
								FunnelQueueNode<WaitRequest> next = node.Next;
								WaitRequest request = node.Value;

								// if the transport disconnected, remove it and keep track of it.
								if (!request.State.Context.IsClientConnected)
								{
									timedOutRequests.Add(request);
									// The previous kept node is passed so the queue can unlink
									// this one; last only advances for nodes that stay, so it
									// always points at the surviving predecessor.
									RequestQueue.Remove(node, last);
									node = next;
									continue;
								}

								// track client into list for pickup. (doesn't fetch messages yet)
								clients.Add(new ClientReference(request.ClientId, request.SessionId, request.State.DomainKey, null, null));
									
								// keep track of last request.
								last = node;
								node = next;
							}

							// TickCount has a resolution of several milliseconds, so short phases
							// often record 0.
							metric.InitializeMilliseconds = Environment.TickCount - ticks;
							ticks = Environment.TickCount; // reset tick count before next set of actions.

							// attempt to pick up all messages for the clients given.
							ClientMessages clientMessages = Provider._PickUpMessages(clients.ToArray());

							metric.RetrieveMessagesMilliseconds = Environment.TickCount - ticks;
							ticks = Environment.TickCount; // reset tick count before next set of actions.

							int responses = 0;
							int messagesDelivered = 0;
							// The second walk restarts at First and visits clients.Count nodes,
							// relying on the kept nodes being the first ones in the queue, in the
							// same order as the clients list.
							count = clients.Count;
							last = null;
							node = RequestQueue.First;
							for (int index = 0; index < count; index++)
							{
								// iterate requests.
								FunnelQueueNode<WaitRequest> next = node.Next;
								WaitRequest request = node.Value;

								// attempt to retrieve messages for that client.
								Message[] messages = null;
								// If clientMessages is null, messages stays null and the request
								// falls through to the timeout, eject or keep branches; only a
								// failed lookup in a non-null result is treated as an error.
								if (clientMessages != null && !clientMessages.TryGetMessages(request.ClientId, out messages))
								{
									// something bad happened while picking up messages.
									timedOutRequests.Add(request);
									RequestQueue.Remove(node, last);
									node = next;
								}
								else if (messages != null && messages.Length > 0)
								{
									responses++;
									messagesDelivered += messages.Length;

									// deliver the messages.
									DeliverMessages(request, messages);

									RequestQueue.Remove(node, last);

									node = next;
								}
								else if (EjectRequests || request.IsTimedOut(Timeout))
								{
									// if timed out, add to timeout list.
									timedOutRequests.Add(request);

									// remove from request queue.
									RequestQueue.Remove(node, last);

									node = next;
								}
								else
								{
									// keep track of last request.
									last = node;
									node = next;
								}
							}

							metric.MessageResponses = responses;
							metric.MessagesDelivered = messagesDelivered;
							metric.DeliverMessagesMilliseconds = Environment.TickCount - ticks;
							ticks = Environment.TickCount; // reset tick count before next set of actions.

							// Timeouts are sent after all message deliveries, including the
							// disconnected requests collected in the first walk.
							foreach (WaitRequest request in timedOutRequests)
							{
								// deliver timeouts.
								DeliverTimeout(request);
							}

							metric.TimeoutResponses = timedOutRequests.Count;
							metric.DeliverTimeoutsMilliseconds = Environment.TickCount - ticks;

							// Passes where every value is zero are not kept, so idle passes do not
							// pull the averages down.
							if (metric.InitializeMilliseconds > 0 ||
								metric.RetrieveMessagesMilliseconds > 0 ||
								metric.DeliverMessagesMilliseconds > 0 ||
								metric.DeliverTimeoutsMilliseconds > 0 ||
								metric.MessageResponses > 0 ||
								metric.MessagesDelivered > 0 ||
								metric.TimeoutResponses > 0)
							{
								// if something happened with this metric,
								// save it for dumping.
								metrics.Add(metric);
							}
						}

						// dump metrics every 10 seconds.
						if ((Environment.TickCount - lastDumped) > 10000)
						{
							DumpMetrics(metrics);
							metrics.Clear();
							lastDumped = Environment.TickCount;
						}
					}
					catch (Exception x)
					{
						// something terrible happened in the wait thread, all requests are now lost..
						RequestQueue = new FunnelQueue<WaitRequest>();
						Log.Error("Unknown error in wait thread.", x);
					}
				}

				// wake up every distribute interval to check for new requests.
				Thread.Sleep(Math.Max(1, DistributeInterval));
			}
		}

		private void DeliverTimeout(WaitRequest request)
		{
			try
			{
				// The timeout answer is a single message built from the request's client id,
				// extensions, id and timestamp.
				request.Callback(new Message[] 
				{ 
					MessageUtility.BuildConnectResponse(
						request.ClientId, 
						true, 
						null, 
						null, 
						request.Extensions, 
						request.Id,
						request.Timestamp) 
				});
			}
			catch (Exception x)
			{
				Log.Error("Unknown error responding with timeout.", x);
			}
			finally
			{
				// Runs in finally so failed responses also count toward the yield in PostProcess.
				PostProcess();
			}
		}

		private void DeliverMessages(WaitRequest request, Message[] messages)
		{
			try
			{
				request.Callback(messages);
			}
			catch (Exception x)
			{
				Log.Error("Unknown error responding with messages.", x);
			}
			finally
			{
				// Counted even when the callback throws, matching DeliverTimeout.
				PostProcess();
			}

		}

		private void PostProcess()
		{
			PostProcessCounter++;

			// For a value of 20, the thread sleeps 1 ms after the 20th, 40th and every further
			// twentieth response; the counter resets to 0 each time.
			if (PostProcessCounter == YieldAfterResponses)
			{
				PostProcessCounter = 0;

				// yield thread to allow deliver worker threads to finish.
				Thread.Sleep(1);
			}
		}

		private static void DumpMetrics(List<Metric> metrics)
		{
			// An empty list is returned early so metrics[0] and the division by Count below are
			// safe.
			if (metrics == null || metrics.Count == 0)
			{
				return;
			}

			// Minimum, maximum and total start from the first metric, so the loop only folds in
			// the rest.
			int initializeMinimum = metrics[0].InitializeMilliseconds;
			int initializeMaximum = metrics[0].InitializeMilliseconds;
			int initializeTotal = metrics[0].InitializeMilliseconds;
			int retrieveMinimum = metrics[0].RetrieveMessagesMilliseconds;
			int retrieveMaximum = metrics[0].RetrieveMessagesMilliseconds;
			int retrieveTotal = metrics[0].RetrieveMessagesMilliseconds;
			int deliverMinimum = metrics[0].DeliverMessagesMilliseconds;
			int deliverMaximum = metrics[0].DeliverMessagesMilliseconds;
			int deliverTotal = metrics[0].DeliverMessagesMilliseconds;
			int deliverTMinimum = metrics[0].DeliverTimeoutsMilliseconds;
			int deliverTMaximum = metrics[0].DeliverTimeoutsMilliseconds;
			int deliverTTotal = metrics[0].DeliverTimeoutsMilliseconds;
			int responsesMinimum = metrics[0].MessageResponses;
			int responsesMaximum = metrics[0].MessageResponses;
			int responsesTotal = metrics[0].MessageResponses;
			int messagesMinimum = metrics[0].MessagesDelivered;
			int messagesMaximum = metrics[0].MessagesDelivered;
			int messagesTotal = metrics[0].MessagesDelivered;
			int tResponsesMinimum = metrics[0].TimeoutResponses;
			int tResponsesMaximum = metrics[0].TimeoutResponses;
			int tResponsesTotal = metrics[0].TimeoutResponses;


			if (metrics.Count > 1)
			{
				for (int index = 1; index < metrics.Count; index++)
				{
					Metric metric = metrics[index];

					// add to the totals.
					initializeTotal += metric.InitializeMilliseconds;
					retrieveTotal += metric.RetrieveMessagesMilliseconds;
					deliverTotal += metric.DeliverMessagesMilliseconds;
					deliverTTotal += metric.DeliverTimeoutsMilliseconds;
					responsesTotal += metric.MessageResponses;
					messagesTotal += metric.MessagesDelivered;
					tResponsesTotal += metric.TimeoutResponses;

					// minimum / maximum checks.
					if (metric.InitializeMilliseconds < initializeMinimum)
					{
						initializeMinimum = metric.InitializeMilliseconds;
					}
					if (metric.InitializeMilliseconds > initializeMaximum)
					{
						initializeMaximum = metric.InitializeMilliseconds;
					}
					if (metric.RetrieveMessagesMilliseconds < retrieveMinimum)
					{
						retrieveMinimum = metric.RetrieveMessagesMilliseconds;
					}
					if (metric.RetrieveMessagesMilliseconds > retrieveMaximum)
					{
						retrieveMaximum = metric.RetrieveMessagesMilliseconds;
					}
					if (metric.DeliverMessagesMilliseconds < deliverMinimum)
					{
						deliverMinimum = metric.DeliverMessagesMilliseconds;
					}
					if (metric.DeliverMessagesMilliseconds > deliverMaximum)
					{
						deliverMaximum = metric.DeliverMessagesMilliseconds;
					}
					if (metric.DeliverTimeoutsMilliseconds < deliverTMinimum)
					{
						deliverTMinimum = metric.DeliverTimeoutsMilliseconds;
					}
					if (metric.DeliverTimeoutsMilliseconds > deliverTMaximum)
					{
						deliverTMaximum = metric.DeliverTimeoutsMilliseconds;
					}
					if (metric.MessageResponses < responsesMinimum)
					{
						responsesMinimum = metric.MessageResponses;
					}
					if (metric.MessageResponses > responsesMaximum)
					{
						responsesMaximum = metric.MessageResponses;
					}
					if (metric.MessagesDelivered < messagesMinimum)
					{
						messagesMinimum = metric.MessagesDelivered;
					}
					if (metric.MessagesDelivered > messagesMaximum)
					{
						messagesMaximum = metric.MessagesDelivered;
					}
					if (metric.TimeoutResponses < tResponsesMinimum)
					{
						tResponsesMinimum = metric.TimeoutResponses;
					}
					if (metric.TimeoutResponses > tResponsesMaximum)
					{
						tResponsesMaximum = metric.TimeoutResponses;
					}
				}
			}

			// Integer division truncates: totals of 7 over 2 metrics give an average of 3.
			int initializeAverage = initializeTotal / metrics.Count;
			int retrieveAverage = retrieveTotal / metrics.Count;
			int deliverAverage = deliverTotal / metrics.Count;
			int deliverTAverage = deliverTTotal / metrics.Count;
			int responsesAverage = responsesTotal / metrics.Count;
			int messagesAverage = messagesTotal / metrics.Count;
			int tResponsesAverage = tResponsesTotal / metrics.Count;

			// The aggregates are computed anyway; only formatting and logging depend on debug
			// being enabled.
			if (Log.IsDebugEnabled)
			{
				// Each value is left-aligned in a six-character column so the rows line up in the
				// log.
				string dump =
					string.Format("Wait Thread Metrics: {0}\r\n", metrics.Count) +
					string.Format("Initialize:          Min {0}  Max {1}  Avg {2}\r\n", initializeMinimum.ToString().PadRight(6), initializeMaximum.ToString().PadRight(6), initializeAverage.ToString().PadRight(6)) +
					string.Format("Retrieve Messages:   Min {0}  Max {1}  Avg {2}\r\n", retrieveMinimum.ToString().PadRight(6), retrieveMaximum.ToString().PadRight(6), retrieveAverage.ToString().PadRight(6)) +
					string.Format("Deliver Messages:    Min {0}  Max {1}  Avg {2}\r\n", deliverMinimum.ToString().PadRight(6), deliverMaximum.ToString().PadRight(6), deliverAverage.ToString().PadRight(6)) +
					string.Format("Deliver Timeouts:    Min {0}  Max {1}  Avg {2}\r\n", deliverTMinimum.ToString().PadRight(6), deliverTMaximum.ToString().PadRight(6), deliverTAverage.ToString().PadRight(6)) +
					string.Format("Message Responses:   Min {0}  Max {1}  Avg {2}\r\n", responsesMinimum.ToString().PadRight(6), responsesMaximum.ToString().PadRight(6), responsesAverage.ToString().PadRight(6)) +
					string.Format("Messages Delivered:  Min {0}  Max {1}  Avg {2}\r\n", messagesMinimum.ToString().PadRight(6), messagesMaximum.ToString().PadRight(6), messagesAverage.ToString().PadRight(6)) +
					string.Format("Timeout Responses:   Min {0}  Max {1}  Avg {2}", tResponsesMinimum.ToString().PadRight(6), tResponsesMaximum.ToString().PadRight(6), tResponsesAverage.ToString().PadRight(6));

				Log.Debug(dump);
			}
		}
	}
}
