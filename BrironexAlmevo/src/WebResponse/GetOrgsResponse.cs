/*
 * Describes a response that lists organizations. Each has an access code, a role and nested
 * projects that in turn hold models, filled by RestSharp from the JSON keys shown.
 */
using RestSharp.Deserializers;
using Brironex.Almevo.WebData;
using System.Collections.Generic;

namespace Brironex.Almevo.WebResponse
{
    class GetProjectResponse
    {
        [DeserializeAs(Name = "message")]
        public string Message { get; set; }

        [DeserializeAs(Name = "org_data")]
        public List<Org> Orgs { get; set; }
    }

    class Org
    {
        [DeserializeAs(Name = "org_id")]
        public long OrgId { get; set; }

        [DeserializeAs(Name = "org_name")]
        public string Name { get; set; }

        [DeserializeAs(Name = "creator")]
        public string Creator { get; set; }

        [DeserializeAs(Name = "role")]
        public string Role { get; set; }

        [DeserializeAs(Name = "org_access_code")]
        public string AccessCode { get; set; }

        [DeserializeAs(Name = "projects")]
        public List<Project> Projects { get; set; }

        /// <summary>
        /// Alias of Name, so both properties read and write the same org_name value.
        /// </summary>
        public string DisplayName { get { return Name; } set { Name = value; } }
    }
}
