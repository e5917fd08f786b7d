using Brironex.Almevo.Controller;
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.User;
using Brironex.Almevo.Utility;
using Brironex.Almevo.WebResponse;
using System.Collections.Generic;

namespace Brironex.Almevo.WebRequest
{
    /// <summary>
    /// Logs in with email and password. CSRFRequest must have succeeded first so the token header
    /// and session cookies are available.
    /// </summary>
    internal class LoginRequest : BaseGetRequest<LoginRequest, LoginResponse>
    {
        public static string EMAIL = "email";
        public static string PASSWORD = "password";
        public static string SOURCE = "source";

        private string email;
        private string password;

        public LoginRequest(string email, string password)
        {
            this.email = email;
            this.password = password;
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
                {EMAIL, email},
                {PASSWORD, password },
                {SOURCE, "desktop" }
            };
        }

        public override string GetRelativeURI()
        {
            return "api/v1/user/plugin_signin";
        }

        /// <summary>
        /// Unlike a Google login, the password is kept and the login is written as logged in, so
        /// App.CheckAndShowUI logs in again after a restart.
        /// </summary>
        protected override void HandleResponse(LoginResponse data)
        {
            var userData = UserData.Instance;
            userData.m_UserID = data.UserId;
            userData.Name = data.Name;
            userData.m_Email = data.Email;
            userData.m_Password = password;
            userData.m_ApiToken = data.AuthKey;
            userData.m_loginType = LoginController.LoginType.SENTIO;
            userData.LoggedIn = true;
            userData.WriteSettings();
            userData.Session_ID = data.UserId + "_" + Utils.GetCurrentTimestamp();
            MixPanelManager.GetInstance().SetPeople();
        }
    }
}
