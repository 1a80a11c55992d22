using System;
using VALMEBEX.WebSync.Server.Schema;

namespace VALMEBEX.WebSync.Server
{
  /// <summary>
  /// Represents a class that parses WebSync requests.
  /// </summary>
  public static class RequestParser
  {
    /// <summary>
    /// Deserializes messages and returns whether it was a publication or notification.
    /// </summary>
    /// <param name="json">The JSON string to deserialize.</param>
    /// <param name="bytes">The binary data to deserialize.</param>
    /// <param name="messages">The resulting messages.</param>
    /// <param name="publications">The resulting publications.</param>
    /// <param name="notifications">The resulting notifications.</param>
    public static Boolean DeserializeMessages(String json, Byte[] bytes, out Message[] messages, out Publication[] publications, out Notification[] notifications)
    {
      // The out parameters are cleared first so that every return path leaves at most one of the
      // three arrays set.
      messages = null;
      publications = null;
      notifications = null;

      Message[] _messages;
      // JSON takes priority; the binary data is only read when no JSON string is given.
      if (json != null)
        _messages = Message.FromJsonMultiple(json);
      else if (bytes != null)
        _messages = Message.FromBinaryMultiple(bytes);
      else
        return false;
      // A null or empty parse result counts as failure, so the first element read below always
      // exists.
      if (_messages == null || _messages.Length == 0)
        return false;
      // Only the first message decides the kind of the whole batch; a client ID or a handshake
      // marks it as ordinary messages, and later entries are not checked.
      if (_messages[0].ClientId.HasValue || _messages[0].BayeuxChannel == MetaChannels.Handshake)
        messages = _messages;
      else if (_messages[0].BayeuxChannel == MetaChannels.Notify)
        notifications = Notification.FromMessages(_messages);
      else
        publications = Publication.FromMessages(_messages);
      // True means exactly one of messages, publications or notifications is set, depending on the
      // kind detected.
      return true;
    }
  }
}
