/*
 * Starts Revit's own perspective-view command. If the app forces an update, it raises the update
 * event instead and stops.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Brironex.Almevo.Commands
{
    /// <summary>
    /// Command to create a new 3D view
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    class Create3DViewCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (Utils.isForceUpdateRequired())
            {
                App.Instance.RaiseUpdateEvent();
                return Result.Succeeded;
            }
            RevitCommandId commandId = RevitCommandId.LookupPostableCommandId(PostableCommand.CreatePerspectiveView);
            // PostCommand only queues the command, and Revit runs it after this Execute returns.
            // So Succeeded here does not mean the new view exists yet.
            commandData.Application.PostCommand(commandId);

            return Result.Succeeded;
        }
    }
}
