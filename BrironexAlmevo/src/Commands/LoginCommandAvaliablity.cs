/*
 * Revit calls this check to enable or disable a command. Returning true keeps the command enabled
 * in every state, even with no document open.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brironex.Almevo.User;

namespace Brironex.Almevo.Commands
{
    class LoginCommandAvaliablity :IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return true;
        }
    }
}
