/*
 * Writes Revit geometry, grouped by document and material id, into a Wavefront OBJ file and its
 * companion MTL material library. WriteGeometry turns each geometry into a text block in a shared
 * StringBuilder, in the order label, vertices, texture coordinates, then usemtl and faces, and
 * flushes that block to the OBJ stream. Face indices are made global through a running vertex
 * offset. WriteMaterials should run after WriteGeometry, because the selected-material list it
 * filters on is filled while faces are written. The texture list is rebuilt inside WriteMaterials
 * before the materials that look it up are written.
 */
using Autodesk.Revit.DB;
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Threading.Tasks;

namespace RevitOBJExport
{
    /// <summary>
    /// Holds the OBJ and MTL writers, the two input maps, and counters and arrays that carry state
    /// from one write step to the next.
    /// </summary>
    class WriteOBJFile
    {
        /// <summary>
        /// Writer for the OBJ geometry file; opened and closed inside WriteGeometry.
        /// </summary>
        private StreamWriter streamWriterG;
        private StreamWriter streamWriterM;

        /// <summary>
        /// Maps each document and material id pair to its material data; every key in the geometry
        /// map is looked up here, so a missing key throws KeyNotFoundException.
        /// </summary>
        private Dictionary<Tuple<Document, ElementId>, MaterialExport> documentAndMaterialIdToMaterialExport = new Dictionary<Tuple<Document, ElementId>, MaterialExport>();
        private ExportSettings exportSettings;

        /// <summary>
        /// Scratch values: the position of the last path separator, a flag set when a material name
        /// was already written, and a flag saying whether a material passes the selection filter.
        /// </summary>
        private int intLastSeparator = 0;
        private int intCheck = 0;
        /// <summary>
        /// Running count of vertices already written, added to each geometry's local indices so
        /// that faces point at the right global OBJ vertex.
        /// </summary>
        private long vertexOffset = 0L;
        private long normalOffset = 0L;
        private int intSelectKey = 0;

        /// <summary>
        /// Geometries to export, grouped per document and material id pair; the geometry objects
        /// are changed in place while writing.
        /// </summary>
        private Dictionary<Tuple<Document, ElementId>, IList<GeometryExport>> documentAndMaterialIdToGeometries = new Dictionary<Tuple<Document, ElementId>, IList<GeometryExport>>();

        /// <summary>
        /// Collects one group's text before it is written to the stream in a single call; it is
        /// cleared before each group.
        /// </summary>
        private System.Text.StringBuilder sb = new System.Text.StringBuilder();

        /// <summary>
        /// Name of the material whose group is being written; usemtl reads it after the label step
        /// sets it.
        /// </summary>
        private string strMaterialName   = "";
        private string strMtlPath        = "";

        /// <summary>
        /// The three string arrays below grow one slot at a time with Array.Resize, and their
        /// counters always equal their length. Slot 0 is never filled, and every reader starts its
        /// loop at index 1.
        /// </summary>
        private string[] arrMatImages = new string[1];
        private int arrCntMImages = 1;

        /// <summary>
        /// Material names already written to the MTL file, used to write each name only once.
        /// </summary>
        private string[] arrMatItems = new string[1];
        private int arrCntMItems = 1;

        /// <summary>
        /// Material names used by a usemtl line while selection is on; WriteGeometry returns this
        /// array.
        /// </summary>
        private string[] arrMatSelected = new string[1];
        private int arrCntMSelected = 1;

        /// <summary>
        /// Last group label written in grouped mode, so consecutive geometries with the same label
        /// share one "g" or "o" line.
        /// </summary>
        string strLastLabel = "";

