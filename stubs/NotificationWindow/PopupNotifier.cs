// Replacement for Tulpep.NotificationWindow's PopupNotifier (not served here): a small Windows Forms
// notice with image, title and content, shown at the primary screen's bottom-right corner; a click
// raises Click and closes it, and it closes by itself after Delay milliseconds.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Tulpep.NotificationWindow
{
    public class PopupNotifier
    {
        public string TitleText { get; set; }
        public string ContentText { get; set; }
        public Font TitleFont { get; set; } = SystemFonts.CaptionFont;
        public Font ContentFont { get; set; } = SystemFonts.DefaultFont;
        public Image Image { get; set; }
        public Padding ImagePadding { get; set; }
        public Padding TitlePadding { get; set; }
        public Padding ContentPadding { get; set; }
        public bool IsRightToLeft { get; set; }
        public Size Size { get; set; } = new Size(350, 100);
        public int Delay { get; set; } = 5000;
        public event EventHandler Click;

        /// <summary>The shown notice, until it closes.</summary>
        public Form Window { get; private set; }

        public void Popup()
        {
            var form = new Form
            {
                FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, TopMost = true, BackColor = Color.White,
                StartPosition = FormStartPosition.Manual, Size = Size,
                RightToLeft = IsRightToLeft ? RightToLeft.Yes : RightToLeft.No
            };
            int left = 0;
            if (Image != null)
            {
                var picture = new PictureBox { Image = Image, SizeMode = PictureBoxSizeMode.Zoom,
                    Bounds = new Rectangle(ImagePadding.Left, ImagePadding.Top, Image.Width, Image.Height) };
                form.Controls.Add(picture);
                left = picture.Right + ImagePadding.Right;
            }
            var title = new Label { Text = TitleText, Font = TitleFont, AutoSize = true, Location = new Point(left + TitlePadding.Left, TitlePadding.Top) };
            form.Controls.Add(title);
            var content = new Label { Text = ContentText, Font = ContentFont, Location = new Point(left + ContentPadding.Left, title.Bottom + TitlePadding.Bottom + ContentPadding.Top) };
            content.Size = new Size(Size.Width - content.Left - ContentPadding.Right, Size.Height - content.Top - ContentPadding.Bottom);
            form.Controls.Add(content);

            EventHandler clicked = (s, e) => { Click?.Invoke(this, e); form.Close(); };
            form.Click += clicked;
            foreach (Control c in form.Controls) c.Click += clicked;

            var timer = new Timer { Interval = Delay };
            timer.Tick += (s, e) => form.Close();
            form.FormClosed += (s, e) => { timer.Dispose(); Window = null; };

            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            form.Location = new Point(area.Right - Size.Width - 10, area.Bottom - Size.Height - 10);
            Window = form;
            // Shown at once and at a fixed spot, with no fade or slide, unlike the library's
            // notifier, which animates its window in and out.
            form.Show();
            timer.Start();
        }
    }
}
