using Mixpanel;
using Newtonsoft.Json.Linq;
using Brironex.Almevo.User;
using System.Collections.Generic;

namespace Brironex.Almevo.Mixpanel
{
    /// <summary>
    /// Singleton wrapper around the Mixpanel client that adds user and session properties to every
    /// tracked event.
    /// </summary>
    class MixPanelManager
    {
        public const string USER_ID = "user_id";
        public const string USER_EMAIL = "user_email";
        public const string USER_NAME = "user_name";
        public const string SOURCE = "source";
        public const string PLUGIN_VERSION = "plugin_version";
        public const string REVIT_VERSION = "revit_version";
        public const string SESSION_ID = "session_id";

        private static MixPanelManager instance;
        private MixpanelClient client;
        private string token;

        private MixPanelManager() {
            token = "YOUR_MIXPANEL_TOKEN";
            client = new MixpanelClient(token);
        }

        public static MixPanelManager GetInstance() {
            if(instance == null) {
                instance = new MixPanelManager();
            }

            return instance;
        }

        public void SetPeople() {
        }

        /// <summary>
        /// Tracks event to mixpanel.
        /// </summary>
        /// <param name="eventName"> Value are the constants defined at MixpanelEventName</param>
        /// <param name="prop"> Additional properties to be passed with the event</param>
        public void TrackAsync(string eventName, Dictionary<string, object> prop) {
            // If prop is null, AddUserProp makes a new dictionary, so the event still carries the
            // user properties.
            AddUserProp(ref prop);
            UserData userData = UserData.Instance;
            client.TrackAsync(eventName, userData.m_UserID, prop);
        }

        private void AddUserProp(ref Dictionary<string, object> prop) {
            UserData userData = UserData.Instance;
            if(prop == null) {
                prop = new Dictionary<string, object>();
            }
            // Dictionary.Add throws if the caller already supplied any of these keys.
            prop.Add(USER_ID, userData.m_UserID);
            prop.Add(USER_EMAIL, userData.m_Email);
            prop.Add(USER_NAME, userData.Name);
            prop.Add(SOURCE, "revit");
            prop.Add(PLUGIN_VERSION, Utils.GetAssemblyVersion());
            prop.Add(REVIT_VERSION, App.Instance.revitVersion);
            prop.Add(SESSION_ID, userData.Session_ID);
        }
    }
}
