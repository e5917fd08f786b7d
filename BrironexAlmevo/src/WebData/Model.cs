/*
 * Carries one model record from a RestSharp response. Each DeserializeAs attribute names the
 * property's JSON key.
 */
using Newtonsoft.Json;
using RestSharp.Deserializers;

namespace Brironex.Almevo.WebData
{
    class Model
    {
        [DeserializeAs(Name = "id")]
        public long Id { get; set; }

        [DeserializeAs(Name = "name")]
        public string Name { get; set; }

        [DeserializeAs(Name = "desc")]
        public string Description { get; set; }

        [DeserializeAs(Name = "scaling")]
        public int Scaling { get; set; }

        /// <summary>
        /// Gives the display text in list controls, which is null if the JSON has no name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
