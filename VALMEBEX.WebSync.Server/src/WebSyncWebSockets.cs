/*
 * Turns WebSocket transport on and off by changing two static hooks: the supported connection
 * types and the request handler's begin-process callback. When enabled, the callback accepts
 * WebSocket upgrades and hands each socket to a receive loop. The loop joins frames into whole
 * messages, decodes each as JSON text or binary, and passes it with per-connection state to
 * RequestHandler.ProcessState. Replies return through one delegate per socket, which picks an
 * encoding and lets only one send run at a time. Repeated Enable or Disable calls return early
 * under a lock.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using VALMEBEX.Server;
using Logger = VALMEBEX.Server.Logger;
using System.Web.WebSockets;

namespace VALMEBEX.WebSync.Server
{
    internal static class WebSyncWebSockets
    {
        /// <summary>
        /// Captured when the class initializes, before Enable adds WebSocket, so Disable can
        /// restore the list exactly.
        /// </summary>
        private static ConnectionType[] StandardSupportedConnectionTypes = RequestManager.SupportedConnectionTypes;
        private static object WebSocketsEnabledLock = new object();
        private static bool _WebSocketsEnabled;

        internal static bool WebSocketsEnabled
        {
            get { return _WebSocketsEnabled; }
        }

        public static void Enable()
        {
            // Hosts without ASP.NET WebSocket support (Mono) lack this member; the callback below would fail at every request.
            if (typeof(HttpContextBase).GetProperty("IsWebSocketRequest") == null)
                throw new NotSupportedException("This host has no ASP.NET WebSocket support.");
            // The check and set share one lock, so of several concurrent Enable calls only the
            // first goes on to install the hooks.
            lock (WebSocketsEnabledLock)
            {
                if (_WebSocketsEnabled) return;
                _WebSocketsEnabled = true;
            }

            // Builds a new array from the snapshot plus WebSocket, leaving the snapshot itself
            // unchanged.
            RequestManager.SupportedConnectionTypes = new List<ConnectionType>(StandardSupportedConnectionTypes)
            {
                ConnectionType.WebSocket
            }.ToArray();

            // Returns true only when it has taken the request as a WebSocket; ordinary requests,
            // and any exception, give false, and the exception is logged at debug level only.
            RequestHandler.BeginProcessRequestCallback = (context, sessionAccessLevel) =>
            {
                try
                {
                    if (context.IsWebSocketRequest)
                    {
                        // The access level is stored under the key that
                        // BeginProcessRequestWebSocket reads back; if the key already exists, Add
                        // throws and the callback returns false.
                        context.Items.Add("sessionAccessLevel", sessionAccessLevel);
                        context.AcceptWebSocketRequest(BeginProcessRequestWebSocket);

                        return true;
                    }
                }

                catch (Exception ex)
                {
                    Logger.Log.Debug("Could not process WebSocket request.", ex);
                }

                return false;
            };
        }

        /// <summary>
        /// Mirrors Enable: the early return under the lock means only one caller restores the
        /// snapshot and clears the callback.
        /// </summary>
        public static void Disable()
        {
            lock (WebSocketsEnabledLock)
            {
                if (!_WebSocketsEnabled) return;
                _WebSocketsEnabled = false;
            }

            RequestManager.SupportedConnectionTypes = StandardSupportedConnectionTypes;
            RequestHandler.BeginProcessRequestCallback = null;
        }

        private static async Task BeginProcessRequestWebSocket(AspNetWebSocketContext context)
        {
            try
            {
                // Created once, on the first message, and then reused, so every reply on this
                // socket shares the same semaphore and headers.
                Action<Message[], Message[]> respond = null;

                // a WebSocket request was processed, so sync data
                var socket = context.WebSocket;

                // Messages larger than the buffer arrive in several reads; a 20000-byte message
                // comes as 8192, 8192 and 3616 bytes, which are appended in order.
                var socketArrayBuffer = new byte[8192]; // 8k buffer
                var sendLock = new SemaphoreSlim(1, 1); // the socket takes one send at a time

                // Stays None when the key was not stored in Items.
                var sessionAccessLevel = SessionAccessLevel.None;
                if (context.Items != null && context.Items.Contains("sessionAccessLevel"))
                {
                    sessionAccessLevel
                        = (SessionAccessLevel)context.Items["sessionAccessLevel"];
                }

                // Headers, domain key and domain name are read once per connection and shared by
                // every message on it.
                var headers = CallbackPolling.GetHeaders(context);

                var webSyncContext = new WebSyncContext(new WebSyncWebSocketContext(context));
                var domainKey = webSyncContext.GetDomainKey(headers);
                var domainName = webSyncContext.GetDomainName(headers);

                // An exception inside one iteration is handled in the inner catch, so the loop
                // checks the socket state again rather than ending.
                while (socket.State == WebSocketState.Open)
                {
                    try
                    {
                        // A fresh list for each message, so bytes from one message never carry
                        // into the next.
                        var socketBytes = new List<byte>();
                        WebSocketReceiveResult webSocketResult;

                        do
                        {
                            webSocketResult = await socket.ReceiveAsync(new ArraySegment<byte>(socketArrayBuffer), CancellationToken.None);

                            // The close is answered, and the break leaves the read loop; the
                            // continue below then reaches the while check, which fails once the
                            // socket is no longer Open.
                            if (webSocketResult.MessageType == WebSocketMessageType.Close)
                            {
                                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                                break;
                            }

                            socketBytes.AddRange(new ArraySegment<byte>(socketArrayBuffer, 0, webSocketResult.Count));
                        } while (webSocketResult.EndOfMessage == false);

                        if (webSocketResult.MessageType == WebSocketMessageType.Close) continue;

                        string requestJson = null;
                        byte[] requestBytes = null;

                        // Binary frames fill only RequestBytes and text frames fill only
                        // RequestJson, so exactly one is non-null in the state.
                        if (webSocketResult.MessageType == WebSocketMessageType.Binary)
                        {
                            requestBytes = socketBytes.ToArray();
                        }

                        else requestJson = Encoding.UTF8.GetString(socketBytes.ToArray(), 0, socketBytes.Count);
                        
                        var state = new State
                        {
                            Context = webSyncContext,
                            RequestHeaders = context.Headers,
                            SessionAccessLevel = sessionAccessLevel,
                            DomainKey = domainKey,
                            DomainName = domainName,
                            RequestJson = requestJson,
                            RequestBytes = requestBytes
                        };

                        if (respond == null)
                        {
                            respond = (requests, responses) =>
                            {
                                // The send runs on a separate task, so calling respond does not
                                // wait for the socket.
                                Task.Run(async () =>
                                {
                                    try
                                    {
                                        // Waiting here means only one SendAsync is in progress on
                                        // the socket.
                                        await sendLock.WaitAsync();
                                        // A header value of exactly "true" forces JSON for every
                                        // reply on this connection.
                                        var disableBinary = headers["X-VALMEBEX-DisableBinary"] == "true";

                                        if (!disableBinary && requests != null)
                                        {
                                            foreach (var request in requests)
                                            {
                                                if (request.DisableBinary == true)
                                                {
                                                    disableBinary = true;
                                                    break;
                                                }
                                            }
                                        }

                                        // One response that is not binary, or that opts out,
                                        // switches the whole batch to JSON; for example, three
                                        // responses with one non-binary go out together as JSON
                                        // text.
                                        if (!disableBinary)
                                        {
                                            foreach (var response in responses)
                                            {
                                                if (response.DisableBinary == true
                                                    || !response.IsBinary)
                                                {
                                                    disableBinary = true;
                                                    break;
                                                }
                                            }
                                        }

                                        if (disableBinary)
                                        {
                                            // All responses are sent as one serialized JSON text
                                            // frame, marked as the end of the message.
                                            var responseBytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(Message.ToJsonMultiple(responses)));
                                            await socket.SendAsync(responseBytes, WebSocketMessageType.Text, true, CancellationToken.None);
                                        }

                                        else
                                        {
                                            var responseBytes = new ArraySegment<byte>(Message.ToBinaryMultiple(responses));
                                            await socket.SendAsync(responseBytes, WebSocketMessageType.Binary, true, CancellationToken.None);
                                        }
                                    }

                                    catch (WebSocketException) { }
                                    catch (ObjectDisposedException) { }
                                    catch (System.Runtime.InteropServices.COMException) { }
                                    catch (System.IO.EndOfStreamException) { }
                                    catch (InvalidOperationException) { }
                                    catch (Exception ex)
                                    {
                                        // Only exception types other than the socket, disposal,
                                        // COM, end-of-stream and invalid-operation ones caught
                                        // above reach this log; those are dropped silently.
                                        Logger.Log.Error("Unknown exception processing WebSocket response.", ex);
                                    }
                                    finally
                                    {
                                        // Released in finally so a failed send does not leave
                                        // later replies waiting on the semaphore.
                                        sendLock.Release();
                                    }
                                });
                            };
                        }
                        
                        // The shared respond delegate goes along with each message's state.
                        RequestHandler.ProcessState(state, respond);
                    }

                    catch (WebSocketException) { }
                    catch (ObjectDisposedException) { }
                    catch (System.Runtime.InteropServices.COMException) { }
                    catch (System.IO.EndOfStreamException) { }
                    catch (InvalidOperationException) { }
                    catch (Exception ex)
                    {
                        // Same filter as the reply path: only exception types not listed above are
                        // logged.
                        Logger.Log.Error("Unknown exception processing WebSocket request.", ex);
                    }
                }
            }

            catch (Exception ex)
            {
                // Covers failures before the loop starts, such as reading headers or the domain
                // key, which end the handler for this socket.
                Logger.Log.Error("Could not begin WebSocket request.", ex);
            }
        }
    }
}
