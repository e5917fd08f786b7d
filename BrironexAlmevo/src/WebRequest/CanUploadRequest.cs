using RestSharp;
using Brironex.Almevo.WebResponse;
using System.Collections.Generic;

namespace Brironex.Almevo.WebRequest
{
    /// <summary>
    /// Asks whether the current org and project may accept a model upload. The result is
    /// deserialised into CanUploadResponse and handed to OnRequestComplete.
    /// </summary>
    class CanUploadRequest : BaseGetRequest<CanUploadRequest, CanUploadResponse>
    {
        static string API_TOKEN = "api_token";

        public override Dictionary<string, string> GetHeaders()
        {
            return null;
        }

        public override Dictionary<string, string> GetParameters()
        {
            return new Dictionary<string, string>() { { API_TOKEN, User.UserData.Instance.m_ApiToken } };
        }

        public override string GetRelativeURI()
        {
            var userData = User.UserData.Instance;
            // The token travels as a parameter, in the query string, so the path that is
            // logged does not hold it, e.g. api/v1/org/7/project/12/model_upload_available.
            var uri = "api/v1/org/" + userData.GetOrgID() + "/project/" 
                + userData.GetProjectID() + "/model_upload_available";
            return uri;
        }

        protected override void HandleResponse(CanUploadResponse data)
        {

        }
    }
}
