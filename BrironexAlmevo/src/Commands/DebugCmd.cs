/*
 * Holds diagnostic helpers. Execute only caches the active UI application and document in fields,
 * and the instance helpers read those fields, so Execute must run before any of them. The helpers
 * copy and zip the model file, upload a file and report a failed upload, send a fixed optimize
 * request, and show the cleaned project name. Others show a 3D view's camera data mapped into
 * base-point coordinates, or show the project location and site data. The coordinate helpers build
 * transforms from the project position and from a base point, and the copy helper times a buffered
 * copy and logs its throughput.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using NLog;
using NLog.LayoutRenderers;
using RestSharp;
using Brironex.Almevo.User;
using Brironex.Almevo.WebRequest;
using Brironex.Almevo.WebResponse;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Brironex.Upload;

namespace Brironex.Almevo.Commands
{
    //This class is used to items for debugging
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    class DebugCmd : IExternalCommand
    {
        /// <summary>
        /// A static NLog logger for this class, used by both the static copy helpers and the
        /// instance helpers.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by Execute. Every instance helper that reads the model path or posts a command
        /// depends on these two fields.
        /// </summary>
        Document document;
        UIApplication uIApplication;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            uIApplication = commandData.Application;
            // Needs an open document: with none, ActiveUIDocument is null and reading Document
            // throws.
            document = commandData.Application.ActiveUIDocument.Document;

            return Result.Succeeded;
        }

        /// <summary>
        /// Copies the model to the export path plus the model's extension, then zips that copy into
        /// the export path plus ".zip". It deletes the copy and returns the archive path. Any
        /// exception is logged at debug level and returns null instead of being rethrown.
        /// </summary>
        private String ZipModel()
        {
            try
            {
                string exportPath = Utils.GetExportPath(document.PathName);
                string outputZipFile = exportPath + ".zip";
                string fileExt = Path.GetExtension(document.PathName);
                // The entry keeps the model's own extension, so the archive holds a single file
                // named like the model.
                string entryName = Utils.GetFileName(document.PathName) + fileExt;
                string sourceFile = exportPath + fileExt;
                // The source model is left in place.
                TimedCopy(document.PathName, sourceFile);
                // Will always overwrite if there is an existing file.
                using (FileStream zipToOpen = new FileStream(outputZipFile, FileMode.Create))
                {
                    // Disposing the archive in Create mode writes the zip's central directory. The
                    // nested usings make sure this happens before the stream closes and before the
                    // copy is deleted below.
                    using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
                    {
                        archive.CreateEntryFromFile(sourceFile, entryName);
                    }
                }
                logger.Debug("Model zipping complete.");
                File.Delete(sourceFile);
                return outputZipFile;
            }
            catch (Exception e)
            {
                logger.Debug("Model zipping failed:{0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Uploads the file through a multipart upload and returns true only after the upload
        /// finishes. On any exception it logs and sends a failure report, then returns false. The
        /// report carries the file path, the error message, a fixed source tag and the selected
        /// organisation's access code.
        /// </summary>
        private bool UploadToAWS(string fileToUpload)
        {
            try
            {
                logger.Debug("Native model uploading to AWS:{0}", fileToUpload);
                AlmevoUploadManager manager = new AlmevoUploadManager();
                bool status = false;
                // Waits for the upload, so the status is true only once it is stored.
                manager.MultipartUpload(fileToUpload, true).GetAwaiter().GetResult();
                status = true;
                logger.Debug("Native model uloaded to AWS.");
                return status;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                logger.Debug("Native model uploading to AWS failed:{0}",e.Message);
                Org org = UserData.Instance.GetSelectedOrg();
                // With no organisation selected, the report carries an empty access code instead
                // of throwing.
                string accessCode = org != null ? org.AccessCode : "";
                string extraInfo = string.Format("\nName:{0}\nReason:{1}\nSource:{2}\nAccessCode:{3}",
                                                fileToUpload,e.Message,"revit",accessCode);
                SlackRequest request = new SlackRequest("native-model-upload-failed", "0", extraInfo);
                request.Execute();
                return false;
            }
        }

        /// <summary>
        /// Copies source to destination, then logs the average throughput in whole gigabytes per
        /// hour using integer arithmetic. Example: a 1 GiB file copied in 59,999 ms gives a
        /// duration of 60,000. The speed is then 1,073,741,824 × 3,600,000 / 60,000 =
        /// 64,424,509,440, and dividing by 2^30 gives 60 GB/hour. Any rate below 1 GB/hour logs as
        /// 0.
        /// </summary>
        public static void TimedCopy(string source, string destination)
        {

            DateTime startTime = DateTime.Now;

            CopyFile(source, destination);

            // The size is read from the destination after the copy, so it measures the bytes
            // actually written.
            long fileSizeByte = new FileInfo(destination).Length;

            // Adding 1 keeps the divisor at least 1, so a copy faster than a millisecond cannot
            // divide by zero. The cast drops fractional milliseconds.
            int duration = 1 + (int)(DateTime.Now - startTime).TotalMilliseconds;

            // The product stays within long range only for files up to about 2.5 × 10^12 bytes.
            long speed = fileSizeByte * 3600000 / duration; // *60*60*1000   mil/h
            speed /= (int)Math.Pow(2, 30); // GB/h
            logger.Debug($"{speed}GB/hour");
        }

        /// <summary>
        /// Streams the file in 2^19-byte (512 KiB) chunks. That size serves as both the FileStream
        /// buffer and the read buffer. Each pass writes only the count the read returned, and the
        /// loop ends when a read returns 0 at end of file.
        /// </summary>
        private static void CopyFile(string source, string destination)
        {
            int bufferSize = (int)Math.Pow(2, 19);

            byte[] buffer = new byte[bufferSize];
            // FileShare.ReadWrite lets the source open even while other handles hold it for
            // reading or writing. On the destination, FileShare.None blocks other opens during the
            // write, and FileMode.Create truncates any existing file.
            using (FileStream fsSource = new FileStream(
                source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize))
            using (BinaryReader br = new BinaryReader(fsSource))
            using (FileStream fsDest = new FileStream(
                destination, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize))
            using (BinaryWriter bw = new BinaryWriter(fsDest))
                for (; ; )
                {
                    int read = br.Read(buffer, 0, bufferSize);
                    if (read == 0)
                        break;
                    bw.Write(buffer, 0, read);
                }
        }

        /// <summary>
        /// Sends an optimize request for a fixed archive name, entry path and identifier. The
        /// completion handler ignores the result.
        /// </summary>
        private void OptimizeModel()
        {
            string fileName = "AutoSaveFinalModel-1543568048.zip";
            string entry = "AutoSaveFinalModel/AutoSaveFinalModel.obj";
            OptimizeRequest request = new OptimizeRequest(fileName, entry, "1_123123123");
            request.OnRequestComplete += delegate (object obj)
            {
            };
            request.Execute();
        }
        /// <summary>
        /// Shows the model file name stripped of every character except letters, digits, space,
        /// underscore and hyphen. Example: a model saved as Tower (v2).rvt shows as "Tower v2".
        /// </summary>
        private void GetProjectName()
        {
            string title = Path.GetFileNameWithoutExtension(document.PathName);
            Regex rgx = new Regex("[^a-zA-Z0-9 _-]");
            title = rgx.Replace(title, "");
            Utils.InfoMsg(string.Format("Filename is {0}", title));
        }
        /// <summary>
        /// Shows the camera data of the 3D view that Find3DView returns for a fixed name. The eye
        /// position is mapped through the non-shared base-point transform, scaled to metres and
        /// joined as X|Y|Z. The message also carries the forward direction, its heading angle in
        /// plan and the eye elevation in metres.
        /// </summary>
        private void GetTestData()
        {
            string fileName = GetFileName();
            string path = GetExportPath();
            string objPath = String.Concat(fileName, "/", fileName, ".obj");
            CreateDefault3DView();
            View3D default3DView = Utils.Find3DView(document, "Sentio");
            ViewOrientation3D ori = default3DView.GetOrientation();
            // Passing 0 makes the int overload pick a BasePoint whose IsShared is false.
            XYZ eyePosition = GetProjectLocationTransform(0).OfPoint(ori.EyePosition);
            eyePosition *= Utils._convertFoottoMeters;
            string eyeA = String.Concat(eyePosition.X, "|", eyePosition.Y, "|", eyePosition.Z);
            XYZ forward = ori.ForwardDirection.Normalize();
            // The direction is normalized first so that only its heading matters. Only X and Y are
            // passed, so vertical tilt does not affect the angle.
            double angle = Utils.AngleFromXAxis(forward.X, forward.Y);
            string zA = String.Concat("0|", angle.ToString());
            // The view must have an "Eye Elevation" parameter, looked up by name. Its value, in
            // Revit's internal feet, is converted to metres.
            double eyeHeight = Utils.ToMeter(default3DView.LookupParameter("Eye Elevation").AsDouble());
            Utils.InfoMsg(string.Format("Position:{0}\nForward:{1}\nRotation:{2}\nEye Height:{3}", eyeA, forward, angle, eyeHeight));
        }

        /// <summary>
        /// Joins the export directory and the model file name without extension. Example: directory
        /// D:\out and model C:\m\Tower.rvt give D:\out\Tower.
        /// </summary>
        private string GetExportPath()
        {
            string outputRelDirName = Utils.GetExportDirectory();
            string fileName = GetFileName();
            return outputRelDirName + @"\" + fileName;
        }

        private string GetFileName()
        {
            return Path.GetFileNameWithoutExtension(document.PathName);
        }

        /// <summary>
        /// Shows the active project location in a dialog: the position at the internal origin
        /// (angle, offsets and elevation), then the site latitude, longitude and time zone. The
        /// document parameter hides the field of the same name, so it reads whatever document is
        /// passed in.
        /// </summary>
        public void ShowActiveProjectLocationUsage(Document document)
        {
            ProjectLocation curLoc = document.ActiveProjectLocation;

            XYZ pointOfInterest = new XYZ(0.0, 0.0, 0.0);
            ProjectPosition projectPosAtOrigin = curLoc.GetProjectPosition(pointOfInterest);
            // Throws if the location has no position at the origin, so no partial dialog is shown.
            if (null == projectPosAtOrigin)
            {
                throw new System.Exception("No project position in origin point.");
            }

            // Query project position information.

            string result = "Current project location information:\n";
            result += "\n\tOrigin point position:";
            result += "\n\t\tAngle: " + projectPosAtOrigin.Angle;
            result += "\n\t\tEast to West offset: " +
              projectPosAtOrigin.EastWest;
            result += "\n\t\tElevation: " + projectPosAtOrigin.Elevation;
            result += "\n\t\tNorth to South offset: " +
              projectPosAtOrigin.NorthSouth;

            // Query site location.
            SiteLocation siteLocation = curLoc.GetSiteLocation();
            result += "\n\tSite location:";
            // Site latitude and longitude are in radians, and dividing by π/180 gives degrees.
            // Example: 0.7854 becomes about 45°.
            result += "\n\t\tLatitude: " + siteLocation.Latitude /
              (Math.PI / 180.0) + "°";
            result += "\n\t\tLongitude: " + siteLocation.Longitude /
              (Math.PI / 180.0) + "°";
            result += "\n\t\tTimeZone: " + siteLocation.TimeZone;

            TaskDialog.Show("Revit", result);
        }

        /// <summary>
        /// Translation multiplied by rotation applies the rotation first. A point is turned about Z
        /// by the project angle, then shifted by east-west, north-south and elevation. Example:
        /// with angle 0 and east-west 10, the point (1,0,0) maps to (11,0,0).
        /// </summary>
        private Transform GetProjectLocationTransform(Document doc)
        {
            ProjectPosition projectPosition = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
            Transform translationTransform = Transform.CreateTranslation(new XYZ(projectPosition.EastWest, projectPosition.NorthSouth, projectPosition.Elevation));
            Transform rotationTransform = Transform.CreateRotation(XYZ.BasisZ, projectPosition.Angle);
            Transform locationTransform = translationTransform.Multiply(rotationTransform);
            return locationTransform;
        }

        /// <summary>
        /// Takes the first BasePoint whose IsShared equals insertionPoint != 0, so 0 picks a
        /// non-shared point and any other value a shared one. It returns the project-location
        /// transform times the inverse of that base point's transform. If no base point matches, it
        /// returns Identity.
        /// </summary>
        private Transform GetProjectLocationTransform(int insertionPoint)
        {
            foreach (BasePoint BP in new FilteredElementCollector(document).OfClass(typeof(BasePoint)))
            {
                // an element of type BasePoint corresponds to the project base point if its isShared property is false and to the shared site location if its isShared property is true
                if (BP.IsShared == (insertionPoint != 0))
                {
                    ProjectPosition projectPosition = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);

                    // angleToNorth
                    double BPAngle = (BP.ParametersMap.Contains("Angle to True North")) ? BP.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM).AsDouble() : 0;
                    bool hasRotation = (BPAngle != -projectPosition.Angle); // false if this is the true north base point and its angle has not been manually modified
                    // The sign is flipped only after the comparison. The check therefore uses the
                    // raw parameter value, while the transform uses the opposite sign.
                    BPAngle = -BPAngle;

                    // get transforms
                    Transform projectLocTransform = GetTransformFromLocation(projectPosition.EastWest, projectPosition.NorthSouth, projectPosition.Elevation, (hasRotation) ? projectPosition.Angle : 0);
                    Transform BPLocTransform = GetTransformFromLocation(
                        BP.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM).AsDouble(),
                        BP.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM).AsDouble(),
                        BP.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM).AsDouble(),
                        (hasRotation) ? BPAngle : 0);
                    return projectLocTransform * BPLocTransform.Inverse; // local to base pt to shared coordinates (how a project location looks like on a local base pt, then the inverse of that when accounting from the base pt)
                }
            }
            return Transform.Identity;
        }

        /// <summary>
        /// Rotation times translation applies the translation first, then rotates about Z through
        /// the origin. Example: east-west 10 with a 90° angle moves (0,0,0) to (10,0,0) and then to
        /// (0,10,0).
        /// </summary>
        private Transform GetTransformFromLocation(double eastWest, double northSouth, double elevation, double northAngle)
        {
            Transform rotation = Transform.CreateRotation(XYZ.BasisZ, northAngle);
            Transform translation = Transform.CreateTranslation(new XYZ(eastWest, northSouth, elevation));
            return rotation * translation;
        }

        private void CreateDefault3DView()
        {
            RevitCommandId commandId = RevitCommandId.LookupPostableCommandId(PostableCommand.DefaultThreeDView);
            // CanPostCommand guards the post. When the command is available, it runs only after
            // the current Execute returns.
            if ((uIApplication.CanPostCommand(commandId)))
            {
                uIApplication.PostCommand(commandId);
            }
        }
    }
}
