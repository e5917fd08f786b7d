/*
 * Opens the product home page in the default browser, then queues an analytics event recording
 * that it was opened. The command does not touch the model and returns Succeeded in every case.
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
    class AboutUsCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)

        {
            LaunchSentioUrl();
            SendAboutUsEvent();

            return Result.Succeeded;
        }

        private void LaunchSentioUrl()
        {
            // The address is passed to Process.Start as a target for the shell to open, not as an
            // executable to run.
            Process.Start("https://www.vrviewer.example/");
        }

        private void SendAboutUsEvent()
        {
            Dictionary<string, object> properties = new Dictionary<string, object>();
            properties.Add("description", "Sentio home page loaded");
            // TrackAsync is not awaited, so Execute returns without waiting for the event to be
            // sent.
            MixPanelManager.GetInstance().TrackAsync("sentio-launched", properties);
        }


    }
}
