/*
 * Builds the help window's step list when it is constructed. Each step pairs a ribbon image from
 * Resources with its text, and each pair becomes a row with a 32-pixel icon beside wrapping text.
 * Rows are appended to StepList in array order.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Image = System.Windows.Controls.Image;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// The steps to use the add-in, one per ribbon button in the ribbon's order.
    /// </summary>
    public partial class StepsToUseWindow : Window
    {
        public StepsToUseWindow()
        {
            InitializeComponent();
            // The array order is the order shown, and the numbers are part of the text, so a new
            // step must be inserted at its ribbon position and the later numbers changed by hand.
            var steps = new (Bitmap, string)[]
            {
                (Properties.Resources.login, "1. Login: sign in with your Almevo account or with Google."),
                (Properties.Resources.startview, "2. Create View: adds the Almevo 3D view that the upload exports."),
                (Properties.Resources.scene, "3. Select 3D Views: tick the 3D views to take along as scenes."),
                (Properties.Resources.upload, "4. Upload: choose the organisation and project, then upload. The model is exported, uploaded and optimised."),
                (Properties.Resources.accesscode, "5. Almevo VR application: enter the access code shown there in the VR application to view the model."),
                (Properties.Resources.about_us, "6. About Us: opens the Almevo home page."),
            };
            foreach (var (bitmap, text) in steps)
            {
                // The fixed 32x32 size scales any bitmap to the same box, and top alignment keeps
                // the icon level with the first line when the text wraps.
                var image = new Image { Width = 32, Height = 32, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
                image.Source = Imaging.CreateBitmapSourceFromHBitmap(bitmap.GetHbitmap(), IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // A DockPanel docks earlier children left by default and lets the last child, the
                // text, fill the remaining width, so the text wraps against the window instead of
                // running on past it.
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
                row.Children.Add(image);
                row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
                StepList.Children.Add(row);
            }
        }
    }
}