        public WriteOBJFile(
            Dictionary<Tuple<Document, ElementId>, MaterialExport> documentAndMaterialIdToMaterialExport,
            Dictionary<Tuple<Document, ElementId>, IList<GeometryExport>> documentAndMaterialIdToGeometries,
            ExportSettings exportSettings
        ) {
            this.documentAndMaterialIdToMaterialExport = documentAndMaterialIdToMaterialExport;
            this.documentAndMaterialIdToGeometries = documentAndMaterialIdToGeometries;
            // Preallocates 1,048,576 characters so a large group does not keep reallocating the
            // builder.
            sb.Capacity = 1048576;
            this.exportSettings = exportSettings;
        }

        /// <summary>
        /// Writes the whole OBJ file at filePath and returns the selected-material array, whose
        /// slot 0 is unused.
        /// </summary>
        public String[] WriteGeometry(String filePath)
        {
            // The second argument, false, overwrites any existing file instead of appending to it.
            streamWriterG = new StreamWriter(filePath, false, Encoding.Default, 11048576);

            // The MTL path is set here, before WriteOBJFileBegin reads strMtlPath for the mtllib
            // line. The last four characters are replaced, so "model.obj" becomes "model.mtl". A
            // path shorter than four characters throws.
            strMtlPath = filePath.Substring(0, filePath.Length - 4) + ".mtl";

            // Resetting the label makes the first group of a new export always write its label
            // line.
            strLastLabel = "";

            WriteOBJFileBegin();

            // Grouped mode writes one block per material key; otherwise every geometry gets its
            // own block and label.
            if (exportSettings.areGroups) { WriteOBJLibraryGeometries(); }
            else { WriteOBJLibraryGeometriesSeparate(); }

            // Adds a trailing comment with the totals gathered in exportSettings while writing.
            streamWriterG.WriteLine("");
            streamWriterG.Write("# " + exportSettings.ObjectCnt.ToString() + " Objects, ");
            streamWriterG.Write(exportSettings.FaceCnt.ToString() + " Faces, ");
            streamWriterG.WriteLine(exportSettings.VertexCnt.ToString() + " Vertices");

            streamWriterG.Close();

            // Holds material names only when areSelected was set; otherwise it still has just its
            // empty slot 0.
            return arrMatSelected;
        }

        /// <summary>
        /// Creates the MTL file next to filePath and returns false if the path can't be built or
        /// the file can't be opened.
        /// </summary>
        public bool WriteMaterials(string filePath)
        {
            try
            {
                // Same rule as in WriteGeometry: the last four characters are replaced, so "a.obj"
                // becomes "a.mtl".
                strMtlPath = filePath.Substring(0, filePath.Length - 4) + ".mtl";
                streamWriterM = new StreamWriter(strMtlPath);
              
            }
            catch
            {
                // On failure the materials aren't written and streamWriterM stays unopened.
                return false;
            }

            // The texture table has to be filled before WriteOBJLibraryMaterials looks textures up
            // in it.
            if (exportSettings.areTextures)
            {
                WriteOBJLibraryImages();
            }

            WriteOBJLibraryMaterials();

            streamWriterM.Close();

            return true;
        }

        /// <summary>
        /// Writes the header comments and, when materials are on, an mtllib line that names the MTL
        /// file without its folder.
        /// </summary>
        private void WriteOBJFileBegin()
        {
            streamWriterG.Write("# Revit OBJ Exporter 2.9.5" + "\n");
            streamWriterG.Write("# File Created: " + System.DateTime.Now.ToString() + "\n\n");

            if (exportSettings.areMaterials)
            {
                // For "C:\\out\\model.mtl" the separator is found at the last backslash, so only
                // "model.mtl" is written; with no backslash, LastIndexOf returns -1 and the whole
                // path is kept.
                intLastSeparator = strMtlPath.LastIndexOf("\\");
                streamWriterG.Write("mtllib " + strMtlPath.Substring(intLastSeparator + 1) + "\n\n");
            }
        }

