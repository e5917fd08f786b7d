/*
 * A Revit external-event handler that shows the verify-account window as a modal dialog owned by
 * the process's main window and kept off the taskbar. Execute blocks until the user closes the
 * dialog.
 */
using Autodesk.Revit.UI;
using Brironex.Almevo.UI;
using System;
using System.Diagnostics;
using System.Windows.Interop;

namespace Brironex.Almevo.ExternalEvents
{
    class VerifyAccountEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            ShowVerifyAccountUI();
        }

        void ShowVerifyAccountUI()
        {
            VerifyAccountWindow verifyAccountWindow = new VerifyAccountWindow();
            IntPtr hwnd = Process.GetCurrentProcess().MainWindowHandle;
            WindowInteropHelper wih = new WindowInteropHelper(verifyAccountWindow);
            wih.Owner = hwnd;
            verifyAccountWindow.ShowInTaskbar = false;
            verifyAccountWindow.ShowDialog();
        }

        public string GetName()
        {
            return "Verify Account";
        }
    }
}
