/*
 * The thumbnail comes from the 3D view whose name is the first entry of UserData's selected views.
 * That view is switched to the realistic display style inside a transaction, exported as a 150 DPI
 * PNG with a random file name into the export folder, and uploaded. Revit runs the raised
 * follow-up event only after this handler returns, even though the event is raised before the
 * commit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Brironex.Almevo.ExternalEvents;
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.User;
using Brironex.Upload;
using System;
using System.Collections.Generic;
using System.IO;

namespace Brironex.Almevo.ExternalEvents
{
    /// <summary>
    /// Switches to the first selected 3D view, exports it as the model's thumbnail and uploads it,
    /// raises the default 3D view event, and sets the status to exporting the thumbnail.
    /// </summary>
    class ExportThumbnailEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Set by Execute and read by ExportAndUploadThumbnail.
        /// </summary>
        Document document;
        ExternalEvent externalEvent;

        public void Execute(UIApplication app)
        {
            document = app.ActiveUIDocument.Document;
            CreateDefault3dViewEventHandler createDefault3dViewEventHandler = new CreateDefault3dViewEventHandler();
            externalEvent = ExternalEvent.Create(createDefault3dViewEventHandler);
            List<string> selectedViews = UserData.Instance.m_SelectedViews;
            // Needs at least one selected view; indexing an empty list throws.
            View3D view = Utils.Find3DView(document, selectedViews[0]);
            app.ActiveUIDocument.RequestViewChange(view);

            // Setting MODEL_GRAPHICS_STYLE edits the document, which Revit allows only inside an
            // open transaction.
            Transaction trans = new Transaction(document, "ExportImage");
            trans.Start();
            ExportAndUploadThumbnail();
            FireUploadEvent();
            trans.Commit();
            UserData.Instance.m_UploadStatus = Controller.UploadController.UploadStatus.EXPORTING_THUMBNAIL;
        }

        public string GetName()
        {
            return "Upload Successful";
        }

        void ExportAndUploadThumbnail()
        {
            // The random name gives each export its own file; for example, "k3j2x1q0.abc" becomes
            // "k3j2x1q0.png".
            string filename = Path.GetRandomFileName();
            string pngname = Path.ChangeExtension(filename, "png");
            string path;
            string thumbnailsDirectory = Utils.GetExportDirectory();
            try
            {
                // On a machine's first upload nothing has made the folder yet.
                Utils.CreateExportDirectory();
                path = Path.Combine(thumbnailsDirectory, pngname);
            }
            catch (IOException)
            {
                return;
            }

            ImageExportOptions opt = new ImageExportOptions() { FilePath = path, FitDirection = FitDirectionType.Horizontal, HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG, ImageResolution = ImageResolution.DPI_150, ShouldCreateWebSite = false };
            IList<ElementId> viewIds = new List<ElementId>();
            View3D view = Utils.Find3DView(document, UserData.Instance.m_SelectedViews[0]);
            // With no matching view, the method returns with nothing exported or uploaded, and
            // Execute still sets the status afterward.
            if(view == null)
            {
                return;
            }
            view.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE).Set((int)DisplayStyle.Realistic);
            viewIds.Add(view.Id);
            opt.SetViewsAndSheets(viewIds);
            opt.ExportRange = ExportRange.SetOfViews;
            opt.ZoomType = ZoomFitType.FitToPage;
            opt.ViewName = "tmp";

            // An export failure is swallowed and nothing is uploaded; opt is disposed on both
            // paths.
            try
            {
                document.ExportImage(opt);
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                opt.Dispose();
            }

            try
            {
                // ExportImage adds a view-specific suffix to the base name given in FilePath. The
                // written file's name is therefore rebuilt from the random base plus
                // ImageExportOptions.GetFileName for the same view.
                string thumbnailName = Path.GetFileNameWithoutExtension(filename) + ImageExportOptions.GetFileName(document, view.Id) + ".png";
                string thumbnailPath = thumbnailsDirectory + "\\" + thumbnailName;
                UserData.Instance.ThumbnailName = AlmevoUploadManager.ORIGINAL_FILE_DIRECTORY + thumbnailName;
                new AlmevoUploadManager().MultipartUpload(thumbnailPath, true);
                SendThumbnailUploadEvent();
            }
            catch (Exception ex)
            {
                // Upload errors only reach the console, and Execute still raises the next event.
                Console.WriteLine("AWS upload failed" + ex.Message);
            }
        }

        void SendThumbnailUploadEvent()
        {
            Dictionary<string, object> props = new Dictionary<string, object>();
            props.Add("description", "Thumbnail of model uploaded");
            MixPanelManager.GetInstance().TrackAsync("upload-thumbnail", props);

        }
        void FireUploadEvent()
        {
            externalEvent.Raise();
        }
    }
}
