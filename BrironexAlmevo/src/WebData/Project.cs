using Newtonsoft.Json;
using RestSharp.Deserializers;
using System.Collections.Generic;

namespace Brironex.Almevo.WebData
{
    class Project
    {
        [DeserializeAs(Name = "project_id")]
        public long ProjectId { get; set; }

        [DeserializeAs(Name = "name")]
        public string Name { get; set; }

        [DeserializeAs(Name = "description")]
        public string Description { get; set; }

        [DeserializeAs(Name = "models_data")]
        public List<Model> Models { get; set; }

        // This field has been added to match with the web app project structure for now
        public string ProjectName { get { return Name; } set { Name = value; } }
    }
}
