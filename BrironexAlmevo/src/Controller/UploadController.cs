/*
 * Coordinates the upload window for a document. It binds the project list and shows the window
 * modally over Revit. It asks the server whether the account may upload, then either starts the
 * upload in the window or shows the refusal. Thumbnail export needs Revit's API, so it is raised
 * as an external event created in the constructor. The Document property must be set before the
 * path helpers read it, and Dispose clears it. The controller also sends analytics events when the
 * dialog opens and when the account limit is hit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using NLog;
using RestSharp;
using Brironex.Almevo.ExternalEvents;
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.UI;
using Brironex.Almevo.User;
using Brironex.Almevo.WebRequest;
using Brironex.Almevo.WebResponse;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.IO.Compression;
using System.Windows.Interop;
using Brironex.Upload;
using Newtonsoft.Json;

namespace Brironex.Almevo.Controller
{
    class UploadController
    {
        /// <summary>
        /// Upload states. The availability check for the other commands enables them only while the
        /// status kept in UserData is IDLE.
        /// </summary>
        public enum UploadStatus
        {
            IDLE,
            EXPORTING_THUMBNAIL,
            ZIPPING,
            EXPORTING,
            UPLOADING,
            OPTIMIZAING,
            UPDATING_ON_SERVER,
            COMPLETE,
            UPLOAD_CANCELLED
        };

        public Document Document
        {
            get;
            set;
        }

        UploadWindow m_UploadWindow = null;

        private ExternalEvent uploadEvent;

        private ExternalEvent exportThumbEvent;

        /// <summary>
        /// ExternalEvent.Create needs a Revit API context, so this constructor must run inside one.
        /// </summary>
        public UploadController()
        {
            InitWindow();
            UploadEventHandler handler = new UploadEventHandler();
            uploadEvent = ExternalEvent.Create(handler);
            ExportThumbnailEventHandler exportThumbnailEventHandler = new ExportThumbnailEventHandler();
            exportThumbEvent = ExternalEvent.Create(exportThumbnailEventHandler);
        }
        
        private void InitWindow()
        {
            // A closed window cannot be reopened, so a new one is built when the old one is gone
            // or not loaded.
            if (m_UploadWindow == null || !m_UploadWindow.IsLoaded)
            {
                m_UploadWindow = new UploadWindow(this);
            }
        }

        public void ShowUI()
        {
            // The project list is rebound before showing, so the window opens with the current
            // data.
            InitWindow();
            OnProjectData();

            //Show Upload UI
            ShowUploadWindowModalUI();
        }

        private void ShowUploadWindowModalUI()
        {
            SendUploadDlgEvent();
            IntPtr revitHwnd = Process.GetCurrentProcess().MainWindowHandle;
            var windowHelper = new WindowInteropHelper(m_UploadWindow);
            windowHelper.Owner = revitHwnd;
            m_UploadWindow.ShowInTaskbar = false;
            // ShowDialog blocks until the window closes, so ShowUI returns only after the user is
            // done with it.
            m_UploadWindow.ShowDialog();
        }

        private void GetOrganizationData()
        {
            GetProjectRequest request = new GetProjectRequest();
            request.OnRequestComplete += delegate (GetProjectResponse response)
            {
                OnProjectData();
            };
            request.Execute();
        }

        private void OnProjectData()
        {
            m_UploadWindow.BindProjectList();
        }

        public void Logout()
        {
            // The window is closed before the app logs the user out.
            m_UploadWindow.Close();
            App.Instance.Logout();
        }

        /// <summary>
        /// Records the start time in UserData, then asks the server whether this account may
        /// upload. The answer arrives in CanUploadCompleted.
        /// </summary>
        public void Upload()
        {
            UserData.Instance.uploadStartTime = Utils.GetCurrentTimestamp();
            CanUploadRequest canUploadRequest = new CanUploadRequest();
            canUploadRequest.OnRequestComplete += CanUploadCompleted;
            canUploadRequest.Execute();
        }

        public void UploadOnUIThread()
        {
            m_UploadWindow.OnUploadStart();
        }

        public void ContinueUpload()
        {
            // Raising the event defers the thumbnail export to Revit's API context. The handler
            // runs after control returns to Revit.
            exportThumbEvent.Raise();
        }

        private string GetExportPath()
        {
            // Example: export directory D:\out and document C:\m\Tower.rvt give D:\out\Tower. A
            // null Document throws here.
            string outputRelDirName = Utils.GetExportDirectory();
            string fileName = GetFileName();
            return outputRelDirName + @"\" + fileName;
        }

        private string GetFileName()
        {
            return Path.GetFileNameWithoutExtension(Document.PathName);
        }

        private void CannotUpload(String message)
        {
            SendAccountLimitExceededEvent();
            m_UploadWindow.CannotUploadAlert(message);
        }

        /// <summary>
        /// An allowed upload starts in the window. A refusal sends the limit-exceeded event and
        /// shows the server's message.
        /// </summary>
        private void CanUploadCompleted(CanUploadResponse response)
        {
            if (response.IsAllowed)
            {
                UploadOnUIThread();
            }
            else
            {
                CannotUpload(response.Message);
            }
        }

        public void RefreshProjects()
        {
            m_UploadWindow.BindProjectList();
        }

        public void Dispose()
        {
            // Only the document reference is dropped; the window and the external events are kept.
            Document = null;
        }

        private void SendUploadDlgEvent()
        {
            Dictionary<string, object> properties = new Dictionary<string, object>();
            properties.Add("description", "Upload dialog shown");
            MixPanelManager.GetInstance().TrackAsync("upload-dialog-shown", properties);
        }

        private void SendAccountLimitExceededEvent()
        {
            Dictionary<string, object> properties = new Dictionary<string, object>();
            properties.Add("description", "Account model limit exceeded during upload in REVIT's SentioVR plugin");
            MixPanelManager.GetInstance().TrackAsync("account-limit-exceeded", properties);
        }
    }
}
