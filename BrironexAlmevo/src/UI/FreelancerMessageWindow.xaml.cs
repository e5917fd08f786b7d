using System.Windows;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Shown when a freelance-plan account logs in: the account limit is exceeded, upgrade to go on.
    /// </summary>
    public partial class FreelancerMessageWindow : Window
    {
        public FreelancerMessageWindow()
        {
            InitializeComponent();
        }
    }
}
