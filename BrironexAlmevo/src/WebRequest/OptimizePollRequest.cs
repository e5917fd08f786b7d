/*
 * Polls the optimization status of one request: a GET to the configured poll endpoint carries the
 * request id and the current session id as parameters, and each parsed response has its status
 * reported to Mixpanel as a tracking event. The request id is fixed at construction, while the
 * session id is read only when the parameters are built.
 */
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.User;
using Brironex.Almevo.Utility;
using Brironex.Almevo.WebResponse;
using RestSharp;
using System.Collections.Generic;

namespace Brironex.Almevo.WebRequest
{
    class OptimizePollRequest : BaseGetRequest<OptimizePollRequest, OptimizePollResponse>
    {
        private static string REQUEST_ID = "request_id";
        private static string SESSION_ID = "session_id";
        private string requestId;

        public OptimizePollRequest(string requestId)
        {
            m_Method = Method.GET;
            this.requestId = requestId;
        }

        protected override string GetBaseURL()
        {
            // The endpoint comes from shared configuration.
            return WebConfig.OPTIMIZE_POLL_URL;
        }

        public override Dictionary<string, string> GetHeaders()
        {
            return null;
        }

        public override Dictionary<string, string> GetParameters()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add(REQUEST_ID, requestId);
            // Read from the UserData singleton on every call, so a session id set after
            // construction is still the one sent.
            parameters.Add(SESSION_ID, UserData.Instance.Session_ID);
            return parameters;
        }

        public override string GetRelativeURI()
        {
            return "";
        }

        protected override void HandleResponse(OptimizePollResponse response)
        {
            // Only the status reaches the tracking event; no other part of the response is used
            // here.
            SendOptimizePollResponseEvent(response.Status);
        }

        private void SendOptimizePollResponseEvent(string status)
        {
            Dictionary<string, object> event_data = new Dictionary<string, object>();
            event_data.Add("description", "Optimization polling api response");
            event_data.Add("response_status", status);
            MixPanelManager.GetInstance().TrackAsync("polling-api-response", event_data);
        }
    }
}
