/*
 * Drives login. It validates the entered email and password, fetches a CSRF token and then posts
 * the login request. On success it checks verification, plan and account state before marking the
 * user logged in. Outcomes that need Revit's API are raised as external events created in the
 * constructor, so their handlers run later in Revit's API context. The controller and LoginWindow
 * call each other: the window is built with the controller, and the controller shows errors, the
 * loader and the final close through the window.
 */
using Autodesk.Revit.UI;
using NLog;
using Brironex.Almevo.ExternalEvents;
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.UI;
using Brironex.Almevo.User;
using Brironex.Almevo.WebRequest;
using Brironex.Almevo.WebResponse;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Brironex.Almevo.Controller
{
    class LoginController
    {
        public enum LoginType { SENTIO, GOOGLE };

        public LoginWindow m_LoginWindow = null;

        /// <summary>
        /// A plan name that stops login and raises the upgrade event. It is compared with Equals,
        /// so the case must match exactly.
        /// </summary>
        public static string PLAN_FREELANCE = "freelance";

        private ExternalEvent verifyAccountEvent;

        private ExternalEvent accountExpiredEvent;

        private ExternalEvent freelancePlanEvent;

        /// <summary>
        /// A Win32 call used to bring Revit's main window forward after login.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SetForegroundWindow(IntPtr hwnd);

        /// <summary>
        /// ExternalEvent.Create works only inside a Revit API context, so this controller has to be
        /// constructed from one.
        /// </summary>
        public LoginController()
        {

            VerifyAccountEventHandler verifyAccountEventHandler = new VerifyAccountEventHandler();
            verifyAccountEvent = ExternalEvent.Create(verifyAccountEventHandler);
            AccountExpiredEventHandler accountExpiredEventHandler = new AccountExpiredEventHandler();
            accountExpiredEvent = ExternalEvent.Create(accountExpiredEventHandler);
            FreelancePlanEventHandler freelancePlanEventHandler = new FreelancePlanEventHandler();
            freelancePlanEvent = ExternalEvent.Create(freelancePlanEventHandler);
            InitWindow();
        }

        private void InitWindow()
        {
            // A closed WPF window cannot be shown again, so a new one is built in that case. A
            // window built but never shown also reports IsLoaded false, so the constructor's
            // window is replaced on the first ShowLoginUI.
            if (m_LoginWindow == null || !m_LoginWindow.IsLoaded )
            {
                m_LoginWindow = new LoginWindow(this);
            }
        }

        public void ShowLoginUI()
        {
            InitWindow();
            ShowLoginModalUI();
        }

        private void ShowLoginModalUI()
        {
            IntPtr revitHwnd = Process.GetCurrentProcess().MainWindowHandle;
            var windowHelper = new WindowInteropHelper(m_LoginWindow);
            windowHelper.Owner = revitHwnd;
            m_LoginWindow.ShowInTaskbar = false;
            // Show returns at once, so Revit stays usable while the window is open. The owner
            // keeps the window above Revit.
            m_LoginWindow.Show();
        }

        public void Logout()
        {
        }

        /// <summary>
        /// Rejects an invalid email or an empty password with a message before any request is sent.
        /// Otherwise it shows the loader and chains the two requests, so the login runs only after
        /// the CSRF request completes.
        /// </summary>
        public void Login(String email, String password)
        {
            if (Utils.IsValidEmail(email) == false)
            {
                ShowError("Please enter valid email"); return;
            }

            if (string.IsNullOrEmpty(password) == true)
            {
                ShowError("Password cannot be empty"); return;
            }

            ShowLoader(true);
            CSRFRequest csrfRequest = new CSRFRequest();
            LoginRequest request = new LoginRequest(email, password);
            request.OnRequestComplete += LoginSuccessful;
            request.OnReqestError += LoginFailed;
            // Both requests report errors to LoginFailed, so a CSRF failure shows the same
            // invalid-credentials text as a rejected login.
            csrfRequest.OnReqestError += LoginFailed;
            csrfRequest.OnRequestComplete += delegate (object token)
            {
                request.Execute();
            };
            csrfRequest.Execute();
        }

        /// <summary>
        /// Clears the logged-in flag first. It then stops early, each case raising its own event,
        /// for an unverified account or the freelance plan. PlanName must be non-null for the
        /// comparison. Otherwise it loads the organisations and decides in the callback.
        /// </summary>
        public void LoginSuccessful(LoginResponse response)
        {
            ShowLoader(false);
            UserData userData = UserData.Instance;
            userData.LoggedIn = false;
            if(response.Verified == 0)
            {
                verifyAccountEvent.Raise();
                return;
            }
            if(response.PlanName.Equals(PLAN_FREELANCE))
            {
                //raise freelance plan event and give popup to upgrade
                freelancePlanEvent.Raise();
                return;
            }
            // In the callback, an inactive account raises the expired event and logs in only when
            // the user has at least one organisation. An active account always logs in. Revit is
            // brought forward in every case.
            userData.GetOrganzationData(delegate (GetProjectResponse projectResponse) {
                if (response.IsActive == false)
                {
                    accountExpiredEvent.Raise();
                    if (userData.Orgs.Count > 0)
                    {
                        userData.LoggedIn = true;
                        CloseLoginWindow();
                    }
                }
                else
                {
                    userData.LoggedIn = true;
                    CloseLoginWindow();
                }
                BringRevitToForeground();
            });
        }

        private void BringRevitToForeground()
        {
            IntPtr revitHwnd = Process.GetCurrentProcess().MainWindowHandle;
            SetForegroundWindow(revitHwnd);
        }

        /// <summary>
        /// The server message is not shown; every failure displays the same text.
        /// </summary>
        public void LoginFailed(string message)
        {
            ShowLoader(false);
            ShowError("Invalid email or password");
        }

        private void ShowError(string error)
        {
            m_LoginWindow.ShowError(error);
        }

        public void ShowLoader(bool show)
        {
            m_LoginWindow.ShowLoader(show);
        }

        private void CloseLoginWindow()
        {
            m_LoginWindow.HandleLoginAndClose();
        }

        /// <summary>
        /// Reports a finished login to the app; it does not change UserData itself.
        /// </summary>
        public void LoggedIn()
        {
            App.Instance.OnLoginSuccessful();
        }
    }
}
