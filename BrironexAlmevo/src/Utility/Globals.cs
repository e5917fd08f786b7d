/*
 * Holds compile-time string constants shared across the add-in: the application and ribbon tab
 * names, ribbon panel captions, button labels, addresses of help and download pages, and analytics
 * tokens for development and production.
 */
using System;

namespace Brironex.Almevo.Utility
{
    class Globals
    {
        public const string ApplicationName = "Sentio";

        /// <summary>
        /// Ribbon tab caption. It carries a trademark sign that ApplicationName lacks, so the two
        /// values are not interchangeable.
        /// </summary>
        public const string TabName = "Sentio™";
        public const string LoginPanelName = "Login";
        public const string ViewPanelName = "3D Views";
        public const string UploadPanelName = "Upload";
        public const string AccessCodePanelName = "Oculus VR";
        public const string HelpYouPanelName = "Help You";
        public const string InstructionsPanelName = "Instructions";

        /// <summary>
        /// Button labels are kept apart from the panel names even where the text matches, as with
        /// Login and Upload.
        /// </summary>
        public const string Login = "Login";
        public const string Position = "Set VR position";
        public const string Upload = "Upload";
        public const string Help = "Help";
        public const string Feedback = "Feedback";
        public const string StepsToUse = "Steps to Use";
        public const string FAQ = "www.vrviewer.example";
        public const string AboutUs = "https://www.vrviewer.example/";
        public const string DOWNLOAD_PAGE = "https://apps.autodesk.com/RVT/en/Detail/Index?id=669744176330748863&appLang=en&os=Win64";
        public const string NETWORK_ISSUE_README = "https://help.vrviewer.example/docs/whitelisting-ips-for-using-vr-applications";

        // Mixpanel token for Test project - is associated with development
        public  const string MIXPANEL_DEV_TOKEN = "MIXPANEL_DEV_TOKEN_PLACEHOLDER";
        // Mixpanel token for Sentio VR project - is associated with production
        public  const string MIXPANEL_PROD_TOKEN = "MIXPANEL_PROD_TOKEN_PLACEHOLDER";

    }
}
