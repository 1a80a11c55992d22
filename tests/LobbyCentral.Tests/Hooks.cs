/*
 * Event handlers for the test server, bound to events by their WebSyncEvent attributes. Trace
 * appends event names to static queues that ServerApiTests reads afterwards, and Matched holds the
 * last value a filter captured. Later is set by the fire-and-forget handler once it finishes. All
 * of this state is static and shared across tests, so each handler acts only on its own test's
 * client ids, channels, keys or the "trace" extension.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using VALMEBEX.WebSync;
using VALMEBEX.WebSync.Server;

namespace LobbyCentral.Tests
{
    /// <summary>
    /// The test application's event hooks. Each acts only on the clients, channels or keys that
    /// its own test uses.
    /// </summary>
    public static class Hooks
    {
        /// <summary>Clients whose events are traced, with the events seen, in order.</summary>
        public static readonly ConcurrentDictionary<Guid, ConcurrentQueue<string>> Traced = new ConcurrentDictionary<Guid, ConcurrentQueue<string>>();
        public static readonly ConcurrentQueue<string> Handshakes = new ConcurrentQueue<string>();
        public static readonly ManualResetEvent Later = new ManualResetEvent(false);
        public static string Matched;

        private static void Trace(WebSyncEventArgs e, string order)
        {
            // Handshake events are traced through the "trace" extension because no client id
            // exists yet to key Traced.
            if (e.GetExtensionValueJson("trace") != null)
                Handshakes.Enqueue(e.EventType + order);
            ConcurrentQueue<string> events;
            if (e.Client != null && Traced.TryGetValue(e.Client.ClientId, out events))
                events.Enqueue(e.EventType + (e.Source == EventSource.Client ? "" : ":" + e.Source) + order);
        }

        /// <summary>
        /// The trailing number orders the handlers. EveryEventFiresInOrder expects "#1" before "#2"
        /// even though this handler is declared first.
        /// </summary>
        [WebSyncEvent(EventType.AllBefore, null, FilterType.None, Execution.Normal, 2)]
        public static void BeforeSecond(object sender, WebSyncEventArgs e) { Trace(e, "#2"); }

        [WebSyncEvent(EventType.AllBefore, null, FilterType.None, Execution.Normal, 1)]
        public static void BeforeFirst(object sender, WebSyncEventArgs e) { Trace(e, "#1"); }

        [WebSyncEvent(EventType.AllAfter)]
        public static void After(object sender, WebSyncEventArgs e) { Trace(e, ""); }

        /// <summary>
        /// The template binds a path segment, so "/hooks/rooms/42" gives room "42".
        /// </summary>
        [WebSyncEvent(EventType.BeforePublish, "/hooks/rooms/{room}")]
        public static void Room(object sender, WebSyncEventArgs e) { Matched = e.Match.Parameters["room"]; }

        /// <summary>
        /// The named group captures the rest of the key, so "hook-seat" gives "seat".
        /// </summary>
        [WebSyncEvent(EventType.BeforeBind, "^hook-(?<name>.+)$", FilterType.Regex)]
        public static void Key(object sender, WebSyncEventArgs e) { Matched = e.Match.Parameters["name"]; }

        [WebSyncEvent(EventType.BeforeNotify, "^[0-9a-f-]{36}$", FilterType.Regex)]
        public static void Target(object sender, WebSyncEventArgs e)
        {
            // The data check keeps other tests' notifies from overwriting Matched.
            if (e.NotifyInfo.DataJson == "\"hooked\"")
                Matched = e.Match.Value;
        }

        [WebSyncEvent(EventType.BeforeSubscribe, "/hooks/denied")]
        public static void Deny(object sender, WebSyncEventArgs e) { e.Cancel("Not in this lobby."); }

        [WebSyncEvent(EventType.BeforePublish, "/hooks/throw")]
        public static void Throw(object sender, WebSyncEventArgs e) { throw new InvalidOperationException("broken hook"); }

        [WebSyncEvent(EventType.AfterPublish, "/hooks/later", FilterType.Template, Execution.FireAndForget)]
        public static void Slow(object sender, WebSyncEventArgs e)
        {
            // The one-second delay lets the test see that the publish replied before this handler
            // finished.
            Thread.Sleep(1000);
            Later.Set();
        }

        [WebSyncEvent(EventType.BeforeSubscribe, "/hooks/secure")]
        [WebSyncSecurity(true)]
        public static void Secure(object sender, WebSyncEventArgs e) { }

        [WebSyncEvent(EventType.AfterSubscribe, "/hooks/join")]
        public static void Join(object sender, WebSyncEventArgs e)
        {
            // Subscribe and bind done through e.Client return in the reply's ServerActions, while
            // the publish reaches the client on its next connect.
            e.Client.Subscribe("/hooks/joined");
            e.Client.Bind(new Record("seat", "3"));
            e.Client.Publish("/hooks/joined", "\"welcome\"");
        }
    }
}
