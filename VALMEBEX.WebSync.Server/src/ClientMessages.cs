/*
 * Keeps the messages queued for each client, storing each distinct message once under an integer
 * id that any number of clients can point to. Add gives new messages ids counting up from
 * LastMessageId, and TryGetMessages turns a client's ids back into messages in the order they were
 * added. The constructor that takes existing maps rebuilds the reverse lookup and restores
 * LastMessageId from them, so new ids do not collide with loaded ones.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.WebSync.Server
{
    [Serializable]
    public class ClientMessages
    {
        public Dictionary<Guid, List<Int32>> ClientIdsToMessageIds { get; private set; }
        public Dictionary<Int32, Message> MessageIdsToMessages { get; private set; }
        /// <summary>
        /// Reverse lookup used to reuse ids, so deduplication follows how Message compares as a
        /// dictionary key.
        /// </summary>
        private Dictionary<Message, Int32> MessagesToMessageIds { get; set; }

        /// <summary>
        /// Starts at -1 so the first id handed out is 0.
        /// </summary>
        private Int32 LastMessageId = -1;

        public ClientMessages()
        {
            ClientIdsToMessageIds = new Dictionary<Guid, List<Int32>>();
            MessageIdsToMessages = new Dictionary<Int32, Message>();
            MessagesToMessageIds = new Dictionary<Message,Int32>();
        }
        public ClientMessages(Dictionary<Guid, List<Int32>> clientIdsToMessageIds, Dictionary<Int32, Message> messageIdsToMessages)
        {
            ClientIdsToMessageIds = clientIdsToMessageIds ?? new Dictionary<Guid,List<int>>();
            MessageIdsToMessages = messageIdsToMessages ?? new Dictionary<Int32,Message>();

            MessagesToMessageIds = new Dictionary<Message, Int32>(MessageIdsToMessages.Count);
            foreach (KeyValuePair<Int32, Message> pair in MessageIdsToMessages)
            {
                // If equal messages sit under several ids, only one of those ids survives in the
                // reverse map.
                MessagesToMessageIds[pair.Value] = pair.Key;
                if (pair.Key > LastMessageId)
                    LastMessageId = pair.Key;
            }
        }

        public void Add(Guid clientId, List<Message> messages)
        {
            List<Int32> messageIds = null;
            // An unknown client with null messages is recorded with a null list, so TryGetMessages
            // later reports it as known but empty.
            if (!ClientIdsToMessageIds.TryGetValue(clientId, out messageIds) && messages == null)
                ClientIdsToMessageIds[clientId] = null;
            if (messages != null)
            {
                // Replaces a null list recorded earlier, as well as creating one for a new client.
                if (messageIds == null)
                    ClientIdsToMessageIds[clientId] = messageIds = new List<Int32>();
                Int32 id;
                foreach (Message message in messages)
                {
                    id = -1;
                    if (!MessagesToMessageIds.TryGetValue(message, out id))
                    {
                        // For example, with LastMessageId at 4 the next new message gets id 5.
                        id = (LastMessageId = LastMessageId + 1);
                        MessagesToMessageIds.Add(message, id);
                        MessageIdsToMessages.Add(id, message);
                    }
                    // A message already stored, or repeated in the same list, adds its existing id
                    // again.
                    messageIds.Add(id);
                }
            }
        }
        public Boolean TryGetMessages(Guid clientId, out Message[] messages)
        {
            List<Int32> messageIds = null;
            if (!ClientIdsToMessageIds.TryGetValue(clientId, out messageIds))
            {
                messages = null;
                return false;
            }
            else if (messageIds == null)
            {
                // Known client with no list: returns true with null messages.
                messages = null;
            }
            else
            {
                messages = new Message[messageIds.Count];
                for(Int32 i = 0; i < messageIds.Count; i++)
                {
                    Int32 messageId = messageIds[i];
                    // Throws if the id has no entry in MessageIdsToMessages.
                    Message message = MessageIdsToMessages[messageId];
                    messages[i] = message;
                }
            }

            return true;
        }
    }
}
