using System.Windows;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Shown when an unverified account logs in.
    /// </summary>
    public partial class VerifyAccountWindow : Window
    {
        public VerifyAccountWindow()
        {
            InitializeComponent();
        }
    }
}
