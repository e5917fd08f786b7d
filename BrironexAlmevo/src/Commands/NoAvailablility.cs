/*
 * An availability check that returns false, so any command bound to it stays disabled in every
 * state.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Brironex.Almevo.Commands
{
    class NoAvailablility : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return false;
        }
    }
}
