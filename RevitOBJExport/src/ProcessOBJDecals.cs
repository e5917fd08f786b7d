using Autodesk.Revit.DB;

namespace RevitOBJExport
{
    partial class ProcessOBJData
    {
        /// <summary>Decals are the elements of the host's "Decals" category.</summary>
        private bool IsElementDecal(Element element)
        {
            return element.Category != null && element.Category.Name == "Decals";
        }
    }
}
