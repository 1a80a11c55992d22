/*
 * Routes a sync request to another URL and returns that endpoint's answer. CORS headers are added
 * first, and OPTIONS requests stop there. A "pmf" query returns a frame page, and a GET with no
 * JSON returns a default page. Otherwise the batch is parsed into messages and OnRequest is raised
 * once per message with a Before event type. The batch is then posted as JSON to the target, and
 * the target's reply is parsed the same way. OnResponse is raised with After event types, and both
 * sets of messages are written back. AbsolutizeUrl resolves a relative target against the current
 * request.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using VALMEBEX.Server;

namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// Supports routing of HTTP requests.
	/// </summary>
	public class WebSyncProxy
	{
		/// <summary>
		/// Occurs when an incoming batch is detected during a request to the specified request address.
		/// </summary>
		public SingleAction<WebSyncEventArgs> OnRequest;

		/// <summary>
		/// Occurs when an outgoing batch is detected during a request to the specified request address.
		/// </summary>
		public SingleAction<WebSyncEventArgs> OnResponse;

		/// <summary>
		/// Routes the specified context to the specified request URL.
		/// </summary>
		/// <param name="context">The HTTP request context.</param>
		/// <param name="requestUrl">The request URL.</param>
		public void Route(HttpContext context, string requestUrl) { Route(new HttpContextWrapper(context), requestUrl); }

		/// <summary>
		/// Routes the specified context to the specified request URL.
		/// </summary>
		/// <param name="context">The HTTP request context.</param>
		/// <param name="requestUrl">The request URL.</param>
		public void Route(HttpContextBase context, string requestUrl)
		{
			// The argument checks throw a plain Exception before anything is written to the
			// response.
			if (context == null)
			{
				throw new Exception("context cannot be null.");
			}
			if (requestUrl == null)
			{
				throw new Exception("requestUrl cannot be null.");
			}

			// CORS headers are added before the OPTIONS check, so a preflight answer already
			// carries them when the method returns early.
			if (CrossOriginResourceSharing.RequiresCORSHeaders(context))
			{
				CrossOriginResourceSharing.AddCORSHeaders(context);
			}

			if (context.Request.HttpMethod == "OPTIONS")
			{
				// Sometimes browsers send an OPTIONS request asking for CORS
				// headers to be returned. Since we already add the response
				// headers, we can just return here.
				return;
			}

			// A query of type=pmf returns the PostMessage frame as HTML. No body is parsed and
			// nothing is proxied.
			if (context.Request.QueryString["type"] == "pmf")
			{
				context.Response.ContentType = "text/html";
				context.Response.BinaryWrite(Encoding.UTF8.GetBytes(VALMEBEX.Server.PostMessage.Frame));
			}
			else
			{
				// Parsing, both event loops and the forwarded call all run inside this try. Any
				// exception ends in the single error reply written by the catch block.
				try
				{
					byte[] requestData;
					string requestJson;
					NetworkParser.GetRequestContent(context.Request, out requestData, out requestJson);

					// A GET with no JSON content has no batch, so a default page is returned
					// instead of proxying.
					if (context.Request.HttpMethod == "GET" && string.IsNullOrEmpty(requestJson))
					{
						string responseBody = "";
						try
						{
							// If the custom default handler throws, the built-in default page is
							// used instead. A null body still sends an empty text/html response.
							responseBody = RequestHandler.DefaultResponseHandler(context);
						}
						catch (Exception)
						{
							responseBody = RequestHandler.GetDefaultResponse(context);
						}

						context.Response.ContentType = "text/html";
						if (responseBody != null)
						{
							context.Response.BinaryWrite(Encoding.UTF8.GetBytes(responseBody));
						}
					}
					else
					{
						// These headers supply both the domain key and the domain name for the
						// event arguments.
						NameValueCollection requestHeaders = CallbackPolling.GetHeaders(context);
						WebSyncContext webSyncContext = new WebSyncContext(new WebSyncHttpContext(context));
						Guid domainKey = webSyncContext.GetDomainKey(requestHeaders);
						string domainName = webSyncContext.GetDomainName(requestHeaders);

						Message[] requestMessages;
						Publication[] requestPublications;
						Notification[] requestNotifications;
						// A body that cannot be parsed gets a deserialization-failure message, and
						// nothing is forwarded.
						if (!RequestParser.DeserializeMessages(requestJson, requestData, out requestMessages, out requestPublications, out requestNotifications))
						{
							ResponseWriter.WriteMessages(context, null, new Message[] { MessageUtility.BuildDeserializationFailureResponse() });
							return;
						}
						// If the body parsed but held no messages, publications or notifications,
						// the client gets an empty-request reply.
						if (requestMessages == null && requestPublications == null && requestNotifications == null)
						{
							ResponseWriter.WriteMessages(context, null, new Message[] { MessageUtility.BuildEmptyRequestResponse() });
							return;
						}

						// Source stays Client only for raw messages. Publications or notifications
						// mark the batch as coming from a Publisher, and publications win when
						// both are present.
						EventSource eventSource = EventSource.Client;
						if (requestMessages == null)
						{
							eventSource = EventSource.Publisher;

							if (requestPublications != null)
							{
								requestMessages = Publication.ToMessages(requestPublications);
							}
							else if (requestNotifications != null)
							{
								requestMessages = Notification.ToMessages(requestNotifications);
							}
						}

						// A single arguments object serves every message in both loops. Its info
						// properties are never cleared, so only the one matching the current
						// EventType refers to the current message.
						WebSyncEventArgs webSyncArgs = new WebSyncEventArgs() { DomainKey = domainKey, DomainName = domainName, Context = webSyncContext, RequestHeaders = requestHeaders, Source = eventSource, Forced = false };
						if (OnRequest != null)
						{
							// Index is zero-based and advances after each handler call. For
							// example, three messages are seen with indexes 0, 1 and 2, each with
							// Length 3.
							webSyncArgs.Batch = new Batch() { Index = 0, Length = requestMessages.Length };
							foreach (Message message in requestMessages)
							{
								webSyncArgs.Message = message;
								// The checks run in order and the first match wins. A message that
								// matches none keeps the EventType left by the previous message.
								if (message.IsConnect())
								{
									webSyncArgs.EventType = EventType.BeforeConnect;
								}
								else if (message.IsDisconnect())
								{
									webSyncArgs.EventType = EventType.BeforeDisconnect;
								}
								else if (message.IsBind())
								{
									webSyncArgs.EventType = EventType.BeforeBind;
									webSyncArgs.BindInfo = new BindInfo(message);
								}
								else if (message.IsUnbind())
								{
									webSyncArgs.EventType = EventType.BeforeUnbind;
									// Info objects such as UnbindInfo read and write the message's
									// own properties. Edits made by a handler therefore change the
									// message that is serialized and forwarded below.
									webSyncArgs.UnbindInfo = new UnbindInfo(message);
								}
								else if (message.IsSubscribe())
								{
									webSyncArgs.EventType = EventType.BeforeSubscribe;
									webSyncArgs.SubscribeInfo = new SubscribeInfo(message);
								}
								else if (message.IsUnsubscribe())
								{
									webSyncArgs.EventType = EventType.BeforeUnsubscribe;
									webSyncArgs.UnsubscribeInfo = new UnsubscribeInfo(message);
								}
								else if (message.IsPublish())
								{
									webSyncArgs.EventType = EventType.BeforePublish;
									webSyncArgs.PublishInfo = new PublishInfo(message);
								}
								else if (message.IsNotify())
								{
									webSyncArgs.EventType = EventType.BeforeNotify;
									webSyncArgs.NotifyInfo = new NotifyInfo(message);
								}
								else if (message.IsService())
								{
									webSyncArgs.EventType = EventType.BeforeService;
									webSyncArgs.ServiceInfo = new ServiceInfo(message);
								}
								else if (message.IsStream())
								{
									webSyncArgs.EventType = EventType.BeforeStream;
									webSyncArgs.StreamInfo = new StreamInfo(message);
								}
								OnRequest(webSyncArgs);

								webSyncArgs.Batch.Index++;
							}
						}

						// A relative requestUrl is resolved against the incoming request's URL
						// before the request is created.
						HttpWebRequest webRequest = WebRequest.Create(AbsolutizeUrl(context.Request, requestUrl)) as HttpWebRequest;
						Proxy.CopyRequest(context.Request, webRequest);
						// These settings come after CopyRequest, so they override whatever was
						// copied. The target always receives a JSON POST, whatever the incoming
						// method was.
						webRequest.Method = "POST";
						webRequest.ContentType = "application/json";
						// The domain key is read from the event arguments, so a value changed by
						// an OnRequest handler is the one sent.
						webRequest.Headers["X-VALMEBEX-DomainKey"] = webSyncArgs.DomainKey.ToString();

						// The batch is serialized only after OnRequest has run, so handler changes
						// to the messages are included.
						Proxy.SendRequestData(Encoding.UTF8.GetBytes(Message.ToJsonMultiple(requestMessages)), webRequest);

						byte[] outResponseData;
						string outResponseJson;
						// For HttpWebRequest, a non-success status makes GetResponse throw a
						// WebException, which the catch block turns into an error reply. The body
						// is read before the response is copied to the client.
						using (HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse)
						{
							using (Stream webResponseStream = webResponse.GetResponseStream())
							{
								NetworkParser.GetContent(webResponseStream, webResponse.ContentType, out outResponseData, out outResponseJson, false);
							}

							Proxy.CopyResponse(webResponse, context.Response);
						}

						Message[] responseMessages;
						Publication[] responsePublications;
						Notification[] responseNotifications;
						// The target's reply is checked like the request. A failure here is
						// written after CopyResponse has already run.
						if (!RequestParser.DeserializeMessages(outResponseJson, outResponseData, out responseMessages, out responsePublications, out responseNotifications))
						{
							ResponseWriter.WriteMessages(context, null, new Message[] { MessageUtility.BuildDeserializationFailureResponse() });
							return;
						}
						if (responseMessages == null && responsePublications == null && responseNotifications == null)
						{
							ResponseWriter.WriteMessages(context, null, new Message[] { MessageUtility.BuildEmptyRequestResponse() });
							return;
						}
						// Publications take precedence over notifications here too. The event
						// source set for the request is left unchanged.
						if (responseMessages == null)
						{
							if (responsePublications != null)
							{
								responseMessages = Publication.ToMessages(responsePublications);
							}
							else if (responseNotifications != null)
							{
								responseMessages = Notification.ToMessages(responseNotifications);
							}
						}

						// The response loop reuses the request's arguments object. Only Batch,
						// Message, EventType and the matching info property are replaced.
						if (OnResponse != null)
						{
							webSyncArgs.Batch = new Batch() { Index = 0, Length = responseMessages.Length };
							foreach (Message message in responseMessages)
							{
								webSyncArgs.Message = message;
								if (message.IsConnect())
								{
									webSyncArgs.EventType = EventType.AfterConnect;
								}
								else if (message.IsDisconnect())
								{
									webSyncArgs.EventType = EventType.AfterDisconnect;
								}
								else if (message.IsBind())
								{
									webSyncArgs.EventType = EventType.AfterBind;
									webSyncArgs.BindInfo = new BindInfo(message);
								}
								else if (message.IsUnbind())
								{
									webSyncArgs.EventType = EventType.AfterUnbind;
									webSyncArgs.UnbindInfo = new UnbindInfo(message);
								}
								else if (message.IsSubscribe())
								{
									webSyncArgs.EventType = EventType.AfterSubscribe;
									webSyncArgs.SubscribeInfo = new SubscribeInfo(message);
								}
								else if (message.IsUnsubscribe())
								{
									webSyncArgs.EventType = EventType.AfterUnsubscribe;
									webSyncArgs.UnsubscribeInfo = new UnsubscribeInfo(message);
								}
								else if (message.IsPublish())
								{
									webSyncArgs.EventType = EventType.AfterPublish;
									webSyncArgs.PublishInfo = new PublishInfo(message);
								}
								else if (message.IsNotify())
								{
									webSyncArgs.EventType = EventType.AfterNotify;
									webSyncArgs.NotifyInfo = new NotifyInfo(message);
								}
								else if (message.IsService())
								{
									webSyncArgs.EventType = EventType.AfterService;
									webSyncArgs.ServiceInfo = new ServiceInfo(message);
								}
								else if (message.IsStream())
								{
									webSyncArgs.EventType = EventType.AfterStream;
									webSyncArgs.StreamInfo = new StreamInfo(message);
								}
								OnResponse(webSyncArgs);

								webSyncArgs.Batch.Index++;
							}
						}

						// The final body is built from both the forwarded request messages and the
						// target's reply messages.
						ResponseWriter.WriteMessages(context, requestMessages, responseMessages);
					}
				}
				catch (Exception ex)
				{
					// Any failure, including network errors from the target, is logged and answered
					// with the error reply.
					VALMEBEX.Server.Logger.Log.Error("Could not route request.", ex);
					// The exception is logged first, then turned into a reply message, so the
					// client never receives a raw server error from this path.
					ResponseWriter.WriteMessages(context, null, new Message[] { MessageUtility.BuildIISExceptionResponse(ex) });
				}
			}
		}

		/// <summary>
		/// Returns the absolute URL for the specified URL based off of the current HTTP context (if url is already absolute it is not changed).
		/// </summary>
		/// <remarks>e.g. If the current HTTP context is http://www.example.com/index.html, a url of "search.html" returns "http://www.example.com/search.html".</remarks>
		/// <param name="request">The HTTP request context (can be null).</param>
		/// <param name="url">The url.</param>
		/// <returns>The absolute url.</returns>
		public static string AbsolutizeUrl(HttpRequestBase request, string url)
		{
			Uri result = null;
			if (!Uri.TryCreate(url, UriKind.Absolute, out result))
			{
				if (request == null)
				{
					throw new ArgumentException("Relative URLs are invalid without an active HTTP context.");
				}

				Uri uri = request.Url;
				if (!Uri.TryCreate(uri, url, out result))
				{
					result = new Uri(url);
				}
			}
			// Uri.ToString returns the canonical, unescaped form, which may differ in case or
			// escaping from the input string.
			return result.ToString();
		}
	}
}
