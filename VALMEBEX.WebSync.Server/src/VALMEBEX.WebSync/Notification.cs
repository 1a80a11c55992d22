/*
 * Carries a payload meant for one client as a JSON string, with a tag, and converts arrays of
 * these to and from Message objects. ToMessages builds outgoing messages on the
 * MetaChannels.Notify channel and names the target client in NotifyClientId. FromMessages reads
 * replies back, including the Successful and Error results that ToMessages never sends. The
 * payload is stored only as DataJson, and DataBytes converts through Message on each access.
 */
using System;
using System.Linq;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Data sent to one client, and the result of sending it.
    /// </summary>
    [Serializable]
    public class Notification : Extensible
    {
        /// <summary>
        /// Used only by FromMessages, whose object initializer then fills every property.
        /// </summary>
        private Notification() { }

        public Notification(Guid clientId, string dataJson, string tag)
        {
            ClientId = clientId;
            DataJson = dataJson;
            Tag = tag;
        }

        /// <summary>
        /// The bytes are turned into JSON once, here, so DataJson stays the only stored form of the
        /// payload.
        /// </summary>
        public Notification(Guid clientId, byte[] dataBytes, string tag)
            : this(clientId, Message.BytesToDataJson(dataBytes), tag)
        {
        }

        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the client the notification is for.
        /// </summary>
        public Guid ClientId { get; set; }
        public string DataJson { get; set; }
        public string Tag { get; set; }
        public DateTime? Timestamp { get; set; }
        public bool Successful { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// Nothing is cached: each get decodes DataJson again, and a set replaces DataJson.
        /// </summary>
        public byte[] DataBytes
        {
            get { return Message.DataJsonToBytes(DataJson); }
            set { DataJson = Message.BytesToDataJson(value); }
        }

        public static Message[] ToMessages(Notification[] notifications)
        {
            // Successful and Error are not copied, so outgoing messages keep whatever defaults
            // Message gives them.
            return notifications.Select(n => new Message(MetaChannels.Notify)
            {
                Id = n.Id,
                NotifyClientId = n.ClientId,
                DataJson = n.DataJson,
                Tag = n.Tag,
                Extensions = n.Extensions,
                Timestamp = n.Timestamp
            }).ToArray();
        }

        public static Notification[] FromMessages(Message[] messages)
        {
            // A message without NotifyClientId yields Guid.Empty rather than an error. The
            // message's channel is not kept.
            return messages.Select(m => new Notification()
            {
                Id = m.Id,
                ClientId = m.NotifyClientId ?? Guid.Empty,
                DataJson = m.DataJson,
                Tag = m.Tag,
                Extensions = m.Extensions,
                Timestamp = m.Timestamp,
                Successful = m.Successful,
                Error = m.Error
            }).ToArray();
        }
    }
}
