/*
 * When its external event runs, checks the plugin's version through Utils. A forced update shows a
 * blocking modal window and stops there. Otherwise, an available update shows a pop-up
 * notification, and clicking it opens a store page.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Brironex.Almevo.Properties;
using Brironex.Almevo.UI;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Interop;
using Tulpep.NotificationWindow;

namespace Brironex.Almevo.ExternalEvents
{
    class UpdateVersionEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            CheckVersion();
        }

        private void CheckVersion() {
            // The forced check returns early, so a forced update never also shows the optional
            // notification.
            if (Utils.isForceUpdateRequired())
            {
                ShowForceUpdateUI();
                return;
            }

            if (Utils.isUpdateRequired()) {
                ShowUpdateNotification();
            }
        }

        private void ShowUpdateNotification()
        {
            // The notifier is fully styled before Popup shows it; the click handler is attached
            // first, so a click on the visible pop-up reaches OnClick.
            PopupNotifier popupNotifier = new PopupNotifier();
            popupNotifier.TitleText = "Almevo";
            popupNotifier.ContentText = "New version is available";
            popupNotifier.IsRightToLeft = false;
            // The logo resource is converted with ToBitmap before it is given to the notifier's
            // Image.
            popupNotifier.Image = Properties.Resources.logo.ToBitmap();
            popupNotifier.ImagePadding = new System.Windows.Forms.Padding(5, 10, 5, 10);
            popupNotifier.TitlePadding = new System.Windows.Forms.Padding(5);
            popupNotifier.ContentPadding = new System.Windows.Forms.Padding(5);
            FontFamily family = new FontFamily("Arial");
            popupNotifier.TitleFont = new Font(family, 10, FontStyle.Bold);
            popupNotifier.ContentFont = new Font(family, 8.5f, FontStyle.Regular);
            popupNotifier.Click += new EventHandler(OnClick);

            popupNotifier.Popup();
        }

        private void ShowForceUpdateUI() {
            // The window is owned by the host's main window through WindowInteropHelper and opened
            // with ShowDialog, so this handler waits until the user closes it.
            ForceUpdateWindow window = new ForceUpdateWindow();
            IntPtr handle = Process.GetCurrentProcess().MainWindowHandle;
            WindowInteropHelper wih = new WindowInteropHelper(window);
            wih.Owner = handle;
            window.ShowInTaskbar = false;
            window.ShowDialog();
        }

        private void OnClick(object sender, EventArgs args)
        {
            // Process.Start is given an address, so the system's default handler opens it.
            Process.Start("https://apps.autodesk.com/RVT/en/Detail/Index?id=YOUR_APP_STORE_ID&appLang=en&os=Win64");
        }

        public string GetName()
        {
            return "Update Version";
        }
    }
}
