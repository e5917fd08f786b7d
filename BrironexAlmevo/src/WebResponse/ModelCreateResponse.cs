/*
 * Carries a message and the id the server returns after a model is created.
 */
using RestSharp.Deserializers;

namespace Brironex.Almevo.WebResponse
{
    class ModelCreateResponse
    {
        [DeserializeAs(Name = "message")]
        public string Message { get; set; }

        [DeserializeAs(Name = "id")]
        public long Id { get; set; }
    }

}
