/*
 * Describes a HEAD request to a URL supplied by the caller, sending no API key, headers,
 * parameters or relative path, so only the address and the method reach the base request type.
 */
using Brironex.Almevo.Utility;
using RestSharp;
using System.Collections.Generic;

namespace Brironex.Almevo.WebRequest
{
    class HeadRequest : BaseGetRequest<HeadRequest, object>
    {
        private static string ZIP_NAME = "model_s3_zip";
        private static string RELATIVE_PATH = "relative_path";
        private static string REQUEST_ID = "request_id";
        private static string SOURCE = "request_src";
        private static string SESSION_ID = "session_id";

        private string url;

        /// <summary>
        /// The URL goes to the base constructor and is also kept here, because GetBaseURL returns
        /// this stored copy.
        /// </summary>
        public HeadRequest(string url) : base(url)
        {
            m_Method = Method.HEAD;
            this.url = url;
        }

        protected override string GetAPIKey()
        {
            return "";
        }

        protected override string GetBaseURL()
        {
            return url;
        }

        public override Dictionary<string, string> GetHeaders()
        {
            return null;
        }

        public override Dictionary<string, string> GetParameters()
        {
            return new Dictionary<string, string>();
        }

        public override string GetRelativeURI()
        {
            return "";
        }
    }
}
