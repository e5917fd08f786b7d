/*
 * Asks the optimization service, at its base URL with an empty path, to process an uploaded zip,
 * and reports each stage to Mixpanel. A request event is sent when the object is constructed, a
 * success event from HandleResponse, and a failure event after the base error handling. The
 * parameters carry the zip name, relative path, request ID, a fixed source and the session ID set
 * at login.
 */
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.User;
using Brironex.Almevo.Utility;
using System.Collections.Generic;

namespace Brironex.Almevo.WebRequest {
    internal class OptimizeRequest : BaseGetRequest<OptimizeRequest,object>
    {
        static string ZIP_NAME = "model_s3_zip";
        static string RELATIVE_PATH = "relative_path";
        static string REQUEST_ID = "request_id";
        static string SOURCE = "request_src";
        static string SESSION_ID = "session_id";

        private string zipName;
        private string relativePath;
        private string requestId;
        public OptimizeRequest(string zipName, string relativePath, string requestId)
        {
            m_Method = RestSharp.Method.POST;
            this.zipName = zipName;
            this.relativePath = relativePath;
            this.requestId = requestId;
            // Tracked at construction, not at Execute, so an instance that is built but never
            // executed still records a request event; zipName is assigned above because the event
            // reads it.
            SendOptimizationReqEvent();
        }

        /// <summary>
        /// Returns the same constant as the base implementation.
        /// </summary>
        protected override string GetAPIKey()
        {
            return WebConfig.API_KEY;
        }

        protected override string GetBaseURL()
        {
            return WebConfig.OPTIMIZE_URL;
        }

        public override Dictionary<string, string> GetHeaders()
        {
            return null;
        }

        public override Dictionary<string, string> GetParameters()
        {
            // Session_ID is read when Execute calls Setup, not at construction.
            return new Dictionary<string, string>()
            {
                {ZIP_NAME, zipName },
                {RELATIVE_PATH, relativePath },
                {REQUEST_ID, requestId },
                {SOURCE, "revit" },
                {SESSION_ID, UserData.Instance.Session_ID }
            };
        }

        public override string GetRelativeURI()
        {
            return "";
        }

        protected override void HandleResponse(object data)
        {
            // Runs only on a completed 2xx or 3xx response, before OnRequestComplete.
            SendOptimizationSuccessEvent();
        }

        protected override void HandleError(string message)
        {
            // Base handling runs first, so logging and OnReqestError happen before the failure
            // event; a null message is joined to the description as empty text.
            base.HandleError(message);
            SendOptimizationFailureEvent(message);
        }

        private void SendOptimizationReqEvent()
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("description", "Optimization api called" );
            param.Add("filename", zipName );
            param.Add("project_id", Brironex.Almevo.User.UserData.Instance.GetProjectID() );
            param.Add("org_id", Brironex.Almevo.User.UserData.Instance.GetOrgID());
            MixPanelManager.GetInstance().TrackAsync("optimization-api", param);
        }

        private void SendOptimizationSuccessEvent()
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("description", "Optimization api successful");
            param.Add("filename", zipName);
            param.Add("project_id", Brironex.Almevo.User.UserData.Instance.GetProjectID());
            param.Add("org_id", Brironex.Almevo.User.UserData.Instance.GetOrgID());
            MixPanelManager.GetInstance().TrackAsync("optimization-api-success", param);
        }

        private void SendOptimizationFailureEvent(string message)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("description", "Optimization api failed:"+message);
            param.Add("filename", zipName);
            param.Add("project_id", Brironex.Almevo.User.UserData.Instance.GetProjectID());
            param.Add("org_id", Brironex.Almevo.User.UserData.Instance.GetOrgID());
            MixPanelManager.GetInstance().TrackAsync("optimization-api-failed", param);
        }
    }
}
