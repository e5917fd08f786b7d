/*
 * Runs the export-and-upload pipeline for the active Revit document. Execute shows a modeless
 * progress window and starts Upload. Upload exports the default 3D view to OBJ inside a
 * transaction, then zips the export folder on a thread-pool task and sends it to AWS. On success,
 * it hands the zip path to the optimize handler. UserData's upload status moves through EXPORTING,
 * ZIPPING, UPLOADING and OPTIMIZAING, and UploadTaskFailed resets it to IDLE. Stop rolls back an
 * open export transaction and cancels the token the later steps check.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using NLog;
using RevitOBJExport;
using Brironex.Almevo.ExternalEvents;
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.UI;
using Brironex.Almevo.User;
using Brironex.Almevo.WebRequest;
using Brironex.Almevo.WebResponse;
using Brironex.Upload;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;

namespace Brironex.Almevo.ExternalEvents
{
    class UploadEventHandler : IExternalEventHandler, IUploadProcess
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        Document document;
        UIApplication uIApplication;
        ProgressBarWindow m_ProgressBarWindow;
        StopOptimizationWindow m_StopOptimizationWindow;

        ExternalEvent uploadSuccessfulEvent;
        ExternalEvent optimizeModelEvent;
        ExternalEvent uploadNativeModelEvent;
        OptimizeModelEventHandler optimizeHandler;    
        /// <summary>
        /// Made fresh on each Execute. Its token is read by Zip, UploadToAWS and the task, so a
        /// single Cancel in Stop reaches all three.
        /// </summary>
        CancellationTokenSource source;
        CancellationToken token;

        /// <summary>
        /// Holds the transaction opened by Upload so that Stop can roll it back. It is null outside
        /// the export.
        /// </summary>
        Transaction currentTransaction = null;
        /// <summary>
        /// Stop uses source, which is first set here, so Stop works only after Execute has run.
        /// </summary>
        public void Execute(UIApplication app)
        {           
            document = app.ActiveUIDocument.Document;
            uIApplication = app;

            UploadSuccessfulEventHandler uploadSuccessfulEventHandler = new UploadSuccessfulEventHandler();
            uploadSuccessfulEvent = ExternalEvent.Create(uploadSuccessfulEventHandler);
            uploadNativeModelEvent = ExternalEvent.Create(new UploadModelEventHandler());
            optimizeHandler = new OptimizeModelEventHandler();
         
            ShowProgressWindowModalUI();
            source = new CancellationTokenSource();
            token = source.Token;

            Upload();
        }

        void ShowProgressWindowModalUI()
        {
            if (m_ProgressBarWindow == null || !m_ProgressBarWindow.IsLoaded)
            {
                m_ProgressBarWindow = new ProgressBarWindow(this);
            }

            IntPtr hwnd = Process.GetCurrentProcess().MainWindowHandle;
            WindowInteropHelper wih = new WindowInteropHelper(m_ProgressBarWindow);
            wih.Owner = hwnd;

            m_ProgressBarWindow.ShowInTaskbar = false;
            m_ProgressBarWindow.Show();
        }

        /// <summary>
        /// As an async void method, Upload runs synchronously up to its await. Execute therefore
        /// returns once the export has committed and the task has started, and no caller awaits the
        /// rest.
        /// </summary>
        async void Upload()
        {
            // The transaction is committed once the export is done, still inside Execute (Revit's
            // API context), and rolled back on an export failure.
            this.currentTransaction = new Transaction(this.document, "Upload to Almevo");
            this.currentTransaction.Start();

            SendUploadStartedEvent();
            logger.Debug("Upload triggered by user");
            UserData userData = UserData.Instance;
            // Set before Export so that anything reading UserData sees EXPORTING during the long
            // synchronous export.
            userData.m_UploadStatus = Controller.UploadController.UploadStatus.EXPORTING;
            if (!Export())
            {
                logger.Debug("Could not export. Exiting...");
                this.currentTransaction.RollBack();
                this.currentTransaction = null;
                UploadTaskFailed();
                return;
            }
            logger.Debug("Exported successfully");
            this.currentTransaction.Commit();
            this.currentTransaction = null;

            m_ProgressBarWindow.Increment(10);
            string fileToUpload = "";

            // Zipping and uploading run on a thread-pool thread, so the lambda touches the window
            // only through calls marked for the UI thread.
            await Task.Run(async () =>
            {
                userData.m_UploadStatus = Controller.UploadController.UploadStatus.ZIPPING;
                // Zip returns null both on a cancel and on any failure, and both end the same way,
                // with the status reset to IDLE.
                fileToUpload = Zip(token);
                if (fileToUpload == null)
                {
                    logger.Debug("Could not zip. Exiting...");
                    UploadTaskFailed();
                    return;
                }

                m_ProgressBarWindow.Increment(20);
                userData.m_UploadStatus = Controller.UploadController.UploadStatus.UPLOADING;
                // Start point for the time_taken value that SendObjExportEvent reports.
                long starttime = Utils.GetCurrentTimestamp();
                // A false result covers a cancel before sending, an exception already reported
                // inside UploadToAWS, or an unsuccessful result from UploadAsync.
                if (!await UploadToAWS(fileToUpload, token))
                {
                    UploadTaskFailed("Failed to upload. Please retry");
                    return;
                }

                m_ProgressBarWindow.Increment(100);
                SendObjExportEvent(starttime);

                // A Stop during the upload skips optimization, and the window is left showing the
                // stop UI that Stop switched it to.
                if (token.IsCancellationRequested)
                {
                    return;
                }
               
                userData.m_UploadStatus = Controller.UploadController.UploadStatus.OPTIMIZAING;
                m_ProgressBarWindow.CloseOnUIThread();
                // The status set above stays as it is until other code changes it.
                optimizeHandler.Raise(fileToUpload);
            }, token);
        }

        public string GetName()
        {
            return "Upload";
        }

        /// <summary>
        /// Returns false, with a message to the user, when the document has no file name because it
        /// was never saved, or when the exporter's result text lacks "Successful".
        /// </summary>
        bool Export()
        {
            logger.Debug("Export started");
            var filename = Utils.GetFileName(document.PathName);
            if (string.IsNullOrEmpty(filename))
            {
                Utils.InfoMsg("Save your project");
                return false;
            }

            View3D view3D = Utils.GetDefault3DView(document);
            // With export root X and file name N, the OBJ is written to X\N\N.obj, inside the
            // folder that Zip later archives as a whole.
            var exportPath = Utils.GetExportPath(document.PathName) + "\\" + filename;
            Directory.CreateDirectory(exportPath);
            var filepath = exportPath + "\\" + filename + ".obj";

            if (Main.ExportView3D(document, view3D, filepath, 0.3048, 1, 8, true, false, false, true, true, true, 2.0, "textures", 1, 1, 1).Contains("Successful"))
            {
                return true;
            }
            else
            {
                var message = "Could not upload model. Try again.";
                Utils.InfoMsg(message);
                SendExportFailedEvent(message);
                return false;
            }
        }

        string Zip(CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested)
                {
                    return null;
                }
                var basepath = Utils.GetExportPath(document.PathName);
                // The archive goes beside X as X-<timestamp>.zip instead of inside it, so it isn't
                // among the files being archived. The timestamp keeps repeat uploads from
                // colliding.
                var zipPath = basepath + "-" + Utils.GetCurrentTimestamp() + ".zip";
                ZipFile.CreateFromDirectory(basepath, zipPath);
                logger.Debug("Zip process completed");
                return zipPath;
            }
            catch (Exception ex)
            {
                // Zip errors go only to analytics; UploadTaskFailed then closes the window with no
                // message.
                SendZipFailedEvent(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns the result of UploadAsync. On an exception it sends an analytics event, shows a
        /// message, logs, posts to Slack and returns false. The Slack post carries the selected
        /// organisation's access code, or an empty one if none is selected.
        /// </summary>
        async Task<bool> UploadToAWS(string fileToUpload, CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested)
                {
                    return false;
                }
                SendObjExportStartedEvent();
                logger.Debug("Uploading to AWS:{0}", fileToUpload);
                bool isSuccessful = await new AlmevoUploadManager().UploadAsync(fileToUpload, token);
                logger.Debug("Uploaded to AWS completed");
                return isSuccessful;
            }
            catch (Exception ex)
            {
                SendObjExportFailedEvent(ex.ToString());
                Utils.InfoMsg("Could not upload model. Please retry.");
                Console.WriteLine(ex.Message);
                logger.Debug("Uploading to AWS failed:{0}", ex.Message);

                var org = UserData.Instance.GetSelectedOrg();
                string accessCode = (org != null) ? org.AccessCode : "";
                string crashMessage = string.Format("\nName:{0}\nReason:{1}\nSource:{2}\nAccessCode:{3}", fileToUpload, ex.Message, "revit", accessCode);
                SlackRequest request = new SlackRequest("model-upload-failed", "0", crashMessage);
                request.Execute();
                return false;
            }
        }

        void SendObjExportStartedEvent()
        {
            var props = new Dictionary<string, object>();
            props.Add("description", "Upload started of obj export to AWS");
            props.Add("filename", Utils.GetFileName(document.PathName));
            props.Add("project_id", UserData.Instance.GetProjectID());
            MixPanelManager.GetInstance().TrackAsync("obj-export-upload-started", props);
        }

        void SendObjExportFailedEvent(string message)
        {
            var props = new Dictionary<string, object>();
            props.Add("description", "Obj export of model failed to upload on AWS" + message);
            props.Add("filename", Utils.GetFileName(document.PathName));
            props.Add("project_id", UserData.Instance.GetProjectID());
            MixPanelManager.GetInstance().TrackAsync("obj-export-upload-failed", props);
        }

        /// <summary>
        /// time_taken is the difference of two GetCurrentTimestamp readings, in whatever unit that
        /// method returns.
        /// </summary>
        void SendObjExportEvent(long startTime)
        {            
            var time = Utils.GetCurrentTimestamp() - startTime;
            var props = new Dictionary<string, object>();
            props.Add("description", "Obj export of model uploaded to AWS");
            props.Add("time_taken", time);
            props.Add("filename", Utils.GetFileName(document.PathName));
            props.Add("project_id", UserData.Instance.GetProjectID());
            MixPanelManager.GetInstance().TrackAsync("obj-export-uploaded", props);
        }

        void SendUploadStartedEvent()
        {
            var props = new Dictionary<string, object>();
            props.Add("description", "upload-triggered");
            props.Add("filename", Utils.GetFileName(document.PathName));
            props.Add("project_id", UserData.Instance.GetProjectID());
            props.Add("org_id", UserData.Instance.GetOrgID());
            MixPanelManager.GetInstance().TrackAsync("upload-triggered", props);
        }

        void SendZipFailedEvent(String message)
        {
            var props = new Dictionary<string, object>();
            props.Add("description", "Zip failed:" + message);
            props.Add("filename", Utils.GetFileName(document.PathName));
            props.Add("project_id", UserData.Instance.GetProjectID());
            props.Add("org_id", UserData.Instance.GetOrgID());
            MixPanelManager.GetInstance().TrackAsync("zipping-failed", props);
        }

        void SendExportFailedEvent(String message)
        {
            var props = new Dictionary<string, object>();
            props.Add("description", "Export failed:" + message);
            props.Add("filename", Utils.GetFileName(document.PathName));
            props.Add("project_id", UserData.Instance.GetProjectID());
            props.Add("org_id", UserData.Instance.GetOrgID());
            MixPanelManager.GetInstance().TrackAsync("export-failed", props);
        }

        /// <summary>
        /// Called from both Upload and the task; a null msg closes the window without a message.
        /// </summary>
        void UploadTaskFailed(string msg = null)
        {
            UserData.Instance.m_UploadStatus = Controller.UploadController.UploadStatus.IDLE;
            m_ProgressBarWindow.CloseOnUIThread(msg);
        }

        /// <summary>
        /// currentTransaction is non-null only while the export runs, so at other times Stop only
        /// cancels the token and switches the window to its stop view.
        /// </summary>
        public void Stop()
        {
            if (this.currentTransaction != null)
            {
                this.currentTransaction.RollBack();
                this.currentTransaction = null;
            }
            // After the cancel, the checks in Zip, UploadToAWS and after the upload return early,
            // and UploadAsync also receives the token.
            source.Cancel();
            m_ProgressBarWindow.StopOptimizationUI();
        }
    }
}
