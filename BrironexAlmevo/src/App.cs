/*
 * Registers the plugin with Revit as an external application. On startup it loads the logging
 * configuration, records the Revit version, builds the ribbon tab with its panels and buttons,
 * creates the login, upload, Google login and view controllers, and logs in again from saved user
 * data. Other code reaches the running instance through App.Instance and calls its Show..., Login
 * and Logout methods. OnLoginSuccessful and OnLogoutSuccessful swap the shared login/logout
 * button's text and image and send an analytics event. A static constructor sets up Sentry error
 * reporting before any instance exists, and a test region holds helpers for family placement, OBJ
 * export, requests, settings and uploads.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using NLog;
using Sentry;
using System.Drawing;
using Brironex.Almevo.Controller;
using Brironex.Almevo.User;
using System.Diagnostics;
using Brironex.Almevo.WebResponse;
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.ExternalEvents;
using Brironex.Almevo.Update;
using System.Net.Security;
using System.Collections.Generic;
using Brironex.Almevo.WebRequest;
using Brironex.Almevo.Network;
using Brironex.Upload;

namespace Brironex.Almevo
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// Returns null until OnStartup assigns _app, so callers must not rely on it before Revit
        /// has started the plugin.
        /// </summary>
        public static App Instance => _app;

        internal static App _app = null;
        /// <summary>
        /// The four controllers are created in Initialize and stay null before it runs.
        /// </summary>
        private LoginController m_LoginController;
        private UploadController m_UploadController;
        private GoogleLoginController m_GoogleLoginController;
        private ViewController m_ViewController;

        private PushButtonData projectNameData;
        /// <summary>
        /// Assigned in CreateRibbonPanel; OnLoginSuccessful and OnLogoutSuccessful write to it, so
        /// they can only run after the ribbon has been built.
        /// </summary>
        private PushButton loginLogoutButton;

        static Logger logger = LogManager.GetCurrentClassLogger();
        public string revitVersion;
        /// <summary>
        /// Created in OnStartup; RaiseUpdateEvent only queues it, and Revit later runs
        /// UpdateVersionEventHandler in a context where API calls are allowed.
        /// </summary>
        ExternalEvent m_UpdatePluginEvent;

        // define the family with which you want to populate the test
        // project; it actually has to be found on your hard drive 
        public const string FamilyName = "mannequin";

        /// <summary>
        /// Family files are looked for in the same folder as the plugin assembly.
        /// </summary>
        static string _family_folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        const string _family_ext = "rfa";
        /// <summary>
        /// Filled lazily by FamilyPath on first read and reused afterwards.
        /// </summary>
        static string _family_path = null;


        /// <summary>
        /// Runs once, before the first use of App, so error reporting is active before OnStartup
        /// does any work.
        /// </summary>
        static App()
        {
            SentrySdk.Init("https://00000000000000000000000000000000@sentry.example/0");

            SentrySdk.ConfigureScope(scope =>
            {
                scope.Environment = "production";
            });

            // The event is AppDomain-wide, so it also sees unhandled exceptions from code in that
            // domain other than this plugin.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object; anything thrown that is not an Exception is not
            // reported.
            if (e.ExceptionObject is Exception exception)
            {
                SentrySdk.CaptureException(exception);
            }
        }

        public Result OnStartup(UIControlledApplication application)
        {
            // Loads NLog.config from beside the assembly first, so the debug lines below are
            // written with that configuration.
            NLog.LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(Utils.GetAssemblyDirectory() + "\\NLog.config");
            revitVersion = application.ControlledApplication.VersionName;
            logger.Debug("{0} Name:{1} Starting the plugin", revitVersion, application.ControlledApplication.VersionNumber);
            logger.Debug("Plugin version:{0}", Utils.GetAssemblyVersion());
            // Set before the ribbon and controllers are built, so code run by the steps below that
            // reads App.Instance finds this object.
            _app = this;
            // Initialize user data
            var userData = UserData.Instance;

            m_UpdatePluginEvent = ExternalEvent.Create(new UpdateVersionEventHandler());

            // Must come before Initialize: Initialize may log in straight away, and the success
            // callback updates loginLogoutButton, which exists only once the ribbon is created.
            CreateRibbonPanel(application);
            Initialize();
            // Tracks view switches so UserData always holds the view that was active before the
            // latest switch.
            application.ViewActivating += ViewActivating;

            // Update check, URL check and the plugin-loaded analytics event run last, after the UI
            // and controllers exist.
            VersionManager.Instance().CheckForUpdates();
            NetworkManager.Instance().CheckUrl();
            SendPluginLoadedEvent();

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Detaches the view handler added in OnStartup and flushes and closes NLog targets.
            application.ViewActivating -= ViewActivating;
            LogManager.Shutdown();
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        private void ViewActivating(object sender, ViewActivatingEventArgs args)
        {
            // CurrentActiveView is the view still active while the new one is being activated, so
            // this records the view being left.
            UserData.Instance.PreviousView = args.CurrentActiveView;
        }

        private void Initialize()
        {
            m_LoginController = new LoginController();
            m_UploadController = new UploadController();
            // The Google controller is given the login controller, so m_LoginController has to be
            // created first.
            m_GoogleLoginController = new GoogleLoginController(m_LoginController);
            m_ViewController = new ViewController();

            CheckAndShowUI();
        }

        public void CheckAndShowUI()
        {
            // Logs in again on startup only when the saved state says the user was logged in,
            // using the stored email and password.
            if (UserData.Instance.LoggedIn)
            {
                Login(UserData.Instance.m_Email, UserData.Instance.m_Password);
            }
        }

        public void ShowViewUI(Autodesk.Revit.DB.Document document)
        {
            m_ViewController.Document = document;
            m_ViewController.ShowUI();
        }

        public void ShowLoginUI()
        {
            m_LoginController.ShowLoginUI();
        }

        public void Login(string email, string password)
        {
            // An empty email or password never reaches the controller. The flag is cleared in
            // memory only; unlike Logout, no WriteSettings call follows. For example, saved
            // LoggedIn true with an empty stored password leaves the user logged out for this
            // session.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                UserData.Instance.LoggedIn = false;
                return;
            }
            m_LoginController.Login(email, password);
        }

        public void ShowUploadUI(Autodesk.Revit.DB.Document document)
        {
            // The controller needs the document before ShowUI is called, so the assignment comes
            // first.
            m_UploadController.Document = document;
            m_UploadController.ShowUI();
        }

        public void Logout()
        {
            // Clears the flag and persists it before updating the button, so the next startup does
            // not log in again; no request is sent from here.
            UserData.Instance.LoggedIn = false;
            UserData.Instance.WriteSettings();
            OnLogoutSuccessful();
        }

        public void GoogleLogin()
        {
            m_GoogleLoginController.Login();
        }

        public void OnLoginSuccessful()
        {
            // Turns the shared button into a Logout button; the same command class handles both
            // states.
            loginLogoutButton.ItemText = "Logout";
            loginLogoutButton.LargeImage = convertFromBitmap(Properties.Resources.logout);
            SendLoginEvent();
        }

        public void OnLogoutSuccessful()
        {
            loginLogoutButton.ItemText = "Login";
            loginLogoutButton.LargeImage = convertFromBitmap(Properties.Resources.login);
            SendLogoutEvent();
        }


        #region Helper Methods
        /// <summary>
        /// Builds one tab with six panels. Each PushButtonData names a command class in this
        /// assembly by full type name, and Revit creates that class when the button is clicked.
        /// </summary>
        private void CreateRibbonPanel(UIControlledApplication application)
        {
            string assemblyLoc = Utils.GetAssemblyLocation();
            var dir = Utils.GetAssemblyDirectory();

            // Creating Ribbon Tab
            string RibbonTabName = "Almevo™";
            application.CreateRibbonTab(RibbonTabName);

            //*************************************************************

            //Login Button
            RibbonPanel RibbonPanelLogin = application.CreateRibbonPanel(RibbonTabName, "Login");
            //===========================================

            loginLogoutButton = RibbonPanelLogin.AddItem(new PushButtonData("Login", "Login", assemblyLoc, typeof(Commands.LoginLogoutCmd).FullName)) as PushButton;
            // Every button image goes through convertFromBitmap, because Revit ribbon images are
            // WPF image sources rather than GDI bitmaps.
            loginLogoutButton.LargeImage = convertFromBitmap(Properties.Resources.login);
            loginLogoutButton.ToolTip = "Login into your Almevo account";
            // The help file path is one folder above the assembly directory.
            loginLogoutButton.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, dir + "\\..\\Help.html"));

            //*************************************************************

            //3D Views
            RibbonPanel RibbonPanel3DView = application.CreateRibbonPanel(RibbonTabName, "3D Views");
            //====================================
            PushButton pushButton3DView = RibbonPanel3DView.AddItem(new PushButtonData("Create3DView", "Create View", assemblyLoc, typeof(Commands.Create3DViewCmd).FullName)) as PushButton;
            pushButton3DView.LargeImage = convertFromBitmap(Properties.Resources.startview);
            pushButton3DView.ToolTip = "Create 3D View";
            // This button and the Select 3D Views, Upload and VR buttons share one availability
            // class, which Revit loads from assemblyLoc by this name to decide whether they are
            // enabled. The Login, About Us and Steps To Use buttons set none.
            pushButton3DView.AvailabilityClassName = "Brironex.Almevo.Commands.OtherCmdAvailablility";
            pushButton3DView.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, dir + "\\..\\Help.html"));

            RibbonPanel3DView.AddSeparator();
            PushButton pushButtonSelect3DView = RibbonPanel3DView.AddItem(new PushButtonData("Select3DView", "Select 3D Views", assemblyLoc, typeof(Commands.SelectViewCmd).FullName)) as PushButton;
            pushButtonSelect3DView.LargeImage = convertFromBitmap(Properties.Resources.scene);
            pushButtonSelect3DView.ToolTip = "Select 3D Views";
            pushButtonSelect3DView.AvailabilityClassName = "Brironex.Almevo.Commands.OtherCmdAvailablility";
            pushButtonSelect3DView.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, dir + "\\..\\Help.html"));
            //*************************************************************

            //Upload
            RibbonPanel RibbonPanelUpload = application.CreateRibbonPanel(RibbonTabName, "Upload");
            //====================================
            PushButton pushButtonUploadView = RibbonPanelUpload.AddItem(new PushButtonData("Upload", "Upload", assemblyLoc, typeof(Commands.UploadCmd).FullName)) as PushButton;
            pushButtonUploadView.LargeImage = convertFromBitmap(Properties.Resources.upload);
            pushButtonUploadView.ToolTip = "Upload the selected view of the model on Almevo";
            pushButtonUploadView.AvailabilityClassName = "Brironex.Almevo.Commands.OtherCmdAvailablility";
            pushButtonUploadView.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, dir + "\\..\\Help.html"));
            //*************************************************************


            //Oculus VR
            RibbonPanel RibbonPanelAccessCode = application.CreateRibbonPanel(RibbonTabName, "Oculus VR");
            //====================================
            PushButton pushButtonAccessCode = RibbonPanelAccessCode.AddItem(new PushButtonData("Oculus VR", "Almevo VR application", assemblyLoc, typeof(Commands.AccessCodeCmd).FullName)) as PushButton;
            pushButtonAccessCode.LargeImage = convertFromBitmap(Properties.Resources.accesscode);
            pushButtonAccessCode.ToolTip = "Access code for Almevo GearVR application to view the model in virtual reality";
            pushButtonAccessCode.AvailabilityClassName = "Brironex.Almevo.Commands.OtherCmdAvailablility";
            pushButtonAccessCode.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, dir + "\\..\\Help.html"));
            //*************************************************************


            //Helps
            RibbonPanel RibbonPanelAboutus = application.CreateRibbonPanel(RibbonTabName, "Help You");
            //====================================
            PushButton pushButtonAboutus = RibbonPanelAboutus.AddItem(new PushButtonData("AboutUs", "About Us", assemblyLoc, typeof(Commands.AboutUsCmd).FullName)) as PushButton;
            pushButtonAboutus.ToolTip = "About Almevo";
            pushButtonAboutus.LargeImage = convertFromBitmap(Properties.Resources.about_us);
            pushButtonAboutus.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, dir + "\\..\\Help.html"));

            //===========================================
            RibbonPanel RibbonPanelStepToUse = application.CreateRibbonPanel(RibbonTabName, "Instructions");
            PushButton pushButtonStepsToUse = RibbonPanelStepToUse.AddItem(new PushButtonData("StepsToUse", "Steps To Use", assemblyLoc, typeof(Commands.StepToUseCmd).FullName)) as PushButton;
            pushButtonStepsToUse.LargeImage = convertFromBitmap(Properties.Resources.Instructions);
            pushButtonStepsToUse.ToolTip = "How to use the plugin";
            pushButtonStepsToUse.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, dir + "\\..\\Help.html"));
        }

        /// <summary>
        /// Used by convertFromBitmap to free the GDI bitmap handle created by GetHbitmap.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Turns a resource bitmap into a WPF image for a ribbon button. The GDI handle from
        /// GetHbitmap is freed once the image is made.
        /// </summary>
        private BitmapSource convertFromBitmap(Bitmap bitmap)
        {
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                // Int32Rect.Empty converts the whole bitmap, and the zero palette handle means no
                // separate palette is supplied.
                return Imaging.CreateBitmapSourceFromHBitmap(
                              hBitmap,
                              IntPtr.Zero,
                              Int32Rect.Empty,
                              BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                // Runs even if the conversion throws, so each call releases its GDI handle.
                DeleteObject(hBitmap);
            }
        }

        public void RaiseUpdateEvent()
        {
            // Raise only queues the external event; the update handler runs later, when Revit
            // processes it.
            m_UpdatePluginEvent.Raise();
        }

        private void SendPluginLoadedEvent()
        {
            // Each analytics event sends a name plus a dictionary of properties; this one carries
            // only a description.
            Dictionary<string, object> eventData = new Dictionary<string, object>
                {
                    { "description", "Plugin loaded" }
                };
            MixPanelManager.GetInstance().TrackAsync("plugin-loaded", eventData);
        }

        private void SendLoginEvent()
        {
            Dictionary<string, object> eventData = new Dictionary<string, object>
                {
                    { "description", "Logged in" },
                    { "login_type", UserData.Instance.m_loginType}
                };
            MixPanelManager.GetInstance().TrackAsync("login", eventData);
        }

        private void SendLogoutEvent()
        {
            Dictionary<string, object> eventData = new Dictionary<string, object>
                {
                    { "description", "Logged out" }
                };
            MixPanelManager.GetInstance().TrackAsync("logout", eventData);
        }
        #endregion

        #region Test codes

        /// <summary>
        /// Combines the assembly folder with FamilyName and sets the extension, e.g. folder
        /// C:\Plugins gives C:\Plugins\mannequin.rfa.
        /// </summary>
        static string FamilyPath
        {
            get
            {
                if (_family_path == null)
                {
                    _family_path = Path.Combine(_family_folder, FamilyName );
                    _family_path = Path.ChangeExtension( _family_path, _family_ext );
                }
                return _family_path;
            }
        }

        /// <summary>
        /// Looks for a loaded family named FamilyName, and if none is loaded, loads it from
        /// FamilyPath and places one instance at the origin inside one transaction. When the family
        /// is already in the document, nothing is placed.
        /// </summary>
        private void TestPlacingMannequin(Document doc)
        {
            FilteredElementCollector elements = new FilteredElementCollector(doc)
              .OfClass(typeof(Family));

            Family fam = null;
            foreach (Element e in elements)
            {
                // Comparison is exact and case-sensitive, and a later match overwrites an earlier
                // one.
                if( e.Name.Equals( FamilyName ) )
                {
                    fam = e as Family;
                }
            }

            if (null == fam)
            {
                if (!File.Exists(FamilyPath))
                {
                    // Stops before opening a transaction when the family file is missing, so the
                    // document is left unchanged.
                    Utils.ErrorMsg(string.Format("Please ensure that the sample table family file '{0}' exists in '{1}'.", FamilyName, _family_folder));
                    return;
                }
                using (Transaction tx = new Transaction(doc))
                {
                    
                    tx.Start("Load Family");
                    doc.LoadFamily(FamilyPath, out fam);
                    
                    //Get the first type from the family and activate it if needed
                    FamilySymbol fs = null;
                    // The loop always stops at the first symbol id. That symbol is activated if it
                    // is inactive, since Revit requires an active symbol before an instance can be
                    // placed.
                    foreach (ElementId id in fam.GetFamilySymbolIds())
                    {
                        fs = doc.GetElement(id) as FamilySymbol;
                        if (fs.IsActive)
                        {
                            break;
                        }
                        fs.Activate();
                        break;
                    }

                    // The origin in Revit internal coordinates.
                    XYZ xyzInsertion = new XYZ(0, 0, 0);

                    // Placement errors of these three kinds are printed to the console, and the
                    // transaction is still committed, which keeps the loaded family.
                    try
                    {
                        doc.Create.NewFamilyInstance(xyzInsertion, fs, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    }
                    catch (Autodesk.Revit.Exceptions.ModificationOutsideTransactionException e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    catch( Autodesk.Revit.Exceptions.ArgumentException e )
                    {
                        Console.WriteLine(e.Message);
                    }
                    catch ( Autodesk.Revit.Exceptions.InvalidOperationException e )
                    {
                        Console.WriteLine(e.Message);
                    }

                    tx.Commit();
                }
            }
        }

        void TestObjExport(Document document)
        {
            Document doc = document;
            // The cast gives null when the active view is not a 3D view; the export result is
            // shown in a message box.
            View3D view = doc.ActiveView as View3D;
            System.Windows.Forms.MessageBox.Show(RevitOBJExport.Main.ExportView3D(doc, view, "D:\\MyTest.obj", 0.3048, 1, 8, true, false, false, true, true, true, 2, "textures", 1, 1, 1));
        }

        public void TestRequest()
        {
            // Requests a CSRF token, and once that request completes, sends a login request with
            // empty email and password.
            var request = new CSRFRequest();
            request.Execute();
            request.OnRequestComplete += (token) => {
                var loginRequest = new LoginRequest("", "");
                loginRequest.Execute();
                loginRequest.OnRequestComplete += (response) => {

                };
            };
        }

        public void TestSettings()
        {
            // Writes the LoggedIn flag straight through userSettings and saves it, without the App
            // login path or button update.
            UserData.Instance.userSettings.LoggedIn = true;
            UserData.Instance.userSettings.Save();
        }

        void TestUpload()
        {
            try
            {
                // Uploads one fixed local image; any exception is caught and printed with a
                // failure line instead of propagating.
                AlmevoUploadManager manager = new AlmevoUploadManager();
                manager.Upload(@"D:\UnityPlayGround\RevitPlugin\Almevo\Resources\user.png");
                Console.WriteLine("Image uploaded to AWS");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine("AWS upload failed");
            }
        }

        #endregion
    }
}
