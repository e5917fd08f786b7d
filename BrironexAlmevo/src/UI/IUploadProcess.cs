/*
 * A contract for an upload process that can be told to stop.
 */
namespace Brironex.Almevo.UI
{
    public interface IUploadProcess
    {
        void Stop();
    }
}
