/*
 * Posts a network-issue report to Slack under the current user's ID. It then shows the
 * network-issue window as a modal dialog owned by the process's main window.
 */
using Autodesk.Revit.UI;
using Brironex.Almevo.UI;
using Brironex.Almevo.User;
using Brironex.Almevo.WebRequest;
using System;
using System.Diagnostics;
using System.Windows.Interop;

namespace Brironex.Almevo.ExternalEvents
{
    class NetworkIssueEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            ShowNetworkIssueUI();
        }

        public string GetName()
        {
            return "Network issue";
        }

        public void ShowNetworkIssueUI()
        {
            ReportToSlack();
            NetworkIssueWindow networkIssueWindow = new NetworkIssueWindow();
            IntPtr hwnd = Process.GetCurrentProcess().MainWindowHandle;
            WindowInteropHelper wih = new WindowInteropHelper(networkIssueWindow);
            wih.Owner = hwnd;
            networkIssueWindow.ShowInTaskbar = false;
            networkIssueWindow.ShowDialog();
        }

        /// <summary>
        /// Sent before the dialog opens, because ShowDialog blocks until the user closes it.
        /// </summary>
        void ReportToSlack()
        {
            string crashMessage = string.Format("\nName:Some of the domain are blocked" + "\n" + "\nSource:Revit" + "\n");
            SlackRequest request = new SlackRequest("Network Issue", UserData.Instance.m_UserID + "", crashMessage);
            request.Execute();
        }
    }
}
