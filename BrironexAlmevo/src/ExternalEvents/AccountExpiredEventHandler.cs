/*
 * A Revit external-event handler. When it runs, it shows the account-expired window as a modal
 * dialog owned by the process's main window and kept off the taskbar. Execute returns only after
 * the user closes the dialog.
 */
using Autodesk.Revit.UI;
using Brironex.Almevo.UI;
using System;
using System.Diagnostics;
using System.Windows.Interop;

namespace Brironex.Almevo.ExternalEvents
{
    class AccountExpiredEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            ShowAccountExpiredUI();
        }

        void ShowAccountExpiredUI()
        {
            AccountExpiredWindow accountExpiredWindow = new AccountExpiredWindow();
            IntPtr hwnd = Process.GetCurrentProcess().MainWindowHandle;
            WindowInteropHelper wih = new WindowInteropHelper(accountExpiredWindow);
            wih.Owner = hwnd;
            accountExpiredWindow.ShowInTaskbar = false;
            accountExpiredWindow.ShowDialog();
        }

        public string GetName()
        {
            return "Account Expired";
        }
    }
}
