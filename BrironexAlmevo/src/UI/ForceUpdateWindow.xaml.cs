using Brironex.Almevo.Utility;
using System.Diagnostics;
using System.Windows;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Shown when this version is no longer supported, with the link to the download page.
    /// </summary>
    public partial class ForceUpdateWindow : Window
    {
        public ForceUpdateWindow()
        {
            InitializeComponent();
        }

        void Link_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(Globals.DOWNLOAD_PAGE);
        }
    }
}
