/*
 * Opens the help page through the shell, then queues an analytics event for it. It returns
 * Succeeded without touching the model.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brironex.Almevo.Mixpanel;
using System.Collections.Generic;
using System.Diagnostics;

namespace Brironex.Almevo.Commands
{
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    class QuestionsCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)

        {
            LaunchFAQ();
            SendHelpEvent();

            return Result.Succeeded;
        }

        private void LaunchFAQ()
        {
            Process.Start("www.vrviewer.example");
        }

        private void SendHelpEvent()
        {
            Dictionary<string, object> properties = new Dictionary<string, object>();
            properties.Add("description", "Sentio FAQ loaded");
            // TrackAsync is not awaited, so the command returns before the event is sent.
            MixPanelManager.GetInstance().TrackAsync("help-launched", properties);
        }


    }
}
