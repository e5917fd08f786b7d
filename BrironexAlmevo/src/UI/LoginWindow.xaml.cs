using Brironex.Almevo.Controller;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Email and password login. The controller answers from network callbacks, so everything it
    /// calls here goes through the Dispatcher.
    /// </summary>
    public partial class LoginWindow : Window
    {
        readonly LoginController m_Controller;

        internal LoginWindow(LoginController controller)
        {
            InitializeComponent();
            m_Controller = controller;
            Logo.Source = Imaging.CreateBitmapSourceFromHIcon(Properties.Resources.logo.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }

        void Login_Click(object sender, RoutedEventArgs e)
        {
            ShowError("");
            m_Controller.Login(EmailBox.Text, PasswordField.Password);
        }

        void Google_Click(object sender, RoutedEventArgs e)
        {
            App.Instance.GoogleLogin();
        }

        public void ShowError(string error)
        {
            Dispatcher.Invoke(() => ErrorText.Text = error);
        }

        public void ShowLoader(bool show)
        {
            Dispatcher.Invoke(() =>
            {
                Loader.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                LoginButton.IsEnabled = GoogleButton.IsEnabled = !show;
            });
        }

        /// <summary>
        /// Switches the ribbon to the logged-in state, then closes the window.
        /// </summary>
        public void HandleLoginAndClose()
        {
            Dispatcher.Invoke(() =>
            {
                m_Controller.LoggedIn();
                Close();
            });
        }
    }
}
