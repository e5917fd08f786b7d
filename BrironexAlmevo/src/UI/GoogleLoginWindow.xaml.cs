using System.Windows;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Hosts the browser that GoogleLoginController sends to Google's sign-in page.
    /// </summary>
    public partial class GoogleLoginWindow : Window
    {
        public GoogleLoginWindow()
        {
            InitializeComponent();
        }
    }
}
