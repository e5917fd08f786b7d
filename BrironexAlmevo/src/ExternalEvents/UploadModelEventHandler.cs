/*
 * Zips the active Revit document's saved file and uploads the archive to AWS in parts. ZipModel
 * copies the model to a temporary file with CopyFile, adds that copy to a new zip under the
 * model's own name, and deletes the copy. Execute uploads only when the returned path is non-empty
 * and the file exists. A zipping failure is logged and becomes a null path. An upload failure is
 * reported to analytics, the log and Slack, and is not rethrown.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using NLog;
using Brironex.Almevo.ExternalEvents;
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.User;
using Brironex.Almevo.WebRequest;
using Brironex.Upload;
using System;
using System.IO;
using System.IO.Compression;

namespace Brironex.Almevo.ExternalEvents
{
    class UploadModelEventHandler : IExternalEventHandler
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by Execute and read by the zip and analytics methods.
        /// </summary>
        Document document;

        public void Execute(UIApplication app)
        {
            document = app.ActiveUIDocument.Document;
            string fileToUpload = ZipModel();
            if (!string.IsNullOrEmpty(fileToUpload) && File.Exists(fileToUpload))
            {
                UploadToAWS(fileToUpload, true);
            }
        }

        public string GetName()
        {
            return "Upload Revit Model";
        }

        string ZipModel()
        {
            try
            {
                // For a model at ...\House.rvt and an export root X, the copy is X.rvt and the
                // archive is X.zip. The archive's single entry is named from GetFileName plus
                // ".rvt".
                var exportPath = Utils.GetExportPath(document.PathName);
                var zipPath = exportPath + ".zip";
                var extension = Path.GetExtension(document.PathName);
                var filename = Utils.GetFileName(document.PathName) + extension;

                var tempFilePath = exportPath + extension;
                CopyFile(document.PathName, tempFilePath); //For file name with special characters, zipping was not copying file
                // FileMode.Create overwrites an archive left by an earlier run instead of failing.
                using (var fileStream = new FileStream(zipPath, FileMode.Create))
                {
                    using (var zip = new ZipArchive(fileStream, ZipArchiveMode.Create))
                    {
                        zip.CreateEntryFromFile(tempFilePath, filename);
                    }
                }
                logger.Debug("Model zipping complete.");
                // If anything above throws, this delete is skipped and the catch returns null.
                File.Delete(tempFilePath);
                return zipPath;
            }
            catch (Exception ex)
            {
                logger.Debug("Model zipping failed:{0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Streams a copy in 512 KiB (2^19 byte) chunks. FileShare.ReadWrite
        /// lets it read the model while Revit still has the file open.
        /// </summary>
        private static void CopyFile(string source, string destination)
        {
            int bufferSize = (int)Math.Pow(2, 19);
            byte[] buffer = new byte[bufferSize];
            using (FileStream fsSource = new FileStream(source, FileMode.Open,
                                                FileAccess.Read, FileShare.ReadWrite,
                                                bufferSize))
            using (BinaryReader sr = new BinaryReader(fsSource))
            using (FileStream fsDest = new FileStream(destination, FileMode.Create,
                                                FileAccess.Write, FileShare.None,
                                                bufferSize))
            using (BinaryWriter sw = new BinaryWriter(fsDest))
            {
                // Read returns 0 only at the end of the file, and each pass writes just the bytes
                // read. A 1,200,000-byte file is therefore copied as 524,288 + 524,288 + 151,424
                // bytes.
                while (true)
                {
                    int read = sr.Read(buffer, 0, bufferSize);
                    if (read == 0)
                        break;
                    sw.Write(buffer, 0, read);
                }
            }
        }
        /// <summary>
        /// MultipartUpload runs synchronously inside the Revit event, with deleteFile passed
        /// straight through; Execute passes true. Exceptions are caught and reported here, so
        /// Execute never sees them.
        /// </summary>
        void UploadToAWS(string fileToUpload, bool deleteFile = false)
        {
            try
            {
                SendNativeModelStartedEvent();
                logger.Debug("Native model uploading to AWS:{0}", fileToUpload);
                new AlmevoUploadManager().MultipartUpload(fileToUpload, deleteFile);                
                logger.Debug("Native model uloaded to AWS.");
            }
            catch(Exception ex)
            {
                SendNativeModelFailedEvent(ex.ToString());
                Console.WriteLine(ex.Message);
                logger.Debug("Native model uploading to AWS failed:{0}", ex.Message);

                var org = UserData.Instance.GetSelectedOrg();
                string accessCode = (org != null) ? org.AccessCode : "";
                // The access code is empty when no organisation is selected.
                string crashMessage = string.Format("\nName:{0}\nReason:{1}\nSource:{2}\nAccessCode:{3}", fileToUpload, ex.Message, "revit", accessCode);
                SlackRequest request = new SlackRequest("native-model-upload-failed", "0", crashMessage);
                request.Execute();
            }
        }

        void SendNativeModelStartedEvent()
        {
            var props = new System.Collections.Generic.Dictionary<string, object>();
            props.Add("description", "Native model upload starting...");
            props.Add("filename", Utils.GetFileName(document.PathName));
            props.Add("project_id", UserData.Instance.GetProjectID());
            MixPanelManager.GetInstance().TrackAsync("native-model-upload-started", props);
        }

        void SendNativeModelFailedEvent(String message)
        {
            var props = new System.Collections.Generic.Dictionary<string, object>();
            props.Add("description", "Native model failed to upload on AWS" + message);
            props.Add("filename", Utils.GetFileName(document.PathName));
            props.Add("project_id", UserData.Instance.GetProjectID());
            MixPanelManager.GetInstance().TrackAsync("native-model-upload-failed", props);
        }
    }
}
