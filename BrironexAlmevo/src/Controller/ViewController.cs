/*
 * Shows the scenes dialog over the host process's main window. The window is created in the
 * constructor and recreated by ShowUI if it has been closed. ShowUI then binds the scenes, sends
 * an analytics event and blocks in ShowDialog until the dialog closes.
 */
using Autodesk.Revit.DB;
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.UI;
using Brironex.Almevo.User;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Interop;

namespace Brironex.Almevo.Controller
{
    class ViewController
    {
        public Document Document { get; set; }
        public ViewWindow m_ViewWindow;

        public ViewController()
        {
            InitWindow();
        }

        /// <summary>
        /// A closed WPF window can't be reopened, so a window that is no longer loaded is replaced.
        /// </summary>
        void InitWindow()
        {
            if (m_ViewWindow == null || !m_ViewWindow.IsLoaded)
            {
                this.m_ViewWindow = new ViewWindow(this);
            }
        }

        public void ShowUI()
        {
            InitWindow();
            m_ViewWindow.BindScenes();
            ShowSceneWindowModalUI();
        }

        void ShowSceneWindowModalUI()
        {
            SendSceneDlgEvent();
            // Owning the dialog by the main window handle keeps it in front of that window.
            IntPtr hwnd = Process.GetCurrentProcess().MainWindowHandle;
            WindowInteropHelper wih = new WindowInteropHelper(m_ViewWindow);
            wih.Owner = hwnd;
            m_ViewWindow.ShowInTaskbar = false;
            m_ViewWindow.ShowDialog();
        }

        public void Dispose()
        {
            Document = null;
        }


        void SendSceneDlgEvent()
        {
            var props = new Dictionary<string, object>();
            props.Add("description", "Scenes dialog shown");
            MixPanelManager.GetInstance().TrackAsync("scene-dialog-shown", props);
        }
    }
}
