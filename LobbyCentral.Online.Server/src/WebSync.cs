/*
 * Declares a static handler for the WebSync server's BeforeConnect event, which reads the incoming
 * connect message.
 */
using VALMEBEX.WebSync.Server;

namespace LobbyCentral_Online_Server
{
	public class WebSync
	{
        /// <summary>
        /// The attribute marks this static method as the BeforeConnect event handler.
        /// </summary>
        [WebSyncEvent(EventType.BeforeConnect)]

        public static void Authenticate(object sender, WebSyncEventArgs e){
            foreach(var msg in new[] { e.GetMessage() })
            {

            }
        }
	}
}
