/*
 * Enables a command only when a user is logged in, a document is active, and the shared upload
 * status is IDLE, meaning no upload is running.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brironex.Almevo.Controller;
using Brironex.Almevo.User;

namespace Brironex.Almevo.Commands
{
    class OtherCmdAvailablility : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            
            return UserData.Instance.LoggedIn && applicationData.ActiveUIDocument != null && UserData.Instance.m_UploadStatus == UploadController.UploadStatus.IDLE;
        }
    }
}
