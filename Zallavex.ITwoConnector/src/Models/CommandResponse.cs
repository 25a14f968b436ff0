/*
 * Shapes a reply; WebSocketService fills one, serializes it with JsonConvert and sends the JSON
 * text.
 */
namespace Zallavex.ITwoConnector.Models
{
    public class CommandResponse
    {
        public string Status { get; set; }
        public string Message { get; set; }
        public object Payload { get; set; }
        public string RequestId { get; set; }
    }
}
