/*
 * Carries one poll reply's status; the message key is capitalized as "Message".
 */
using RestSharp.Deserializers;

namespace Brironex.Almevo.WebResponse
{
    class OptimizePollResponse
    {
        [DeserializeAs(Name = "Message")]
        public string Message { get; set; }

        [DeserializeAs(Name = "status")]
        public string Status { get; set; }
    }
}
