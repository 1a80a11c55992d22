/*
 * Pairs a channel with an optional tag and gives the pair value equality, so subscriptions can
 * serve as dictionary or set keys and duplicates compare equal. ToJsonMultiple writes an array of
 * objects that always have "channel" and have "tag" only when it is set. FromJsonMultiple reads
 * such an array back, and a missing tag stays null.
 */
using System;
using System.Linq;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// A channel that a client subscribes to, under a tag. Two subscriptions are equal when
    /// their channel and tag are.
    /// </summary>
    [Serializable]
    public class Subscription
    {
        public string Channel { get; private set; }
        public string Tag { get; private set; }

        public Subscription(string channel, string tag)
        {
            Channel = channel;
            Tag = tag;
        }

        public Subscription Duplicate()
        {
            return new Subscription(Channel, Tag);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Subscription;
            // String equality is ordinal and case-sensitive. A null Tag equals only another null
            // Tag.
            return other != null && other.Channel == Channel && other.Tag == Tag;
        }

        public override int GetHashCode()
        {
            // Null counts as empty here, so a null tag and an empty tag hash alike even though
            // Equals tells them apart. XOR is symmetric, so ("a", "b") and ("b", "a") share a hash
            // but are still unequal.
            return (Channel ?? string.Empty).GetHashCode() ^ (Tag ?? string.Empty).GetHashCode();
        }

        public static string ToJsonMultiple(Subscription[] subscriptions)
        {
            return Serializer.SerializeObjectArray(subscriptions, (s, json) =>
            {
                json["channel"] = Serializer.SerializeString(s.Channel);
                // A null tag is left out rather than written as null, and it reads back as null.
                if (s.Tag != null)
                    json["tag"] = Serializer.SerializeString(s.Tag);
            });
        }

        public static Subscription[] FromJsonMultiple(string json)
        {
            // Each element starts as (null, null) and is filled through the private setters, which
            // this lambda can reach because it is inside the class. Other field names are skipped.
            var subscriptions = Serializer.DeserializeObjectArray(json, () => new Subscription(null, null), (s, name, valueJson) =>
            {
                if (name == "channel")
                    s.Channel = Serializer.DeserializeString(valueJson);
                else if (name == "tag")
                    s.Tag = Serializer.DeserializeString(valueJson);
            });
            // A null result is passed on as null, not as an empty array.
            return subscriptions == null ? null : subscriptions.ToArray();
        }
    }
}
