using Newtonsoft.Json;

namespace Brironex.Almevo.Optimize
{
    /// <summary>
    /// A message from the optimiser's socket, e.g. {"type":"response","status":"Success"}.
    /// </summary>
    class OptimizeModelSocketData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("status")]
        public string ResponseStatus { get; set; }
    }
}
