/*
 * POSTs an event name, user ID and description to a reporting endpoint on the default base URL;
 * nothing is done with the reply beyond the base callbacks.
 */
using Newtonsoft.Json;
using RestSharp;
using Brironex.Almevo.Controller;
using Brironex.Almevo.User;
using Brironex.Almevo.Utility;
using Brironex.Almevo.WebRequest;
using System.Collections.Generic;

namespace Brironex.Almevo.WebRequest
{
    internal class SlackRequest : BaseGetRequest<SlackRequest, object>
    {
        public static string EVENT_NAME = "event_name";
        public static string USER_ID = "user_id";
        public static string EVENT_DESC = "event_desc";
        public string eventName;
        public string userID;
        public string eventDesc;

        public SlackRequest(string eventName, string userID, string eventDesc) {
            this.eventName = eventName;
            this.userID = userID;
            this.eventDesc = eventDesc;
            // Set here because the base constructor leaves the method at its default.
            m_Method = Method.POST;

        }

        public override Dictionary<string, string> GetHeaders()
        {
            // AddHeaders treats an empty dictionary like null, so only the API key header is sent.
            return new Dictionary<string, string>();
        }

        public override Dictionary<string, string> GetParameters()
        {
            return new Dictionary<string, string>()
            {
                {EVENT_NAME, eventName },
                {USER_ID, userID },
                {EVENT_DESC, eventDesc }
            };
        }

        public override string GetRelativeURI()
        {
            return "api/v1/sentioEvent/report_slack";
        }

        /// <summary>
        /// Left empty, so callers learn of success only through OnRequestComplete.
        /// </summary>
        protected override void HandleResponse(object data)
        {
            
        }
    }
}
