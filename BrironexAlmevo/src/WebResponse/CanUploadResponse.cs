/*
 * Carries the server's answer on whether an upload is allowed, with a message and a project list
 * left untyped as objects.
 */
using System.Collections.Generic;
using RestSharp.Deserializers;

namespace Brironex.Almevo.WebResponse
{
    class CanUploadResponse
    {
        [DeserializeAs(Name = "message")]
        public string Message { get; set; }

        [DeserializeAs(Name = "is_allowed")]
        public bool IsAllowed { get; set; }

        [DeserializeAs(Name = "project_list")]
        public List<object> Projects { get; set; }
    }
}
