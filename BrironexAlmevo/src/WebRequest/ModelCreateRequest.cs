/*
 * Creates a model record by sending one ModelData's fields, plus the session's api_token, as POST
 * parameters. The address is built from the chosen organisation and the model's project. The
 * response is read as a ModelCreateResponse.
 */
using Brironex.Almevo.User;
using Brironex.Almevo.WebData;
using Brironex.Almevo.WebResponse;
using System.Collections.Generic;
using System.Globalization;

namespace Brironex.Almevo.WebRequest
{
    /// <summary>
    /// Creates the record of an uploaded and optimised model in the chosen project.
    /// </summary>
    class ModelCreateRequest : BaseGetRequest<ModelCreateRequest, ModelCreateResponse>
    {
        static string API_TOKEN = "api_token";
        private ModelData modelData;

        public ModelCreateRequest(ModelData modelData)
        {
            this.modelData = modelData;
            m_Method = RestSharp.Method.POST;
        }

        public override Dictionary<string, string> GetHeaders()
        {
            // No extra headers are needed, because the token travels as a parameter.
            return null;
        }

        public override Dictionary<string, string> GetParameters()
        {
            // Metrics is formatted with the invariant culture, so 1.5 is sent as 1.5 and not as
            // 1,5 on a machine set to a comma-decimal locale.
            return new Dictionary<string, string>()
            {
                {"name", modelData.Name },
                {"file_path", modelData.FilePath },
                {"size", modelData.Size.ToString() },
                {"source", modelData.Source },
                {"metrics", modelData.Metrics.ToString(CultureInfo.InvariantCulture) },
                {"up_axis", modelData.UpAxis.ToString() },
                {"folder_path", modelData.FolderPath },
                {"thumbnail", modelData.Thumbnail },
                {API_TOKEN, UserData.Instance.m_ApiToken }
            };
        }

        public override string GetRelativeURI()
        {
            // The organisation comes from the current UserData choice, while the project comes
            // from modelData. With organisation 7 and project 42, the path is
            // api/v1/org/7/project/42/model, and with no organisation at all, GetOrgID puts 0 in
            // the path.
            return "api/v1/org/" + UserData.Instance.GetOrgID() + "/project/" + modelData.ProjectId
                + "/model";
        }
    }
}
