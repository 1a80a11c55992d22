using System;
using System.Collections.Generic;
namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// This class represents a mesh message.
	/// </summary>
	internal class MeshMessage
	{
		/// <summary>
		/// Gets or sets the client ID.
		/// </summary>
		public Guid ClientId { get; set; }
		/// <summary>
		/// Gets or sets the client IDs.
		/// </summary>
		public Guid[] ClientIds { get; set; }
		/// <summary>
		/// Gets or sets the domain key.
		/// </summary>
		public Guid DomainKey { get; set; }
		/// <summary>
		/// Gets or sets the client.
		/// </summary>
		public ClientReference Client { get; set; }
		/// <summary>
		/// Gets or sets the clients.
		/// </summary>
		public ClientReference[] Clients { get; set; }
		/// <summary>
		/// Gets or sets the client count.
		/// </summary>
		public int ClientCount { get; set; }
		/// <summary>
		/// Gets or sets the channel.
		/// </summary>
		public string Channel { get; set; }
		/// <summary>
		/// Gets or sets the record.
		/// </summary>
		public Record Record { get; set; }
		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		public Message Message { get; set; }
		/// <summary>
		/// Gets or sets the type of the message.
		/// </summary>
		public MeshMessageType Type { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether the request was successful.
		/// </summary>
		public bool Successful { get; set; }
		/// <summary>
		/// Gets or sets the error that occurred.
		/// </summary>
		public string Error { get; set; }
		/// <summary>
		/// Gets whether the message is an indication.
		/// </summary>
		public bool IsIndication { get { return (Type == MeshMessageType.Notify || Type == MeshMessageType.Publish); } }
		/// <summary>
		/// Constructs an instance of the MeshMessage class.
		/// </summary>
		/// <param name="type">The message type.</param>
		public MeshMessage(MeshMessageType type)
		{
			Type = type;
		}
		/// <summary>
		/// Constructs an instance of the MeshMessage class.
		/// </summary>
		private MeshMessage()
		{
			
		}
		#region To Json
		/// <summary>
		/// Serializes the object to a JSON string.
		/// </summary>
		/// <returns>The JSON string.</returns>
		public string ToJson()
		{
			return ToJson(this);
		}
		/// <summary>
		/// Serializes the given object to a JSON string.
		/// </summary>
		/// <param name="mesh">The object.</param>
		/// <returns>The JSON string.</returns>
		public static string ToJson(MeshMessage mesh)
		{
			return VALMEBEX.Serializer.SerializeObject<MeshMessage>(mesh, Serialize);
		}
		/// <summary>
		/// Serializes the given object into a JSON object.
		/// </summary>
		/// <param name="obj">The object.</param>
		/// <param name="jsonObject">The resultant JSON object.</param>
		private static void Serialize(MeshMessage obj, Dictionary<string, string> jsonObject)
		{
			// Fields at their default value are left out, and the reader keeps the default, so
			// Guid.Empty, zero and null travel the same way as an absent field.
			if (obj.ClientId != Guid.Empty)
				jsonObject["clientId"] = VALMEBEX.Serializer.SerializeGuid(obj.ClientId);

			if (obj.ClientIds != null)
				jsonObject["clientIds"] = VALMEBEX.Serializer.SerializeGuidArray(obj.ClientIds);

			if (obj.DomainKey != Guid.Empty)
				jsonObject["domainKey"] = VALMEBEX.Serializer.SerializeGuid(obj.DomainKey);

			if (obj.Client != null)
				jsonObject["client"] = ClientReference.ToJson(obj.Client);

			if (obj.Clients != null)
				jsonObject["clients"] = ClientReference.ToJsonMultiple(obj.Clients);

			if (obj.ClientCount != 0)
				jsonObject["clientCount"] = VALMEBEX.Serializer.SerializeInteger(obj.ClientCount);

			if (obj.Channel != null)
				jsonObject["channel"] = VALMEBEX.Serializer.SerializeString(obj.Channel);

			if (obj.Record != null)
				jsonObject["record"] = Record.ToJson(obj.Record);

			if (obj.Message != null)
				jsonObject["message"] = Message.ToJson(obj.Message);

			// False is never written, and a receiver gets false from the unset property.
			if (obj.Successful)
				jsonObject["successful"] = VALMEBEX.Serializer.SerializeBoolean(obj.Successful);

			if (obj.Error != null)
				jsonObject["error"] = VALMEBEX.Serializer.SerializeString(obj.Error);

			// Type is always written, as its integer value, so renumbering MeshMessageType members
			// breaks exchange between nodes that disagree on the numbering.
			jsonObject["type"] = VALMEBEX.Serializer.SerializeInteger((int)obj.Type);
		}

		#endregion

		#region From Json
		/// <summary>
		/// De-serializes the specified JSON string into a MeshMessage object.
		/// </summary>
		/// <param name="meshJson">The JSON string.</param>
		/// <returns>The MeshMessage object.</returns>
		public static MeshMessage FromJson(string meshJson)
		{
			// Create builds the empty instance, and Deserialize is called for each field name with
			// its raw JSON value.
			return VALMEBEX.Serializer.DeserializeObject<MeshMessage>(meshJson, Create, Deserialize);
		}
		/// <summary>
		/// Creates an instance of the object.
		/// </summary>
		/// <returns>The object instance.</returns>
		private static MeshMessage Create()
		{
			// Used only by FromJson, so Type stays at the enum's default unless a "type" field
			// arrives.
			return new MeshMessage();
		}
		/// <summary>
		/// De-serializes the given JSON value and assigns it to the specified name.
		/// </summary>
		/// <param name="obj">The object.</param>
		/// <param name="name">The field name.</param>
		/// <param name="valueJson">The field JSON value.</param>
		private static void Deserialize(MeshMessage obj, string name, string valueJson)
		{
			// Unknown names fall through the switch and are ignored, and a field missing from the
			// JSON keeps its default.
			switch (name)
			{
				case "clientId":
					// Reading Value throws when the deserializer yields no value, rather than
					// leaving Guid.Empty.
					obj.ClientId = VALMEBEX.Serializer.DeserializeGuid(valueJson).Value;
					break;
				case "clientIds":
					obj.ClientIds = VALMEBEX.Serializer.DeserializeGuidArray(valueJson);
					break;
				case "domainKey":
					obj.DomainKey = VALMEBEX.Serializer.DeserializeGuid(valueJson).Value;
					break;
				case "client":
					obj.Client = ClientReference.FromJson(valueJson);
					break;
				case "clients":
					obj.Clients = ClientReference.FromJsonMultiple(valueJson);
					break;
				case "clientCount":
					obj.ClientCount = VALMEBEX.Serializer.DeserializeInteger(valueJson).Value;
					break;
				case "channel":
					obj.Channel = VALMEBEX.Serializer.DeserializeString(valueJson);
					break;
				case "record":
					obj.Record = Record.FromJson(valueJson);
					break;
				case "message":
					obj.Message = Message.FromJson(valueJson);
					break;
				case "successful":
					obj.Successful = VALMEBEX.Serializer.DeserializeBoolean(valueJson).Value;
					break;
				case "error":
					obj.Error = VALMEBEX.Serializer.DeserializeString(valueJson);
					break;
				case "type":
					// The integer is cast without a range check, so a number outside the enum
					// becomes an undefined MeshMessageType value.
					obj.Type = (MeshMessageType)VALMEBEX.Serializer.DeserializeInteger(valueJson).Value;
					break;
			}
		}

		#endregion
	}
}
