using Brironex.Almevo.Utility;
using System.Diagnostics;
using System.Windows;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Shown when some of the service's addresses are blocked, with the page on how to allow them.
    /// </summary>
    public partial class NetworkIssueWindow : Window
    {
        public NetworkIssueWindow()
        {
            InitializeComponent();
        }

        void Link_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(Globals.NETWORK_ISSUE_README);
        }
    }
}
