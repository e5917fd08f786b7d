using Brironex.Almevo.Controller;
using Brironex.Almevo.User;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Tells the user the upload was stopped.
    /// </summary>
    public partial class StopOptimizationWindow : Window
    {
        public StopOptimizationWindow()
        {
            InitializeComponent();
        }

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Shown without blocking, so Idling still runs and the cancelled run sees UPLOAD_CANCELLED.
        /// Closing it sets the status back to IDLE, which makes the commands available again.
        /// </summary>
        public static void ShowNotice()
        {
            var notice = new StopOptimizationWindow();
            new WindowInteropHelper(notice).Owner = Process.GetCurrentProcess().MainWindowHandle;
            notice.Closed += (sender, e) => UserData.Instance.m_UploadStatus = UploadController.UploadStatus.IDLE;
            notice.Show();
        }
    }
}
