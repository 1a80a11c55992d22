/*
 * Describes one method registered to handle server events. It holds how to invoke the method, its
 * event type, execution mode, authentication and role requirements, its order, and an optional
 * filter given as a regular expression or a URI template. FilterMessages narrows a batch by asking
 * GetMatches whether any identifier of each message matches the filter. GetMatches returns each
 * matching identifier with the values the match captured, as name/value parameters. The
 * identifiers checked depend on the event type: channels for publish, service, subscribe and
 * unsubscribe, record keys for bind and unbind, and the target client ID for notify.
 */
using VALMEBEX.Server.Utilities;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace VALMEBEX.WebSync.Server
{
    internal class WebSyncEventMethodInfo
    {
        public FastInvokeHandler MethodInvoker { get; set; }
        public Regex FilterRegex { get; set; }
        public UriTemplate FilterTemplate { get; set; }
        public Execution Execution { get; set; }
        public EventType EventType { get; set; }
        public bool RequiresAuthentication { get; set; }
        public string[] Roles { get; set; }
        public int Order { get; set; }
        public MethodInfo MethodInfo { get; set; }

        public Message[] FilterMessages(Message[] messages, EventType eventType, WebSyncContext context)
        {
            // With no filter, or for an event type outside the seven filterable kinds, the same
            // input array is returned as it is.
            if (this.FilterRegex != null || this.FilterTemplate != null)
            {
                if (WebSyncEventMethodInfo.IsPublish(eventType) ||
                    WebSyncEventMethodInfo.IsService(eventType) ||
                    WebSyncEventMethodInfo.IsNotify(eventType) ||
                    WebSyncEventMethodInfo.IsSubscribe(eventType) ||
                    WebSyncEventMethodInfo.IsUnsubscribe(eventType) ||
                    WebSyncEventMethodInfo.IsBind(eventType) ||
                    WebSyncEventMethodInfo.IsUnbind(eventType))
                {
                    // A message is kept if at least one of its identifiers matches; the result is
                    // a new array in the original order.
                    return messages.Where(message => this.GetMatches(message, eventType, context).Length > 0).ToArray();
                }
            }

            return messages;
        }

        public FilterMatch[] GetMatches(Message message, EventType eventType, WebSyncContext context)
        {
            var matches = new System.Collections.Generic.List<FilterMatch>();
            string[] channelIdentifiers = null;

            if (WebSyncEventMethodInfo.IsPublish(eventType) ||
                WebSyncEventMethodInfo.IsService(eventType) ||
                WebSyncEventMethodInfo.IsSubscribe(eventType) ||
                WebSyncEventMethodInfo.IsUnsubscribe(eventType))
            {
                channelIdentifiers = message.Channels;
            }
            else if (WebSyncEventMethodInfo.IsBind(eventType) ||
                     WebSyncEventMethodInfo.IsUnbind(eventType))
            {
                channelIdentifiers = message.Keys;
            }
            else if (WebSyncEventMethodInfo.IsNotify(eventType))
            {
                // Notify is filtered on the text form of the target client ID, so the pattern must
                // match GUID text.
                channelIdentifiers = new string[] { message.NotifyClientId.ToString() };
            }

            if (channelIdentifiers != null)
            {
                // The regex takes precedence: when both FilterRegex and FilterTemplate are set,
                // the template is never used.
                if (this.FilterRegex != null)
                {
                    foreach (var channelIdentifier in channelIdentifiers)
                    {
                        // For example, the FilterRegex ^/chat/(?<room>\w+)$ against the channel
                        // /chat/lobby succeeds and gives the parameter room=lobby.
                        var match = this.FilterRegex.Match(channelIdentifier);
                        if (match.Success)
                        {
                            matches.Add(new FilterMatch()
                            {
                                Value = channelIdentifier,
                                Parameters = this.GetParameters(match)
                            });
                        }
                    }
                }
                else if (this.FilterTemplate != null)
                {
                    // UriTemplate matches absolute URIs, so each identifier is resolved against
                    // this fixed base, which is also passed as the template's base; a channel
                    // /chat/lobby against the template /chat/{room} binds room to lobby, and
                    // UriTemplate.Match returns null when nothing matches.
                    var baseUri = new System.Uri("http://www.channels.example/");

                    foreach (var channelIdentifier in channelIdentifiers)
                    {
                        var match = this.FilterTemplate.Match(baseUri, new System.Uri(baseUri, channelIdentifier));
                        if (match != null)
                        {
                            matches.Add(new FilterMatch()
                            {
                                Value = channelIdentifier,
                                Parameters = this.GetParameters(match)
                            });
                        }
                    }
                }
            }

            return matches.ToArray();
        }

        private NameValueCollection GetParameters(Match match)
        {
            var parameters = new NameValueCollection();

            if (match.Groups != null)
            {
                // Starts at 1 because group 0 is the whole match. GroupNameFromNumber gives
                // unnamed groups their number as the name, and groups that took no part in the
                // match are skipped.
                for (int i = 1; i < match.Groups.Count; i++)
                {
                    var name = this.FilterRegex.GroupNameFromNumber(i);
                    var group = match.Groups[i];

                    if (!string.IsNullOrEmpty(name) && group.Success)
                    {
                        parameters[name] = group.Value;
                    }
                }
            }

            return parameters;
        }

        private NameValueCollection GetParameters(UriTemplateMatch match)
        {
            // Returns the template's bound variables directly as the parameters.
            return match.BoundVariables;
        }

        private static bool IsPublish(EventType eventType)
        {
            // True when every bit of eventType lies within BeforePublish|AfterPublish, so either
            // flag alone or both together pass and a value with any other event's bit fails. The
            // six checks below follow the same rule, and a zero value passes all of them.
            return ((EventType.BeforePublish | EventType.AfterPublish) & eventType) == eventType;
        }

        private static bool IsService(EventType eventType)
        {
            return ((EventType.BeforeService | EventType.AfterService) & eventType) == eventType;
        }

        private static bool IsNotify(EventType eventType)
        {
            return ((EventType.BeforeNotify | EventType.AfterNotify) & eventType) == eventType;
        }

        private static bool IsSubscribe(EventType eventType)
        {
            return ((EventType.BeforeSubscribe | EventType.AfterSubscribe) & eventType) == eventType;
        }

        private static bool IsUnsubscribe(EventType eventType)
        {
            return ((EventType.BeforeUnsubscribe | EventType.AfterUnsubscribe) & eventType) == eventType;
        }

        private static bool IsBind(EventType eventType)
        {
            return ((EventType.BeforeBind | EventType.AfterBind) & eventType) == eventType;
        }

        private static bool IsUnbind(EventType eventType)
        {
            return ((EventType.BeforeUnbind | EventType.AfterUnbind) & eventType) == eventType;
        }
    }
}
