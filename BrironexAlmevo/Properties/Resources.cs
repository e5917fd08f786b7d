/*
 * Loads the add-in's embedded images and icon from the assembly's manifest resources by their
 * exact names. Every property read builds a new Bitmap or Icon, so each caller gets its own
 * object.
 */
using System.Drawing;
using System.IO;

namespace Brironex.Almevo.Properties
{
    /// <summary>
    /// The add-in's images, embedded from Resources\ under their file names (blank placeholders).
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// GetManifestResourceStream returns null when no resource carries exactly this name, and
        /// the Bitmap or Icon constructor then fails instead of giving an empty image.
        /// </summary>
        static Stream Get(string name) => typeof(Resources).Assembly.GetManifestResourceStream(name);

        internal static Bitmap login => new Bitmap(Get("login.png"));
        internal static Bitmap logout => new Bitmap(Get("logout.png"));
        internal static Bitmap startview => new Bitmap(Get("startview.png"));
        internal static Bitmap scene => new Bitmap(Get("scene.png"));
        internal static Bitmap upload => new Bitmap(Get("upload.png"));
        internal static Bitmap accesscode => new Bitmap(Get("accesscode.png"));
        internal static Bitmap about_us => new Bitmap(Get("about_us.png"));
        internal static Bitmap Instructions => new Bitmap(Get("Instructions.png"));
        /// <summary>
        /// LoginWindow reads this and turns its handle into a WPF image source.
        /// </summary>
        internal static Icon logo => new Icon(Get("logo.ico"));
    }
}
