using System.Windows;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Shows the chosen organisation's access code for the VR application.
    /// </summary>
    public partial class AccessCodeWindow : Window
    {
        public AccessCodeWindow(string accessCode)
        {
            InitializeComponent();
            CodeBox.Text = accessCode;
        }
    }
}
