/*
 * Fetches a CSRF token as raw text from the base domain with the default method and stores the
 * body in UserData.Instance.CSRFToken; as a raw request it also saves the session and XSRF cookies
 * on success.
 */
using RestSharp;
using Brironex.Almevo.User;
using Brironex.Almevo.Utility;
using System.Collections.Generic;

namespace Brironex.Almevo.WebRequest
{
    internal class CSRFRequest : BaseGetRequest<CSRFRequest, object>
    {
        public CSRFRequest() {
            m_RawResponse = true;
        }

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
            return "/csrf";
        }

        protected override string GetBaseURL()
        {
            return WebConfig.BASE_DOMAIN;
        }

        protected override void HandleRawResponse(string data)
        {
            UserData.Instance.CSRFToken = data;
        }
    }
}
