/*
 * Toggles the session from one button. After the forced-update check, it opens the login window
 * when no user is logged in, and otherwise logs out through the app.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brironex.Almevo.User;

namespace Brironex.Almevo.Commands
{
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    class LoginLogoutCmd : IExternalCommand
    {

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (Utils.isForceUpdateRequired())
            {
                App.Instance.RaiseUpdateEvent();
                return Result.Succeeded;
            }
            LoginOrLogout();
            return Result.Succeeded;
        }

        private void LoginOrLogout()
        {
            // LoggedIn lives on the shared UserData singleton, so the button's action follows
            // whatever the login flow last set.
            if (UserData.Instance.LoggedIn == false)
            {
                App.Instance.ShowLoginUI();
            }
            else
            {
                App.Instance.Logout();
            }
        }
    }
}