        /// <summary>
        /// Per-geometry mode: each geometry is wrapped in a one-item list so the same writers can
        /// be reused, and its own hash code stands for the group.
        /// </summary>
        private void WriteOBJLibraryGeometriesSeparate() {
            foreach (KeyValuePair<Tuple<Document, ElementId>, IList<GeometryExport>> documentAndMaterialIdGeometry in documentAndMaterialIdToGeometries) {
                Tuple<Document, ElementId> documentAndMaterialId = documentAndMaterialIdGeometry.Key;
                foreach (GeometryExport geometry in documentAndMaterialIdGeometry.Value) {
                    IList<GeometryExport> geometries = new List<GeometryExport>();
                    geometries.Add(geometry);
                    if (geometries != null && geometries.Count > 0) {
                        MaterialExport materialEx = documentAndMaterialIdToMaterialExport[documentAndMaterialId];
                        sb.Clear();
                        // Labels, coordinates and faces have to run in this order because faces
                        // use vertexOffset before it is advanced and use the strMaterialName set
                        // by the label step.
                        WriteOBJGeometryLabelAndPositions(geometry.GetHashCode(), materialEx, geometries);
                        WriteOBJGeometryMaps(geometry.GetHashCode(), materialEx, geometries);
                        WriteOBJGeometryTrianglesWithMap(geometry.GetHashCode(), geometries);
                        streamWriterG.Write(sb.ToString());
                    }
                    geometries.Clear();
                }
            }
        }

        /// <summary>
        /// Grouped mode: every geometry sharing a document and material id is written as one block,
        /// and keys with a null or empty list are skipped.
        /// </summary>
        private void WriteOBJLibraryGeometries()
        {
            foreach (var documentAndMaterialIdGeometry in documentAndMaterialIdToGeometries)
            {
                var documentAndMaterialId = documentAndMaterialIdGeometry.Key;
                var geometries = documentAndMaterialIdGeometry.Value;
                if (geometries != null && geometries.Count > 0)
                {
                    var materialEx = documentAndMaterialIdToMaterialExport[documentAndMaterialId];
                    sb.Clear();
                    WriteOBJGeometryLabelAndPositions(documentAndMaterialId.GetHashCode(), materialEx, geometries);
                    WriteOBJGeometryMaps(documentAndMaterialId.GetHashCode(), materialEx, geometries);
                    WriteOBJGeometryTrianglesWithMap(documentAndMaterialId.GetHashCode(), geometries);
                    streamWriterG.Write(sb.ToString());
                }
            }
        }

        private int PointsCount(GeometryExport item) { return item.Points.Count; }

