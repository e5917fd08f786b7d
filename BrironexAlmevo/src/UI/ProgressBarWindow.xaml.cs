using Brironex.Almevo.Controller;
using Brironex.Almevo.User;
using System.Windows;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Progress of the export and storage upload. The upload calls in from a worker thread, so the
    /// calls go through the Dispatcher.
    /// </summary>
    public partial class ProgressBarWindow : Window
    {
        readonly IUploadProcess m_Process;

        public ProgressBarWindow(IUploadProcess process)
        {
            InitializeComponent();
            m_Process = process;
        }

        /// <summary>
        /// Moves the bar to the percentage reached.
        /// </summary>
        public void Increment(int percent)
        {
            Dispatcher.Invoke(() => Bar.Value = percent);
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            m_Process.Stop();
        }

        public void CloseOnUIThread(string message = null)
        {
            Dispatcher.Invoke(() =>
            {
                Close();
                if (message != null)
                    MessageBox.Show(message, "Almevo");
            });
        }

        /// <summary>
        /// After a cancel: the upload is marked cancelled, the window closes and the stopped notice
        /// shows; closing the notice sets the status back to IDLE.
        /// </summary>
        public void StopOptimizationUI()
        {
            Dispatcher.Invoke(() =>
            {
                UserData.Instance.m_UploadStatus = UploadController.UploadStatus.UPLOAD_CANCELLED;
                Close();
                StopOptimizationWindow.ShowNotice();
            });
        }
    }
}
