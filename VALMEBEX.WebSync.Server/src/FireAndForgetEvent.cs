/*
 * Groups an event's method info, messages, arguments and request flag into one object.
 */
using System;

namespace VALMEBEX.WebSync.Server
{
    internal class FireAndForgetEvent
    {
        public WebSyncEventMethodInfo Info { get; set; }
        public Message[] Messages { get; set; }
        public WebSyncEventArgs Args { get; set; }
        public Boolean IsRequest { get; set; }
    }
}
