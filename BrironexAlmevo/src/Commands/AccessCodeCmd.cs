/*
 * A Revit command that shows the selected organisation's access code in a modal window and then
 * records an analytics event. If a forced update is required, it raises the application's update
 * event instead and shows nothing. Both paths report Succeeded.
 */
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.UI;
using Brironex.Almevo.User;

namespace Brironex.Almevo.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class AccessCodeCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            if (Utils.isForceUpdateRequired())
            {
                App.Instance.RaiseUpdateEvent();
                return Result.Succeeded;
            }

            ShowModalUI();
            // ShowDialog blocks until the window closes, so the event is only sent after the user
            // dismisses the dialog.
            SendAccessCodeDlgEvent();

            return Result.Succeeded;
        }

        private void ShowModalUI()
        {

            var parent = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            AccessCodeWindow popupWindow = new AccessCodeWindow(UserData.Instance.GetSelectedOrg().AccessCode);
            var wih = new System.Windows.Interop.WindowInteropHelper(popupWindow);
            // Revit's main window is known here only by its native handle, so WindowInteropHelper
            // sets it as the owner. This keeps the WPF dialog in front of Revit.
            wih.Owner = parent;
            popupWindow.ShowInTaskbar = false;
            popupWindow.ShowDialog();
        }

        /// <summary>
        ///     Sends the event showDialog to track how many times the command was ran
        /// </summary>
        private void SendAccessCodeDlgEvent()
        {
            var eventParameters = new Dictionary<string, object>
            {
                { "description", "Access code dialog shown" }
            };
            MixPanelManager.GetInstance().TrackAsync("access-code-dialog-shown", eventParameters);
        }
    }
}
