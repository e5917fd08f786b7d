/*
 * The stages of an upload, in order from idle through server update to complete.
 */
namespace Brironex.Almevo.Upload
{
    public enum UploadStatus
    {
        IDLE,
        EXPORTING,
        ZIPPING,
        UPLOADING,
        UPDATING_ON_SERVER,
        COMPLETE
    }
}
