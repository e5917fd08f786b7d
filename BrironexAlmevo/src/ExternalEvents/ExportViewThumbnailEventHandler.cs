/*
 * Exports a PNG thumbnail for each non-template 3D view whose name is in the user's selected-view
 * list, and uploads each file with AlmevoUploadManager. It then clears the selection and deletes
 * the default 3D view. Execute wraps the whole pass in one transaction, because the pass changes a
 * view parameter and deletes a view. It raises a model-upload event before committing. Export and
 * Upload each build the file name on their own from the same UserData upload start time, so both
 * must read the same value.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brironex.Almevo.User;
using Brironex.Upload;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brironex.Almevo.ExternalEvents
{
    class ExportViewThumbnailEventHandler : IExternalEventHandler
    {
        private ExternalEvent externalEvent;
        private Document document;
        private UIApplication m_UIApplication;

        public void Execute(UIApplication app)
        {
            m_UIApplication = app;
            document = app.ActiveUIDocument.Document;
            externalEvent = ExternalEvent.Create(new UploadModelEventHandler());

            // Thumbnail creation starts here
            using (Transaction trans = new Transaction(document, "ExportViewsThumbnail"))
            {
                trans.Start();
                ExportAndUploadThumbnail();
                // Raise only queues the model-upload handler, which runs after this Execute
                // returns, so the commit below still happens first.
                externalEvent.Raise();
                trans.Commit();
            }
        }

        public string GetName()
        {
            return "Export selected view thumbnail";
        }

        private void ExportAndUploadThumbnail()
        {
            FilteredElementCollector collector = new FilteredElementCollector(document);
            // This collects every View3D in the document, templates included; the loop filters
            // them.
            List<View3D> vView3Ds = new List<View3D>(collector.OfClass(typeof(View3D)).ToElements().Cast<View3D>().ToList());

            List<string> selectedViews = UserData.Instance.m_SelectedViews;

            // For each view
            foreach (View3D v in vView3Ds)
            {
                // Views are matched by name, so two non-template 3D views that share a selected
                // name are both exported and uploaded.
                if (!v.IsTemplate && selectedViews.Contains(v.Name))
                { 
                    Export(v); // Exports the thumbnail to the export directory.
                    Upload(v); // Uploads the thumbnail to the corresponnding url.
                }
            }
            // CleanUp runs once after the loop, even when no view matched.
            CleanUp();
        }

        private void Export(View3D view3D)
        {
            if (view3D == null) return;
            // The upload start time becomes the image's base name; for example, 12345 turns into
            // "12345.png" after ChangeExtension.
            string time = UserData.Instance.uploadStartTime.ToString();
            string addFilename = Path.ChangeExtension( time, "png");
            string filePath, exportDirectory = Utils.GetExportDirectory();;

            try
            {
                filePath = Path.Combine(exportDirectory, addFilename);
            }
            catch (IOException)
            {
                // If combining the paths throws an IOException, this view is not exported.
                return;
            }

            ImageExportOptions option = new ImageExportOptions
            {
                FilePath = filePath,
                FitDirection = FitDirectionType.Horizontal,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
                ShouldCreateWebSite = false
            };

            //This only works if the property is hidden. Entire Element. Details tab do it manually.
            view3D.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE).Set((int)DisplayStyle.Realistic);

            //Important because with 150DPI the model don't fit with the white background.
            List<ElementId> ids = new List<ElementId>();
            ids.Add(view3D.Id);
            // Restricting the ids to this one view, together with ExportRange.SetOfViews below,
            // limits the export to a single image.
            option.SetViewsAndSheets(ids);

            option.ExportRange = ExportRange.SetOfViews;
            option.ZoomType = ZoomFitType.FitToPage;
            option.ViewName = "tmp";

            try
            {
                // A failed export is written to the console, and Upload then looks for a file that
                // may not exist.
                document.ExportImage(option);
            }
            catch (Exception e)
            {
                Console.WriteLine("Thumbnail export failed" + e.Message);
            }
            finally
            {
                // The options object is disposed in finally, so it is released whether or not the
                // export threw.
                option.Dispose();
            }
        }

        private void Upload(View3D view3D)
        {
            string addFilename = UserData.Instance.uploadStartTime.ToString();
            string exportDirectory = Utils.GetExportDirectory();

            try
            {
                // The upload path is rebuilt as the start time without an extension, then the name
                // ImageExportOptions.GetFileName reports for this view, then ".png", all inside
                // the export directory.
                string imagePath = Path.GetFileNameWithoutExtension(addFilename) + ImageExportOptions.GetFileName(document, view3D.Id) + ".png";
                string filePath = exportDirectory + "\\" + imagePath;
                AlmevoUploadManager uploadManager = new AlmevoUploadManager();
                // Upload errors are caught below and only written to the console, so one failed
                // view does not stop the remaining views.
                uploadManager.MultipartUpload(filePath, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("AWS upload failed" + e.Message);
            }
        }

        private void CleanUp()
        {
            // Clearing the shared list means a later run exports nothing until views are selected
            // again.
            UserData.Instance.m_SelectedViews.Clear();

            // The delete relies on the transaction opened in Execute; when no view has the default
            // name, nothing is deleted.
            View3D refreshView = Utils.Find3DView(document, Utils.DEFAULT_3D_VIEW);
            if(refreshView != null)
                document.Delete(refreshView.Id);
        }
    }
}