        /// <summary>
        /// Appends the label line and the "v" lines for each geometry, transforming the points into
        /// place first.
        /// </summary>
        private void WriteOBJGeometryLabelAndPositions(int documentAndMaterialIdHash, MaterialExport materialExport, IList<GeometryExport> geometries)
        {

            if (exportSettings.replaceSpaces)
            {
                strMaterialName = materialExport.Name;
            }
            else
            {
                strMaterialName = materialExport.Name;
            }

            // Label choice: with Labels at 2 each geometry is named by its own Identity. In
            // grouped mode a label is written only when it changes. Otherwise every geometry gets
            // one. Tags at 2 gives "g" and any other value gives "o".
            foreach (GeometryExport geometry in geometries)
            {
                if (exportSettings.Labels == 2)
                {
                    if (exportSettings.Tags == 2)
                    {
                        sb.AppendFormat("g {0}\n", geometry.Identity);
                    }
                    else
                    {
                        sb.AppendFormat("o {0}\n", geometry.Identity);

                    }
                    exportSettings.ObjectCnt += 1;
                }
                else if (exportSettings.areGroups)
                {
                    if ((materialExport.Identity + "_" + strMaterialName) != strLastLabel)
                    {
                        if (exportSettings.Tags == 2)
                        {
                            // LabelId 1 writes the name alone, 3 writes name_identity, and any
                            // other value writes identity_name.
                            if (exportSettings.LabelId == 1)
                            {
                                sb.AppendFormat("g {0}\n", (strMaterialName));
                            }
                            else if (exportSettings.LabelId == 3)
                            {
                                sb.AppendFormat("g {0}_{1}\n", (strMaterialName), materialExport.Identity);
                            }
                            else
                            {
                                sb.AppendFormat("g {0}_{1}\n", materialExport.Identity, (strMaterialName));

                            }
                            exportSettings.ObjectCnt += 1;
                        }
                        else
                        {
                            if (exportSettings.LabelId == 1)
                            {
                                sb.AppendFormat("o {0}\n", (strMaterialName));
                            }
                            else if (exportSettings.LabelId == 3)
                            {
                                sb.AppendFormat("o {0}_{1}\n", (strMaterialName), materialExport.Identity);
                            }
                            else
                            {
                                sb.AppendFormat("o {0}_{1}\n", materialExport.Identity, (strMaterialName));
                            }
                            exportSettings.ObjectCnt += 1;

                        }
                        // Remembered in the same identity_name form whichever LabelId was used, so
                        // the change test doesn't depend on label format.
                        strLastLabel = materialExport.Identity + "_" + strMaterialName;
                    }
                }
                else
                {
                    if (exportSettings.Tags == 2)
                    {
                        if (exportSettings.LabelId == 1)
                        {
                            sb.AppendFormat("g {0}\n", (strMaterialName));
                        }
                        else if (exportSettings.LabelId == 3)
                        {
                            sb.AppendFormat("g {0}_{1}\n", (strMaterialName), materialExport.Identity);
                        }
                        else
                        {
                            sb.AppendFormat("g {0}_{1}\n", materialExport.Identity, (strMaterialName));

                        }
                        exportSettings.ObjectCnt += 1;
                    }
                    else
                    {
                        if (exportSettings.LabelId == 1)
                        {
                            sb.AppendFormat("o {0}\n", (strMaterialName));
                        }
                        else if (exportSettings.LabelId == 3)
                        {
                            sb.AppendFormat("o {0}_{1}\n", (strMaterialName), materialExport.Identity);
                        }
                        else
                        {
                            sb.AppendFormat("o {0}_{1}\n", materialExport.Identity, (strMaterialName));

                        }
                        exportSettings.ObjectCnt += 1;

                    }
                }
                // Points are overwritten in place with their transformed values, so the stored
                // geometry keeps the transformed coordinates afterwards. Each index is written by
                // one iteration only, so the parallel loop has no overlap.
                if (!geometry.Transform.IsIdentity)
                {
                    Parallel.For(0, geometry.Points.Count, delegate (int iPoint)
                    {
                        geometry.Points[iPoint] = geometry.Transform.OfPoint(geometry.Points[iPoint]);
                    });
                }
                for (int iPoint = 0; iPoint < geometry.Points.Count; iPoint++)
                {
                    XYZ point = geometry.Points[iPoint];

                    // Coordinates are scaled by OutputUnits and written with four decimals in
                    // invariant culture. When flipped, (x, y, z) is written as (x, z, -y), which
                    // turns a Z-up model Y-up; for example (1, 2, 3) becomes (1, 3, -2).
                    if (!exportSettings.isFlipped) 
                    { sb.AppendFormat(CultureInfo.InvariantCulture.NumberFormat, "v {0:0.0000} {1:0.0000} {2:0.0000}\n", new object[] { point.X * exportSettings.OutputUnits, point.Y * exportSettings.OutputUnits, point.Z * exportSettings.OutputUnits }); }
                    else
                    { sb.AppendFormat(CultureInfo.InvariantCulture.NumberFormat, "v {0:0.0000} {1:0.0000} {2:0.0000}\n", new object[] {  point.X * exportSettings.OutputUnits, point.Z * exportSettings.OutputUnits, -point.Y * exportSettings.OutputUnits }); }
                    // Counts every point written, so the summary total matches the number of "v"
                    // lines.
                    exportSettings.VertexCnt += 1;

                }

            }
        }

