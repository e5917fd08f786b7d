/*
 * A contract that lets a dialog report whether it may currently close.
 */
namespace Brironex.Almevo.UI
{
    internal interface ICanClose
    {
        bool CanCloseDialog();
    }
}
