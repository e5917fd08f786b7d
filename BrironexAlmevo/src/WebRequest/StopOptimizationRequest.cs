/*
 * Asks the server to stop an optimization by sending a GET to the configured stop endpoint with
 * the request id as its only parameter; the reply is typed as object and ignored.
 */
using Brironex.Almevo.Utility;
using RestSharp;
using System.Collections.Generic;

namespace Brironex.Almevo.WebRequest
{
    class StopOptimizationRequest : BaseGetRequest<StopOptimizationRequest, object>
    {
        /// <summary>
        /// Copied from WebConfig once, when the type is initialised, so GetBaseURL returns that
        /// value for every instance.
        /// </summary>
        private static string STOP_OPTIMIZATION_URL = WebConfig.STOP_OPTIMIZATION_URL;
        private static string REQUEST_ID = "request_id";

        private string requestId;

        public StopOptimizationRequest(string requestId)
        {
            m_Method = Method.GET;
            this.requestId = requestId;
        }

        protected override string GetBaseURL()
        {
            return STOP_OPTIMIZATION_URL;
        }

        public override Dictionary<string, string> GetHeaders()
        {
            return null;
        }

        public override Dictionary<string, string> GetParameters()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add(REQUEST_ID, requestId);
            return parameters;
        }

        public override string GetRelativeURI()
        {
            return "";
        }

        protected override void HandleResponse(object response)
        {
        }
    }
}
