/*
 * Carries a payload published on a channel as a JSON string, with a tag, and converts arrays of
 * these to and from Message objects. ToMessages uses each publication's channel as the message
 * channel and copies only the outgoing fields. FromMessages takes the channel from BayeuxChannel
 * and also reads back the Successful and Error results. As in Notification, the payload is stored
 * only as DataJson.
 */
using System;
using System.Linq;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Data published on a channel, and the result of publishing it.
    /// </summary>
    [Serializable]
    public class Publication : Extensible
    {
        /// <summary>
        /// Used only by FromMessages, which sets every property through its initializer.
        /// </summary>
        private Publication() { }

        public Publication(string channel, string dataJson, string tag)
        {
            Channel = channel;
            DataJson = dataJson;
            Tag = tag;
        }

        /// <summary>
        /// The bytes are converted to JSON once, here, so that DataJson is the only stored payload.
        /// </summary>
        public Publication(string channel, byte[] dataBytes, string tag)
            : this(channel, Message.BytesToDataJson(dataBytes), tag)
        {
        }

        public string Id { get; set; }
        public string Channel { get; set; }
        public string DataJson { get; set; }
        public string Tag { get; set; }
        public DateTime? Timestamp { get; set; }
        public bool Successful { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// Each get decodes DataJson again, and a set overwrites DataJson, so the two views never
        /// disagree.
        /// </summary>
        public byte[] DataBytes
        {
            get { return Message.DataJsonToBytes(DataJson); }
            set { DataJson = Message.BytesToDataJson(value); }
        }

        public static Message[] ToMessages(Publication[] publications)
        {
            // Successful and Error are results rather than inputs, so they are left off outgoing
            // messages.
            return publications.Select(p => new Message(p.Channel)
            {
                Id = p.Id,
                DataJson = p.DataJson,
                Tag = p.Tag,
                Extensions = p.Extensions,
                Timestamp = p.Timestamp
            }).ToArray();
        }

        public static Publication[] FromMessages(Message[] messages)
        {
            return messages.Select(m => new Publication()
            {
                Id = m.Id,
                Channel = m.BayeuxChannel,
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