        /// <summary>
        /// Applies each geometry's transform to its normals in place, in the same way points are
        /// transformed.
        /// </summary>
        private void WriteOBJGeometryNormals(int documentAndMaterialIdHash, IList<GeometryExport> geometries)
        {
            int totalNormals = geometries.Sum((GeometryExport item) => item.Normals.Count);
            foreach (GeometryExport geometry in geometries)
            {
                if (!geometry.Transform.IsIdentity)
                {
                    Parallel.For(0, geometry.Normals.Count, delegate (int iNormal)
                    {
                        geometry.Normals[iNormal] = geometry.Transform.OfVector(geometry.Normals[iNormal]);
                    });
                }
                for (int i = 0; i < geometry.Normals.Count; i++)
                {
                    XYZ normal = geometry.Normals[i];                    
                }

            }
        }

        /// <summary>
        /// Rewrites each geometry's UVs in place with the material's rotation, offset and scale,
        /// then appends them as "vt" lines.
        /// </summary>
        private void WriteOBJGeometryMaps(int documentAndMaterialIdHash, MaterialExport materialExport, IList<GeometryExport> geometries)
        {
            foreach (GeometryExport geometry in geometries)
            {
                for (int iPoint = 0; iPoint < geometry.Uvs.Count; iPoint++)
                {
                    UV point = geometry.Uvs[iPoint];

                    //fix texture
                    double newUfix = point.U;
                    double newVfix = point.V;


                    // Rotation is applied only when the angle's absolute value is above 1; smaller
                    // angles leave UVs unrotated.
                    if (Math.Abs(materialExport.TextureRotationAngle) > 1)
                    {
                        double u_center = materialExport.TextureOffsetU;
                        double v_center = materialExport.TextureOffsetV;

                        // Rotates the UV about the offset point. With angle π/2 and offset (0, 0),
                        // (1, 0) becomes about (0, 1).
                        newUfix = Math.Cos(materialExport.TextureRotationAngle) * (point.U - u_center) - Math.Sin(materialExport.TextureRotationAngle) * (point.V - v_center) + u_center;
                        newVfix = Math.Sin(materialExport.TextureRotationAngle) * (point.U - u_center) + Math.Cos(materialExport.TextureRotationAngle) * (point.V - v_center) + v_center;
                    }

                    // Shifts by the offset and then scales: U 0.75 with offset 0.25 and scale 2
                    // becomes 1.0.
                    newUfix = (newUfix - materialExport.TextureOffsetU) * materialExport.TextureScaleU;
                    newVfix = (newVfix - materialExport.TextureOffsetV) * materialExport.TextureScaleV;

                    geometry.Uvs[iPoint] = new UV(newUfix, newVfix);
                }
                for (int iPoint = 0; iPoint < geometry.Uvs.Count; iPoint++)
                {
                    UV point = geometry.Uvs[iPoint];
                    // Output is divided by TextureScale, so with TextureScale 2 a U of 1.0 is
                    // written as 0.5000; a TextureScale of 0 gives infinite values.
                    sb.AppendFormat(CultureInfo.InvariantCulture.NumberFormat, "vt {0:0.0000} {1:0.0000} 0.0000\n", new object[] { point.U * ( 1.0d/ exportSettings.TextureScale), point.V * (1.0d/ exportSettings.TextureScale) });
                }
            }
        }

