/*
 * Holds the options for one OBJ export together with text and counter fields, all as plain get/set
 * properties with no logic of their own. ExportView3D fills every field once, zeroes the three
 * counters and passes the object to ProcessOBJData.
 */
using Autodesk.Revit;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Structure;

namespace RevitOBJExport
{
    class ExportSettings
    {
        public string FilePath { get; set; }
        /// <summary>
        /// ExportView3D sets this from the document's active view through an as-cast, so it is null
        /// when that view is not 3D, and it can differ from the view actually exported.
        /// </summary>
        public Autodesk.Revit.DB.View3D MainView3D { get; set; }

        public double SkipSmallerThan { get; set; }

        /// <summary>
        /// Holds the caller's value minus one, so a caller value of 1 is stored as 0.
        /// </summary>
        public int InsertRotation { get; set; } 
        public bool SkipInteriorDetails { get; set; }

        public bool CollectTextures { get; set; }

        public bool ExportDraftOnly { get; set; }
        public int LevelOfDetail { get; set; }

        public double OutputUnits { get; set; }

        public bool isFlipped { get; set; }
        public bool areGroups { get; set; }

        public bool areSelected { get; set; }

        public bool replaceSpaces { get; set; }

        public int Labels { get; set; }

        public int LabelId { get; set; }

        public int Tags { get; set; }

        public bool areTextures { get; set; }

        public bool areMaterials { get; set; }
        public double TextureScale { get; set; }

        public string TextureDir { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// ExportView3D starts these three counts at zero.
        /// </summary>
        public int ObjectCnt { get; set; }
        public int FaceCnt { get; set; }
        public int VertexCnt { get; set; }
    }
}
