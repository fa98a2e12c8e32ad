/*
 * Holds one message as public fields: its type, numeric id, route string and JSON payload, all set
 * by the constructor.
 */
namespace Pomelo.DotNetClient
{
    public class Message
    {
        public MessageType type;
        public string route;
        public uint id;
        public SimpleJson.JsonObject data;

        public Message(MessageType type, uint id, string route, SimpleJson.JsonObject data)
        {
            this.type = type;
            this.id = id;
            this.route = route;
            this.data = data;
        }
    }
}
