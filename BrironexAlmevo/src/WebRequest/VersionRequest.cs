/*
 * Fetches plugin version data with no headers or parameters; the relative URI itself carries the
 * request_src=revit query string, and the parsed VersionResponse is not acted on here.
 */
using Brironex.Almevo.WebResponse;

using System.Collections.Generic;

namespace Brironex.Almevo.WebRequest
{
    class VersionRequest : BaseGetRequest<VersionRequest, VersionResponse>
    {
        private static string API_TOKEN = "api_token=";
        public VersionRequest()
        {
        }
        #region IWebRequest implementation

        public override Dictionary<string, string> GetHeaders()
        {
            return null;
        }

        public override Dictionary<string, string> GetParameters()
        {
            return null;
        }

        public override string GetRelativeURI()
        {
            // The query sits in the path string because GetParameters supplies none.
            return "api/v1/sentio/sentioVersions?request_src=revit";
        }

        protected override void HandleResponse(VersionResponse data)
        {
        }
        #endregion
    }
}
