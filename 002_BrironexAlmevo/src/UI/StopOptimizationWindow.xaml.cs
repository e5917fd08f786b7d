using System.Windows;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Tells the user the upload and the optimisation were stopped.
    /// </summary>
    public partial class StopOptimizationWindow : Window
    {
        public StopOptimizationWindow()
        {
            InitializeComponent();
        }
    }
}
