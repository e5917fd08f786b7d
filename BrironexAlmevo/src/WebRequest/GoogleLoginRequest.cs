/*
 * Exchanges a Google authorization code, redirect URI and code verifier for a login by POSTing
 * them as form fields, with the stored CSRF token as a header, so a CSRFRequest must have finished
 * first. On success the typed LoginResponse fills the shared UserData, saves settings, starts a
 * session ID and updates the Mixpanel people profile.
 */
using Brironex.Almevo.Controller;
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.User;
using Brironex.Almevo.Utility;
using Brironex.Almevo.WebRequest;
using Brironex.Almevo.WebResponse;
using System.Collections.Generic;

namespace Brironex.Almevo.WebRequest
{
    internal class GoogleLoginRequest : BaseGetRequest<GoogleLoginRequest, LoginResponse>
    {
        public static string AUTH_CODE = "auth_code";
        public static string REDIRECTION_URI = "redirection_uri";
        public static string CODE_VERIFIER = "code_verifier";
        public static string SOURCE = "source";

        private string authCode;
        private string redirectionURI;
        private string codeVerifier;

        public GoogleLoginRequest(string authCode, string redirectionURI, string codeVerifier) {
            this.authCode = authCode;
            this.redirectionURI = redirectionURI;
            this.codeVerifier = codeVerifier;
            // POST makes the four parameters travel as form fields rather than in the query
            // string.
            m_Method = RestSharp.Method.POST;
        }

        public override Dictionary<string, string> GetHeaders()
        {
            return new Dictionary<string, string>()
            {
                {WebConfig.X_CSRF_TOKEN_PARAM, UserData.Instance.CSRFToken },
            };
        }
        public override Dictionary<string, string> GetParameters()
        {
            return new Dictionary<string, string>()
            {
                {AUTH_CODE, authCode},
                {REDIRECTION_URI, redirectionURI },
                {CODE_VERIFIER, codeVerifier },
                {SOURCE, "desktop" }
            };
        }

        public override string GetRelativeURI()
        {
            return "api/v1/user/g_plugin_signin";
        }

        protected override void HandleResponse(LoginResponse data)
        {
            var userData = UserData.Instance;
            userData.m_UserID = data.UserId;
            userData.Name = data.Name;
            userData.m_Email = data.Email;
            userData.m_ApiToken = data.AuthKey;
            // WriteSettings runs while LoggedIn is false, and the flag turns true only after the
            // settings are written.
            userData.LoggedIn = false;
            userData.m_loginType = LoginController.LoginType.GOOGLE;
            userData.WriteSettings();
            userData.LoggedIn = true;
            // Built from the user ID and the current timestamp, e.g. user 42 gives "42_" followed
            // by the timestamp.
            userData.Session_ID = data.UserId + "_" + Utils.GetCurrentTimestamp();
            MixPanelManager.GetInstance().SetPeople();
        }
    }
}
