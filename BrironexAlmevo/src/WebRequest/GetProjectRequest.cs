using Brironex.Almevo.User;
using Brironex.Almevo.WebResponse;
using System.Collections.Generic;

namespace Brironex.Almevo.WebRequest
{
    /// <summary>
    /// Fetches the user's organisations, each with its projects and their models, into UserData.
    /// </summary>
    class GetProjectRequest : BaseGetRequest<GetProjectRequest, GetProjectResponse>
    {
        static string API_TOKEN = "api_token";

        public override Dictionary<string, string> GetHeaders()
        {
            return null;
        }

        public override Dictionary<string, string> GetParameters()
        {
            return new Dictionary<string, string>() { { API_TOKEN, UserData.Instance.m_ApiToken } };
        }

        public override string GetRelativeURI()
        {
            return "api/v1/user/org_projects";
        }

        /// <summary>
        /// A missing list is stored as empty, so callers can count Orgs.
        /// </summary>
        protected override void HandleResponse(GetProjectResponse data)
        {
            UserData.Instance.Orgs = data.Orgs ?? new List<Org>();
        }
    }
}
