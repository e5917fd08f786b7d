using System.Windows;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Tells the user the upload is done; the view thumbnails follow once it is closed.
    /// </summary>
    public partial class UploadSuccessful : Window
    {
        public UploadSuccessful()
        {
            InitializeComponent();
        }
    }
}
