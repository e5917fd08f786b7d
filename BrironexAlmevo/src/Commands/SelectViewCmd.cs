/*
 * Opens the view-selection window for the active document, but only when no update is forced and
 * the model has at least one 3D view. If an update is forced, it raises the app's update event
 * instead. If there are no 3D views, it shows a message.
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
    class SelectViewCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)

        {
            //check if app is updated
            if (Utils.isForceUpdateRequired())
            {
                // Returning Succeeded right after raising the update event ends the command
                // without opening any window.
                App.Instance.RaiseUpdateEvent();
                return Result.Succeeded;
            }
            Document document = commandData.Application.ActiveUIDocument.Document;
            List<string> all3DViews = Utils.GetAll3DViews(document);
            // A count cannot be negative, so this branch means the model has no 3D views. The
            // message asks the user to create one before uploading.
            if (all3DViews.Count <= 0)
            {
                TaskDialog.Show("Upload", "Please create 3D views to upload.");
            }
            else
            {
                App.Instance.ShowViewUI(document);
            }

            return Result.Succeeded;
        }
    }
}
