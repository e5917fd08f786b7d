using Autodesk.Revit.DB;
using Brironex.Almevo.Controller;
using Brironex.Almevo.WebData;
using Brironex.Almevo.WebRequest;
using Brironex.Almevo.WebResponse;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brironex.Almevo.User
{
    /// <summary>
    /// What survives a restart, kept as JSON in the settings file (Utils.GetSettingsPath).
    /// </summary>
    class UserSettings
    {
        public bool LoggedIn;
        public string Email;
        public string Password;
        public LoginController.LoginType LoginType;

        public static UserSettings Load()
        {
            Utils.CreateSettingsFile();
            return JsonConvert.DeserializeObject<UserSettings>(File.ReadAllText(Utils.GetSettingsPath())) ?? new UserSettings();
        }

        public void Save()
        {
            File.WriteAllText(Utils.GetSettingsPath(), JsonConvert.SerializeObject(this));
        }
    }

    /// <summary>
    /// The session every part reads: who is logged in, the server session, the organisations with
    /// the chosen organisation and project, the running upload and the known plugin versions.
    /// </summary>
    class UserData
    {
        private static UserData instance;
        public static UserData Instance => instance ?? (instance = new UserData());

        public UserSettings userSettings;

        public bool LoggedIn;
        public string m_Email;
        public string m_Password;
        public long m_UserID;
        public string Name;
        public LoginController.LoginType m_loginType;
        public string m_ApiToken;
        public string Session_ID;

        public string CSRFToken;
        public string m_LaravelSession;
        public string m_XSRFToken;

        public List<Org> Orgs = new List<Org>();
        public Org m_SelectedOrg;
        public Project m_SelectedProject;

        public List<string> m_SelectedViews = new List<string>();
        public UploadController.UploadStatus m_UploadStatus = UploadController.UploadStatus.IDLE;
        public long uploadStartTime;
        public string ThumbnailName;
        public Action OnUploadCancelled;

        public Version m_LatestVersion;
        public Version m_MinVersion;

        public View PreviousView;

        /// <summary>
        /// Reads the settings file, so a login written before a restart is restored.
        /// </summary>
        internal UserData()
        {
            userSettings = UserSettings.Load();
            LoggedIn = userSettings.LoggedIn;
            m_Email = userSettings.Email;
            m_Password = userSettings.Password;
            m_loginType = userSettings.LoginType;
        }

        public void WriteSettings()
        {
            userSettings.LoggedIn = LoggedIn;
            userSettings.Email = m_Email;
            userSettings.Password = m_Password;
            userSettings.LoginType = m_loginType;
            userSettings.Save();
        }

        /// <summary>
        /// Fetches the organisations with their projects and models into Orgs, then calls back.
        /// </summary>
        public void GetOrganzationData(Action<GetProjectResponse> callback)
        {
            GetProjectRequest request = new GetProjectRequest();
            request.OnRequestComplete += callback;
            request.Execute();
        }

        /// <summary>
        /// The organisation chosen in the upload window, else the first one.
        /// </summary>
        public Org GetSelectedOrg()
        {
            return m_SelectedOrg ?? Orgs.FirstOrDefault();
        }

        public long GetOrgID()
        {
            Org org = GetSelectedOrg();
            return org != null ? org.OrgId : 0;
        }

        public long GetProjectID()
        {
            return m_SelectedProject != null ? m_SelectedProject.ProjectId : 0;
        }
    }
}