        /// <summary>
        /// Appends usemtl and the "f" lines for a group, then moves the vertex offset past the
        /// group's points.
        /// </summary>
        private void WriteOBJGeometryTrianglesWithMap(int documentAndMaterialIdHash, IList<GeometryExport> geometries)
        {
            if (exportSettings.areMaterials)
            {
                // strMaterialName comes from the label step that ran just before for this same
                // group.
                sb.Append("usemtl " + strMaterialName + "\n");
                if (exportSettings.areSelected)
                {
                    // Every group adds a slot, so a material used by several groups appears more
                    // than once in the array.
                    this.arrCntMSelected++;
                    Array.Resize<string>(ref this.arrMatSelected, this.arrCntMSelected);
                    this.arrMatSelected[this.arrCntMSelected - 1] = strMaterialName;
                }
            }

            // When the point and normal totals are equal, every geometry's faces are written;
            // otherwise only geometries whose normals are per point, per face or per facet get
            // faces.
            int pointCount = geometries.Sum((GeometryExport item) => item.Points.Count);
            int normalCount = geometries.Sum((GeometryExport item) => item.Normals.Count);
            if (pointCount == normalCount)
            {
                foreach (GeometryExport geometry in geometries)
                {
                    for (int j = 0; j < geometry.Indicies.Count; j += 3)
                    {
                        // Each triangle is written as j, j+2, j+1, which reverses its winding. OBJ
                        // indices start at 1, hence the +1. Each index serves both the vertex and
                        // the "vt" entry. With vertexOffset 10, indices 0,1,2 become "f 11/11
                        // 13/13 12/12".
                        sb.AppendFormat("f {0:0}/{0:0} {1:0}/{1:0} {2:0}/{2:0}\n", new object[]
                        {
                           geometry.Indicies[j] + vertexOffset + 1L,
                           geometry.Indicies[j + 2] + vertexOffset + 1L,
                           geometry.Indicies[j + 1] + vertexOffset + 1L
                        });
                        exportSettings.FaceCnt += 1;
                    }
                    // Advancing by the point count keeps the next geometry's indices after this
                    // one's vertices.
                    vertexOffset += ( 1* geometry.Points.Count);
                }
            }
            else
            {
                foreach (GeometryExport geometry in geometries)
                {
                    DistributionOfNormals distributionOfNormals = geometry.DistributionOfNormals;
                    if (distributionOfNormals == DistributionOfNormals.AtEachPoint || distributionOfNormals == DistributionOfNormals.OnePerFace || distributionOfNormals == DistributionOfNormals.OnEachFacet)
                    {
                        for (int j = 0; j < geometry.Indicies.Count; j += 3)
                        {
                            sb.AppendFormat("f {0:0}/{0:0} {1:0}/{1:0} {2:0}/{2:0}\n", new object[]
                            {
                               geometry.Indicies[j] + vertexOffset + 1L,
                               geometry.Indicies[j + 2] + vertexOffset + 1L,
                               geometry.Indicies[j + 1] + vertexOffset + 1L
                            });
                            exportSettings.FaceCnt += 1;
                        }
                    }
                    // Offsets advance even when faces were skipped, because that geometry's
                    // vertices were still written.
                    vertexOffset += ( 1 * geometry.Points.Count);
                    normalOffset += ( 1 * geometry.Normals.Count);
                }
            }
            sb.Append("");
        }

