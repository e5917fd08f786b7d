/*
 * Shows the upload-successful dialog modally over the process's main window. It then raises an
 * event handled by a new ExportViewThumbnailEventHandler.
 */
using Autodesk.Revit.UI;
using Brironex.Almevo.ExternalEvents;
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.UI;
using Brironex.Almevo.User;
using System;
using System.Diagnostics;
using System.Windows.Interop;

namespace Brironex.Almevo.ExternalEvents
{
    class UploadSuccessfulEventHandler : IExternalEventHandler
    {
        ExternalEvent externalEvent;

        public void Execute(UIApplication app)
        {
            ExportViewThumbnailEventHandler exportViewThumbnailEventHandler = new ExportViewThumbnailEventHandler();
            externalEvent = ExternalEvent.Create(exportViewThumbnailEventHandler);
            ShowSuccessfulWindowModalUI();
        }

        public string GetName()
        {
            return "Upload Successful";
        }

        void ShowSuccessfulWindowModalUI()
        {
            UploadSuccessful uploadSuccessfulWindow = new UploadSuccessful();
            IntPtr hwnd = Process.GetCurrentProcess().MainWindowHandle;
            WindowInteropHelper wih = new WindowInteropHelper(uploadSuccessfulWindow);
            wih.Owner = hwnd;
            uploadSuccessfulWindow.ShowInTaskbar = false;
            uploadSuccessfulWindow.ShowDialog();

            // Raise follows ShowDialog, so the thumbnail export is queued only after the user
            // closes the dialog. Revit runs it after this handler returns.
            externalEvent.Raise();
        }
    }
}
