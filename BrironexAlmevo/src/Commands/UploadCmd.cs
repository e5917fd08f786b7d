/*
 * Routes the upload button. After the forced-update check, it chooses one of three paths. With no
 * 3D views, it tells the user to create one. With no views chosen yet, it opens view selection.
 * Otherwise it opens the upload window for the active document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using NLog;
using NLog.LayoutRenderers;
using RestSharp;
using Brironex.Almevo.Controller;
using Brironex.Almevo.UI;
using Brironex.Almevo.User;
using Brironex.Almevo.WebRequest;
using Brironex.Almevo.WebResponse;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;

namespace Brironex.Almevo.Commands
{
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    class UploadCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)

        {
            //check if app is updated
            if(Utils.isForceUpdateRequired())
            {
                App.Instance.RaiseUpdateEvent();
                return Result.Succeeded;
            }
            Document document = commandData.Application.ActiveUIDocument.Document;

            // Selected views come from the UserData singleton, so a choice made earlier in the
            // view window carries over to this run. A null list is handled the same as an empty
            // one.
            List<String> selectedViews = UserData.Instance.m_SelectedViews;
            List<string> all3DViews = Utils.GetAll3DViews(document);

            if (all3DViews.Count <= 0)
            {
                TaskDialog.Show("Upload", "Please create 3D views to upload.");
            }
            else if (selectedViews == null || selectedViews.Count <= 0)
            {
                App.Instance.ShowViewUI(document);
            }
            else
            {
                ShowUI(document);
            }
            return Result.Succeeded;

        }

        private void ShowUI(Document doc)
        {
            App.Instance.ShowUploadUI(doc);
        }
    }
}
