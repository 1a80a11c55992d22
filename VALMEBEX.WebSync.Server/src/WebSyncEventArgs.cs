/*
 * Carries the data for one server event to its handlers: a wrapped Message plus request context,
 * headers, filter matches and batch. Assigning Message rebuilds the typed Info views, so at most
 * one of the eight is non-null at a time and it always matches the current message. Most
 * properties and helper methods read or write the Message directly, so they fail while it is null.
 * Assigning Client points the client reference's bind, unbind, subscribe and unsubscribe callbacks
 * at private methods that append server-action messages to whatever Message is current when they
 * run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace VALMEBEX.WebSync.Server
{
    public class WebSyncEventArgs : VALMEBEX.Dynamic
    {
        private Message _Message;
        private WebSyncClientReference _Client;

        internal Message Message
        {
            get { return _Message; }
            // All eight views are cleared first so a view built for an earlier message does not
            // survive a reassignment; a null value, or a type outside the switch, leaves all of
            // them null.
            set 
            {
                SubscribeInfo = null;
                UnsubscribeInfo = null;
                BindInfo = null;
                UnbindInfo = null;
                PublishInfo = null;
                NotifyInfo = null;
                ServiceInfo = null;
                StreamInfo = null;

                if (value != null)
                {
                    switch (value.Type)
                    {
                        case MessageType.Subscribe:
                            SubscribeInfo = new SubscribeInfo(value);
                            break;

                        case MessageType.Unsubscribe:
                            UnsubscribeInfo = new UnsubscribeInfo(value);
                            break;

                        case MessageType.Bind:
                            BindInfo = new BindInfo(value);
                            break;

                        case MessageType.Unbind:
                            UnbindInfo = new UnbindInfo(value);
                            break;

                        case MessageType.Publish:
                            PublishInfo = new PublishInfo(value);
                            break;

                        case MessageType.Notify:
                            NotifyInfo = new NotifyInfo(value);
                            break;

                        case MessageType.Service:
                            ServiceInfo = new ServiceInfo(value);
                            break;

                        case MessageType.Stream:
                            StreamInfo = new StreamInfo(value);
                            break;
                    }
                }

                // The backing field changes only after the views are built, so both reflect the
                // same message.
                _Message = value; 
            }
        }

        public EventType EventType { get; internal set; }
        public string Filter { get; internal set; }
        public FilterType FilterType { get; internal set; }
        public Execution Execution { get; internal set; }
        public EventSource Source { get; internal set; }
        public bool Forced { get; internal set; }
        public WebSyncContext Context { get; internal set; }
        public NameValueCollection RequestHeaders { get; internal set; }       
        public Guid DomainKey { get; set; }
        public string DomainName { get; set; }

        public WebSyncClientReference Client
        {
            get { return _Client;  }
            // A null client is stored without wiring any callbacks.
            internal set 
            {
                _Client = value;
                if (_Client != null)
                {
                    // Each callback is a method of this instance, so calls through the client
                    // reference update this event's current Message.
                    _Client.BindCallback = BindCallback;
                    _Client.UnbindCallback = UnbindCallback;
                    _Client.SubscribeCallback = SubscribeCallback;
                    _Client.UnsubscribeCallback = UnsubscribeCallback;
                }
            }
        }

        public FilterMatch Match
        {
            get
            {
                // Gives the first match, or null when Matches is null or empty.
                if (Matches == null || Matches.Length == 0) return null;
                return Matches[0];
            }
        }

        public FilterMatch[] Matches { get; internal set; }
        public Batch Batch { get; internal set; }

        /// <summary>
        /// Marks the message as failed with the given error; only allowed while every flag in
        /// EventType lies within AllBefore.
        /// </summary>
        public void Cancel(string error)
        {
            // Masking with AllBefore leaves EventType unchanged only if it has no bits outside
            // AllBefore; a single before-event flag passes, while an after flag is masked away and
            // the comparison fails.
            if ((EventType & VALMEBEX.WebSync.Server.EventType.AllBefore) == EventType)
            {
                Message.Successful = false;
                Message.Error = error;
            }

            else
            {
                throw new NotSupportedException(string.Format("Cannot cancel in an After event ({0}).", Enum.GetName(typeof(EventType), EventType)));
            }
        }

        public Message GetMessage()
        {
            return Message;
        }
        
        /// <summary>
        /// These pass-throughs act on the live Message, so a later Message assignment changes what
        /// they return.
        /// </summary>
        public bool Successful
        {
            get { return Message.Successful; }
            set { Message.Successful = value; }
        }

        public string Error
        {
            get { return Message.Error; }
            set { Message.Error = value; }
        }

        public DateTime? Timestamp
        {
            get { return Message.Timestamp; }
            set { Message.Timestamp = value; }
        }

        /// <summary>
        /// Read-only here because the id comes from the message itself.
        /// </summary>
        public Guid? ClientId
        {
            get { return Message.ClientId; }
        }

        public string MetaJson
        {
            get { return Message.MetaJson; }
            set { Message.MetaJson = value; }
        }

        public SubscribeInfo SubscribeInfo { get; internal set; }
        public UnsubscribeInfo UnsubscribeInfo { get; internal set; }
        public BindInfo BindInfo { get; internal set; }
        public UnbindInfo UnbindInfo { get; internal set; }
        public PublishInfo PublishInfo { get; internal set; }
        public NotifyInfo NotifyInfo { get; internal set; }
        public ServiceInfo ServiceInfo { get; internal set; }
        public StreamInfo StreamInfo { get; internal set; }

        public MessageType Type
        {
            get { return Message.Type; }
        }

        public Extensions Extensions
        {
            get { return Message.Extensions; }
            set { Message.Extensions = value; }
        }

        public string GetExtensionValueJson(string name)
        {
            return Message.GetExtensionValueJson(name);
        }

        public void SetExtensionValueJson(string name, string valueJson)
        {
            Message.SetExtensionValueJson(name, valueJson);
        }

        public bool IsBindingTo(string key)
        {
            return Message.IsBindingTo(key);
        }

        public bool IsUnbindingFrom(string key)
        {
            return Message.IsUnbindingFrom(key);
        }

        public bool IsSubscribingTo(string channel)
        {
            return Message.IsSubscribingTo(channel);
        }

        public bool IsUnsubscribingFrom(string channel)
        {
            return Message.IsUnsubscribingFrom(channel);
        }

        public bool IsConnect()
        {
            return Message.IsConnect();
        }

        public bool IsDisconnect()
        {
            return Message.IsDisconnect();
        }

        public bool IsBind()
        {
            return Message.IsBind();
        }

        public bool IsUnbind()
        {
            return Message.IsUnbind();
        }

        public bool IsSubscribe()
        {
            return Message.IsSubscribe();
        }

        public bool IsUnsubscribe()
        {
            return Message.IsUnsubscribe();
        }

        public bool IsService()
        {
            return Message.IsService();
        }

        public bool IsPublish()
        {
            return Message.IsPublish();
        }

        public bool IsNotify()
        {
            return Message.IsNotify();
        }

        /// <summary>
        /// True only when the original context is an ASP.NET WebSocket context; a null Context
        /// throws.
        /// </summary>
        public bool IsWebSocketRequest()
        {
            return Context.OriginalContext is System.Web.WebSockets.AspNetWebSocketContext;
        }

        /// <summary>
        /// Returns a copy so the caller can append without touching the stored array; a null
        /// ServerActions becomes an empty list.
        /// </summary>
        private List<Message> GetServerActions()
        {
            var messages = Message.ServerActions;
            if (messages == null) return new List<Message>();
            return new List<Message>(messages);
        }

        /// <summary>
        /// Replaces the stored array with the list's contents, which holds every earlier action
        /// plus the new one.
        /// </summary>
        private void SetServerActions(List<Message> serverActions)
        {
            Message.ServerActions = serverActions.ToArray();
        }

        /// <summary>
        /// Appends one Bind meta message carrying the records; two calls in a row leave two
        /// separate Bind messages, in call order.
        /// </summary>
        private void BindCallback(Record[] records)
        {
            var serverActions = GetServerActions();

            serverActions.Add(new Message(MetaChannels.Bind)
            {
                Records = records
            });

            SetServerActions(serverActions);
        }

        /// <summary>
        /// Same pattern as BindCallback, with an Unbind meta message.
        /// </summary>
        private void UnbindCallback(Record[] records)
        {
            var serverActions = GetServerActions();

            serverActions.Add(new Message(MetaChannels.Unbind)
            {
                Records = records
            });

            SetServerActions(serverActions);
        }

        /// <summary>
        /// Appends a Subscribe meta message carrying the channels and tag, keeping any server
        /// actions already queued.
        /// </summary>
        private void SubscribeCallback(string[] channels, string tag)
        {
            var serverActions = GetServerActions();

            serverActions.Add(new Message(MetaChannels.Subscribe)
            {
                Channels = channels,
                Tag = tag
            });

            SetServerActions(serverActions);
        }

        /// <summary>
        /// Same pattern as SubscribeCallback, with an Unsubscribe meta message.
        /// </summary>
        private void UnsubscribeCallback(string[] channels, string tag)
        {
            var serverActions = GetServerActions();

            serverActions.Add(new Message(MetaChannels.Unsubscribe)
            {
                Channels = channels,
                Tag = tag
            });

            SetServerActions(serverActions);
        }
    }
}
