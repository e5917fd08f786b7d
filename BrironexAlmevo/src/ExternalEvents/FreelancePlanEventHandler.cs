/*
 * When its external event runs, shows a modal window owned by the host process's main window and
 * kept off the taskbar. ShowDialog holds this handler until the user closes the window.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Brironex.Almevo.UI;
using System;
using System.Diagnostics;
using System.Windows.Interop;

namespace Brironex.Almevo.ExternalEvents
{
    class FreelancePlanEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            ShowFreelancePlanUI();
        }

        /// <summary>
        /// Display the "Account limit exceeded" modal window.
        /// </summary>
        private void ShowFreelancePlanUI()
        {
            FreelancerMessageWindow window = new FreelancerMessageWindow();
            IntPtr handle = Process.GetCurrentProcess().MainWindowHandle;
            WindowInteropHelper wih = new WindowInteropHelper(window);
            wih.Owner = handle;
            window.ShowInTaskbar = false;
            window.ShowDialog();
        }

        public string GetName()
        {
            return "Freelance Account";
        }
    }
}
