/*
 * Signs a user in with Google through an embedded browser window and a loopback redirect, using
 * the authorization-code flow with a PKCE verifier and a random state value. Login builds the
 * request, shows it in GoogleLoginWindow and waits on an HttpListener at a free local port for the
 * redirect. It then checks the returned state and hands the code, redirect URI and verifier to
 * LoginUsingAccessCode. That method reports success or failure through the LoginController given
 * to the constructor.
 */
using Newtonsoft.Json;
using Brironex.Almevo.UI;
using Brironex.Almevo.WebRequest;
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Brironex.Almevo.Controller
{
    class GoogleLoginController
    {
        const string clientID = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
        const string clientSecret = "YOUR_GOOGLE_CLIENT_SECRET";

        const string authorizationEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
        const string tokenEndpoint = "https://www.googleapis.com/oauth2/v4/token";

        LoginController m_LoginController;
        GoogleLoginWindow googleLoginWindow;

        public GoogleLoginController(LoginController loginController)
        {
            this.m_LoginController = loginController;
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at once
        /// so that HttpListener can take the same port afterward.
        /// </summary>
        public static int GetRandomUnusedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public async void Login()
        {
            // A window that isn't loaded (closed, or never shown) is replaced, since a closed WPF
            // window can't be shown again.
            if (googleLoginWindow == null || !googleLoginWindow.IsLoaded)
            {
                googleLoginWindow = new GoogleLoginWindow();
            }

            // Each value is 32 random bytes, or 43 base64url characters. State must come back
            // unchanged on the redirect. Only the verifier's SHA-256 goes into this request; the
            // verifier itself goes to the token exchange.
            string state = randomDataBase64url(32);
            string code_verifier = randomDataBase64url(32);
            string code_challenge = base64urlencodeNoPadding(sha256(code_verifier));
            const string code_challenge_method = "S256";

            string redirectURI = string.Format("http://{0}:{1}/", IPAddress.Loopback, GetRandomUnusedPort());
            HttpListener http = new HttpListener();
            http.Prefixes.Add(redirectURI);

            http.Start();
            
            string authorizationRequest = string.Format("{0}?response_type=code&scope=openid%20profile%20email&redirect_uri={1}&client_id={2}&state={3}&code_challenge={4}&code_challenge_method={5}",
            authorizationEndpoint,
                System.Uri.EscapeDataString(redirectURI),
                clientID,
                state,
                code_challenge,
                code_challenge_method);

            ShowGoogleModalUI(authorizationRequest);
            // Control returns to the caller here. The method resumes when the browser is
            // redirected to the listener, and only that first request is read before the listener
            // stops.
            var context = await http.GetContextAsync();
            http.Stop();
            googleLoginWindow.Owner = null;
            googleLoginWindow.Close();
            // An error parameter, a missing code or state, or a state that differs from the one
            // sent each ends the sign-in without any call to the login controller.
            if (context.Request.QueryString.Get("error") != null)
            {
                return;
            }

            if (context.Request.QueryString.Get("code") == null
                || context.Request.QueryString.Get("state") == null)
            {
                return;
            }

            string code = context.Request.QueryString.Get("code");
            string incoming_state = context.Request.QueryString.Get("state");
            if (incoming_state != state)
            {
                return;
            }
            LoginUsingAccessCode(code, redirectURI, code_verifier);
        }

        /// <summary>
        /// The requests are chained: GoogleLoginRequest runs only from the CSRF request's
        /// completion handler, and a failure in either one goes to LoginFailed.
        /// </summary>
        void LoginUsingAccessCode(string authToken, string redirectURI, string code_verifier)
        {
            m_LoginController.ShowLoader(true);
            CSRFRequest csrfRequest = new CSRFRequest();
            GoogleLoginRequest loginRequest = new GoogleLoginRequest(authToken, redirectURI, code_verifier);
            loginRequest.OnRequestComplete += LoginSuccessful;
            loginRequest.OnReqestError += LoginFailed;
            csrfRequest.OnReqestError += LoginFailed;
            csrfRequest.OnRequestComplete += delegate (object token)
            {
                loginRequest.Execute();
            };
            csrfRequest.Execute();
        }

        void LoginSuccessful(WebResponse.LoginResponse response)
        {
            m_LoginController.LoginSuccessful(response);
        }

        void LoginFailed(string message)
        {
            m_LoginController.LoginFailed(message);
        }

        void ShowGoogleModalUI(string authorizationRequest)
        {
            googleLoginWindow.AlmevoWebBrowser.Navigate(new System.Uri(authorizationRequest));
            googleLoginWindow.Owner = m_LoginController.m_LoginWindow;
            googleLoginWindow.ShowInTaskbar = false;
            googleLoginWindow.Show();
        }

        public static string randomDataBase64url(uint length)
        {
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            byte[] bytes = new byte[length];
            rng.GetBytes(bytes);
            return base64urlencodeNoPadding(bytes);
        }
        public static byte[] sha256(string inputString)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(inputString);
            SHA256Managed sha256 = new SHA256Managed();
            return sha256.ComputeHash(bytes);
        }
        /// <summary>
        /// Maps standard base64 to the URL-safe alphabet and drops padding. For example, the bytes
        /// FB FF encode to "+/8=" and come back as "-_8".
        /// </summary>
        public static string base64urlencodeNoPadding(byte[] buffer)
        {
            string base64 = Convert.ToBase64String(buffer);

            // Converts base64 to base64url.
            base64 = base64.Replace("+", "-");
            base64 = base64.Replace("/", "_");
            // Strips padding.
            base64 = base64.Replace("=", "");

            return base64;
        }
    }
}
