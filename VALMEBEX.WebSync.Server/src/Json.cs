/*
 * Converts objects to and from JSON text in UTF-8 using DataContractJsonSerializer. The untyped
 * Serialize uses the object's runtime type, so a null argument throws, while Serialize<T> uses the
 * declared T; Deserialize<T> reads the text back into a T.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace VALMEBEX.WebSync.Server {
  internal class Json {
    public static string Serialize(object o)
    {
      using (MemoryStream s = new MemoryStream() )
      {
        DataContractJsonSerializer ser = new DataContractJsonSerializer(o.GetType());
        ser.WriteObject(s, o);
        byte[] bytes = s.ToArray();
        return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
      }
    }

    public static string Serialize<T>(T item)
    {
      using (MemoryStream s = new MemoryStream())
      {
        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
        ser.WriteObject(s, item);
        byte[] bytes = s.ToArray();
        return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
      }
    }

    public static T Deserialize<T>(string json)
    {
      using (var s = new MemoryStream(Encoding.UTF8.GetBytes(json)))
      {
        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
        return (T)ser.ReadObject(s);
      }
    }
  }
}
