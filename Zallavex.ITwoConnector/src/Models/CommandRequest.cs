/*
 * Holds the fields of one incoming command as settable strings, with no validation or defaults of
 * its own.
 */
namespace Zallavex.ITwoConnector.Models
{
    public class CommandRequest
    {
        public string ITwoCommand { get; set; }
        public string ObjectPath { get; set; }
        public string InputFileContent { get; set; }
        public string Data { get; set; }
        public string RequestId { get; set; }
        public string BoqId { get; set; }
    }
}
