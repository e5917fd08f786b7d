using Brironex.Almevo.Controller;
using Brironex.Almevo.Mixpanel;
using Brironex.Almevo.User;
using Brironex.Almevo.WebRequest;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Shown while the service optimises the model. Socket and poll callbacks reach it from other
    /// threads, so the calls go through the Dispatcher.
    /// </summary>
    public partial class OptimizeModelWindow : Window
    {
        readonly IUploadProcess m_Process;

        public OptimizeModelWindow(IUploadProcess process)
        {
            InitializeComponent();
            m_Process = process;
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            m_Process.Stop();
        }

        public void OnUIThread(Action action)
        {
            Dispatcher.Invoke(action);
        }

        public void CloseOnUIThread(string error = null)
        {
            Dispatcher.Invoke(() =>
            {
                Close();
                if (error != null)
                    MessageBox.Show(error, "Almevo");
            });
        }

        /// <summary>
        /// Asks the optimiser to drop the job, marks the upload cancelled, tracks it, closes and shows
        /// the stopped notice; closing the notice sets the status back to IDLE.
        /// </summary>
        public void StopOptimizationUI(string requestId)
        {
            Dispatcher.Invoke(() =>
            {
                new StopOptimizationRequest(requestId).Execute();
                UserData.Instance.m_UploadStatus = UploadController.UploadStatus.UPLOAD_CANCELLED;
                var props = new Dictionary<string, object>();
                props.Add("description", "Optimization cancelled");
                props.Add("request_id", requestId);
                MixPanelManager.GetInstance().TrackAsync(MixpanelEventName.OPTIMIZATION_CANCELLED, props);
                Close();
                StopOptimizationWindow.ShowNotice();
            });
        }
    }
}
