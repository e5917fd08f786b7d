/*
 * Fetches the server's latest and minimum supported version strings, stores them on the shared
 * user data, and raises a Revit external event so its handler can act on them. A single lazily
 * created instance owns that event.
 */
using System;
using Autodesk.Revit.UI;
using Brironex.Almevo.User;
using Brironex.Almevo.ExternalEvents;
using Autodesk.Revit.DB;
using Brironex.Almevo.WebResponse;
using Brironex.Almevo.WebRequest;

namespace Brironex.Almevo.Update
{
    class VersionManager
    {
        private static VersionManager instance = null;
        private ExternalEvent updateVersionEvent;
       
        private VersionManager()
        {
            updateVersionEvent = ExternalEvent.Create(new UpdateVersionEventHandler());
        }

        public static VersionManager Instance()
        {
            if (instance == null)
            {
                instance = new VersionManager();
            }

            return instance;
        }

        public void CheckForUpdates()
        {
            VersionRequest request = new VersionRequest();

            request.OnRequestComplete += HandleVersionResponse;
            //Get current version limitations
            request.Execute();
        }

        private void HandleVersionResponse(VersionResponse response)
        {
            // System.Version throws on a null or malformed string such as "2". A bad response
            // therefore stores neither value and never raises the event.
            Version latestVersion = new Version(response.Version);
            Version minimumVersion = new Version(response.MinimumVersion);

            UserData.Instance.m_MinVersion = minimumVersion;
            UserData.Instance.m_LatestVersion = latestVersion;
            updateVersionEvent.Raise();

        }

    }
}