        /// <summary>
        /// Writes one newmtl entry per distinct material name, filtered by the selected list when
        /// selection is on.
        /// </summary>
        private void WriteOBJLibraryMaterials()
        {
            streamWriterM.Write("# Revit OBJ Exporter 2.9.5" + "\n");
            streamWriterM.Write("# File Created: " + System.DateTime.Now.ToString() + "\n");

            foreach (var documentAndMaterialIdMaterial in documentAndMaterialIdToMaterialExport)
            {
                var material = documentAndMaterialIdMaterial.Value;
                // Every material passes unless selection is on; then it has to appear in
                // arrMatSelected.
                this.intSelectKey = 1;
                if (exportSettings.areSelected)
                {
                    this.intSelectKey = 0;
                    for (int i = 1; i < this.arrMatSelected.Length; i++)
                    {
                        if (this.arrMatSelected[i] == material.Name)
                        {
                            this.intSelectKey = 1;
                        }
                    }
                }
                if (this.intSelectKey == 1)
                {
                    // Names are compared, not keys, so two keys with the same name produce one
                    // entry.
                    this.intCheck = 0;
                    for (int i = 1; i < this.arrMatItems.Length; i++)
                    {
                        if (this.arrMatItems[i] == material.Name)
                        {
                            this.intCheck = 1;
                        }
                    }
                    if (this.intCheck == 0)
                    {
                        arrCntMItems++;
                        Array.Resize<string>(ref arrMatItems, arrCntMItems);
                        arrMatItems[arrCntMItems - 1] = material.Name;

                        if (exportSettings.replaceSpaces)
                        {
                            streamWriterM.Write("\n" + "newmtl " + material.Name + "\n");
                        }
                        else
                        {
                            streamWriterM.Write("\n" + "newmtl " + material.Name + "\n");
                        }

                        streamWriterM.Write("Ka 0.0000 0.0000 0.0000" + "\n");
                        try
                        {
                            // Revit colour channels from 0 to 255 are written as fractions: 128
                            // becomes 128/255, about 0.502.
                            streamWriterM.Write("Kd " + System.Convert.ToString(material.Color.Red / 255d, CultureInfo.InvariantCulture.NumberFormat) + " " + System.Convert.ToString(material.Color.Green / 255d, CultureInfo.InvariantCulture.NumberFormat) + " " + System.Convert.ToString(material.Color.Blue / 255d, CultureInfo.InvariantCulture.NumberFormat) + " 1.0" + "\n");

                            // Transparency is a percentage: 25 gives "d 0.75", and 0 gives "d
                            // 1.00".
                            streamWriterM.Write("d " + (1.0d - (material.Transparency / 100.0d)).ToString("####0.00", CultureInfo.InvariantCulture) + "\n");

                            if (exportSettings.areTextures)
                            {
                                for (int i = 1; i < this.arrMatImages.Length; i++)
                                {
                                    // Each image entry is matched by the hash text in front of its
                                    // first "%%" against the hash of this material's texture path.
                                    if (arrMatImages[i].Substring(0, arrMatImages[i].IndexOf("%%")).Trim() == material.TexturePath.GetHashCode().ToString())
                                    {
                                        // The text after the hash holds the diffuse file name up
                                        // to the next "%%", and anything after that "%%" is the
                                        // bump file; for example "a.png%%b.png" gives map_Kd a.png
                                        // and map_bump b.png.
                                        var fileName = arrMatImages[i].Substring(arrMatImages[i].IndexOf("%%") + 2);
                                        streamWriterM.Write("map_Kd " + fileName.Substring(0, fileName.IndexOf("%%")) + "\n");
                                        // An empty tail after the second "%%" means no map_bump
                                        // line is written.
                                        if (fileName.Substring(fileName.IndexOf("%%") + 2) != "")
                                        {
                                            streamWriterM.Write("map_bump " + fileName.Substring(fileName.IndexOf("%%") + 2) + "\n");
                                        }
                                    }
                                }
                            };
                        }
                        catch
                        {
                            // If writing colour or texture data throws, white and fully opaque
                            // lines are written instead; lines already written for this material
                            // stay in the file.
                            streamWriterM.Write("Kd 1.0000 1.0000 1.0000" + "\n");
                            streamWriterM.Write("d 1" + "\n");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the texture table as "hash%%path" strings, one per distinct non-empty texture
        /// path, leaving slot 0 empty.
        /// </summary>
        private void WriteOBJLibraryImages()
        {
            // Reset on every call, so entries from an earlier export don't stay in the table.
            this.arrCntMImages = 1;
            Array.Resize<string>(ref arrMatImages, arrCntMImages);
            arrMatImages = new string[1];

            foreach (string img in documentAndMaterialIdToMaterialExport.Values.Select(item => item.TexturePath).Distinct())
            {
                // Materials without a texture carry an empty path and get no entry, so no map_Kd
                // is written for them.
                if (img == "") continue;

                this.arrCntMImages++;
                Array.Resize<string>(ref arrMatImages, arrCntMImages);
                this.arrMatImages[arrCntMImages - 1] = img.GetHashCode().ToString() + "%%" + img;
            }
        }
    }
}
