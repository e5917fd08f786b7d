/*
 * Shows the steps-to-use window as a modal dialog owned by Revit's main window. It returns
 * Succeeded once the user closes it.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using NLog;
using NLog.LayoutRenderers;
using Brironex.Almevo.UI;
using System;
using System.Diagnostics;
using System.Windows.Interop;

namespace Brironex.Almevo.Commands
{
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    class StepToUseCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)

        {
            ShowModalUI();
            return Result.Succeeded;
        }

        private void ShowModalUI()
        {
            IntPtr revitHwnd = Process.GetCurrentProcess().MainWindowHandle;
            var window = new StepsToUseWindow();
            var windowHelper = new WindowInteropHelper(window);
            // Setting the owner to Revit's main window handle keeps the WPF window above Revit.
            // ShowInTaskbar false hides its taskbar button, and ShowDialog blocks this command
            // until the window closes.
            windowHelper.Owner = revitHwnd;
            window.ShowInTaskbar = false;
            window.ShowDialog();
        }
    }
}
