/*
 * Copies the export options into one ExportSettings object, hands it to a ProcessOBJData processor
 * and wraps that processor in a Revit CustomExporter. The exporter then walks the given 3D view
 * and reports what it finds to the processor through its callbacks. The caller gets only a status
 * string back, with no exception details.
 */
using Autodesk.Revit;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Structure;

using Autodesk.Revit.UI.Events;

namespace RevitOBJExport
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]

    public class Main
    {
        /// <summary>
        /// The settings take their view from the document's active view, while the export itself
        /// uses view3D; insertRotation is stored one lower than passed.
        /// </summary>
        public static string ExportView3D(Autodesk.Revit.DB.Document document, 
                                        Autodesk.Revit.DB.View3D view3D, 
                                        string filePath, 
                                        double outputUnits, 
                                        int insertRotation, 
                                        int levelOfDetail,
                                        bool isFlipped,
                                        bool areGroups,
                                        bool areSelected,
                                        bool areMaterials,
                                        bool areTextures,
                                        bool replaceSpaces,
                                        double textureScale,
                                        string textureDir,
                                        int labels,
                                        int labelId,
                                        int tags
                                        )
        {
            // Building the settings, creating the exporter and running the export all sit inside
            // this block, so a throw from any of them ends in the failure string.
            try
            {

                // Create the settings object to hold all the parameters/folder.
                ExportSettings settings = new ExportSettings()
                {
                    FilePath = filePath,
                    OutputUnits = outputUnits,
                    InsertRotation = insertRotation - 1,
                    LevelOfDetail = levelOfDetail,
                    isFlipped = isFlipped,
                    areGroups = areGroups,
                    areSelected = areSelected,
                    areMaterials = areMaterials,
                    areTextures = areTextures,
                    replaceSpaces = replaceSpaces,
                    TextureScale = textureScale,
                    TextureDir = textureDir,
                    Labels = labels,
                    LabelId = labelId,
                    Tags = tags,
                    ObjectCnt = 0,
                    FaceCnt = 0,
                    VertexCnt = 0,

                    SkipInteriorDetails = false,
                    ExportDraftOnly = false,
                    CollectTextures = true,

                    MainView3D = document.ActiveView as Autodesk.Revit.DB.View3D,
                    ErrorMessage = ""
                };

                // Create the processor and create the exporter
                ProcessOBJData processor = new ProcessOBJData(document, settings);

                // CustomExporter takes the processor as its export context and calls it as it
                // walks the view.
                CustomExporter exporter3D = new CustomExporter(document, processor);
                // With this off, the exporter skips the per-face and per-curve geometric-object
                // callbacks, and the processor gets tessellated meshes instead.
                exporter3D.IncludeGeometricObjects = false;
                // An error on one element does not stop the export, so a run that skips some
                // elements can still return the success string.
                exporter3D.ShouldStopOnError = false;

                // Run the exporter.
                exporter3D.Export(view3D);
                
            }
            catch
            {
                // The exception is discarded, and settings.ErrorMessage is not read on either
                // path.
                return "File Conversion Failed";
            }

            // Reached only when Export returns without throwing.
            return "File Conversion Successful";
        }
    }
}
