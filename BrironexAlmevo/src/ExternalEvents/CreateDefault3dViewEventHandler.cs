/*
 * Runs as a Revit external event. In one transaction it makes sure the document has a 3D view
 * under the shared default name, and if none exists it creates an isometric one looking along +Y
 * with Z up. After the commit it raises a second event built around a new UploadEventHandler.
 * Execute stores the document, and the private helpers read it, so they only work once Execute has
 * set it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;

namespace Brironex.Almevo.ExternalEvents
{
    class CreateDefault3dViewEventHandler : IExternalEventHandler
    {
        private Document document;
        private UIApplication uIApplication;

        public void Execute(UIApplication app)
        {
            document = app.ActiveUIDocument.Document;
            uIApplication = app;
            // The upload event is created before the transaction but raised only after Commit, so
            // its handler runs later, outside this transaction, against the committed view.
            ExternalEvent uploader = ExternalEvent.Create(new UploadEventHandler());

            using (Transaction trans = new Transaction(document, "Create default view"))
            {
                trans.Start();
                CheckAndCreateDefaultView();
                trans.Commit();
            }

            uploader.Raise();
        }

        private void CheckAndCreateDefaultView()
        {
            // A view is created only when the check reports none, so repeated runs do not add a
            // second default view.
            if (!Utils.HasDefault3DView(document))
            {
                CreateDefault3DView();
            }
        }

        private void CreateDefault3DView()
        {
            XYZ viewDirection = XYZ.BasisY;
            XYZ viewCenter = XYZ.Zero;
            XYZ upDirection = XYZ.BasisZ;

            // The first ViewFamilyType in the ThreeDimensional family supplies the type id that
            // CreateIsometric needs.
            ViewFamilyType vft = new FilteredElementCollector(document)
                            .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                            .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);

            View3D v3d = View3D.CreateIsometric(document, vft.Id);
            // The export looks this view up by name, and CleanUp in the thumbnail handler deletes it.
            v3d.Name = Utils.DEFAULT_3D_VIEW;
            ViewOrientation3D viewOrientation3D = new ViewOrientation3D(viewCenter, viewDirection, upDirection);
            v3d.SetOrientation(viewOrientation3D);
        }

        public string GetName()
        {
            return "Create default 3d view.";
        }
    }
}
