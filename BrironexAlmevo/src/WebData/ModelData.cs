/*
 * Holds the fields of one model record that ModelCreateRequest sends. Every value is passed in
 * except Name, which is derived from the Revit document's path.
 */
using Autodesk.Revit.DB;
using System.IO;

namespace Brironex.Almevo.WebData
{
    /// <summary>
    /// What the server records for an uploaded model; the name is the document's file name.
    /// </summary>
    class ModelData
    {
        /// <summary>
        /// ProjectId is placed in the request's address by ModelCreateRequest, not among its
        /// parameters.
        /// </summary>
        public long ProjectId;
        public string Name;
        public string FilePath;
        public long Size;
        public string Source;
        public float Metrics;
        public int UpAxis;
        public string FolderPath;
        public string Thumbnail;

        public ModelData(long projectId, string filePath, long size, string source, float metrics, int upAxis, string folderPath, string thumbnail, Document document)
        {
            ProjectId = projectId;
            // A document path ending in Tower.rvt gives the name Tower.
            Name = Path.GetFileNameWithoutExtension(document.PathName);
            FilePath = filePath;
            Size = size;
            Source = source;
            Metrics = metrics;
            UpAxis = upAxis;
            FolderPath = folderPath;
            Thumbnail = thumbnail;
        }
    }
}
