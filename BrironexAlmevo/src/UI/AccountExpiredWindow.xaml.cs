using System.Windows;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Shown when an account that is no longer active logs in.
    /// </summary>
    public partial class AccountExpiredWindow : Window
    {
        public AccountExpiredWindow()
        {
            InitializeComponent();
        }
    }
}
