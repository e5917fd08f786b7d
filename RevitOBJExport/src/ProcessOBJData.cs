/*
 * Collects triangle meshes from a Revit 3D export, grouped by the pair of source document and
 * material, and at the end writes them out as OBJ geometry plus material and texture files. Revit
 * drives the traversal through the IExportContext callbacks: Start seeds the document and
 * transform stacks, link and instance callbacks push and pop entries on them, OnMaterial selects
 * the current document+material key, and OnPolymesh appends each mesh under that key with the
 * current transform. OnElementBegin filters elements by category and builds decals itself, as
 * textured quads or arc strips under counter-issued material ids. Finish hands the collected
 * geometry to WriteOBJFile, builds MaterialExport records, copies textures and rewrites their
 * paths. Many fields, such as the current element id, the label text and the decal keys, are
 * shared between callbacks, so their values depend on the order Revit calls them in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using System.IO;
using System.Text.RegularExpressions;

namespace RevitOBJExport
{
  partial class ProcessOBJData : IExportContext
  {


      // The document in which export has been started

      private Document mainDocument;

      /// <summary>
      /// Options read throughout the export: selection mode, labels, level of detail, category
      /// filters, output path, texture folder and material flags. The constructor may also write
      /// its ErrorMessage.
      /// </summary>
      private ExportSettings exportSettings;

      // Per the API documentation:
      // For views which are cancellable, it is guaranteed that control will immediately pass to the Finish() method when first entering a view.
      // Thus, we can assume that we have no views when starting to export.

      private bool isCancelled;

      // Represents a current state where:
      // - Document is a document which is currently being exported (can be linked document)
      // - MaterialId is an ElementId of a material which is currently being exported
      //
      // This clas is used to be distinguish a material from one document
      //   with a material from another document because they both can have same element ids
      private Tuple<Document, ElementId>  currentDocumentAndMaterialId;

      // Stack of elements which are currently being processed.
      private Stack<ElementId> elementStack = new Stack<ElementId>();

      // Stack of transformations. Transformation can be
      //   modified with nested Geometry Instances or document Map
      private Stack<Transform> transformationStack = new Stack<Transform>();

      // Can be modified while iterating through document Map
      private Stack<Document> documentStack = new Stack<Document>();

      /// <summary>
      /// Texture helper: Start calls Init, materialExport and ExportDecalMaterial ask it for
      /// texture paths, and Finish calls Clear.
      /// </summary>
      private ProcessOBJTextures processTextures;

      /// <summary>
      /// Dictionary of geometry for each document+materialId.
      /// documentAndMaterialIdToGeometries [{Document1, ElementId1}] - contains all geometry related to {Document1, ElementId1} which we encountered doing iteration.
      /// documentAndMaterialIdToGeometries [{Document1, ElementId2}] - contains all geometry related to {Document1, ElementId2} which we encountered doing iteration.
      /// </summary>
      private Dictionary<Tuple<Document, ElementId>, IList<GeometryExport>> documentAndMaterialIdToGeometries
          = new Dictionary<Tuple<Document, ElementId>, IList<GeometryExport>>();

      /// <summary>
      /// Geometry options for the element.get_Geometry calls made by the decal and solid paths,
      /// built once in the constructor.
      /// </summary>
      private Options geometryOptions;

      /// <summary>
      /// Counter for material ids given to decals: each decal takes the current value and then
      /// increments it, so every decal gets its own key. ExportMaterials treats any id at or below
      /// the current value as a decal. Example: after two decals the counter is two above its
      /// start, and both issued ids compare below it.
      /// </summary>
      private int currentDecalMaterialId = -36514128;
      /// <summary>
      /// Maps each counter-issued decal id back to its decal element so ExportDecalMaterial can
      /// read its name and texture.
      /// </summary>
      private Dictionary<ElementId, Element> decalMaterialIdToDecal = new Dictionary<ElementId, Element>();
       /// <summary>
       /// Appearance assets of the application, fetched once; materialExport searches them by name
       /// when a material's own rendering asset is empty.
       /// </summary>
       IList<Asset> libraryAssetSet;

       /// <summary>
       /// Set to 1 before each decal's point loop and never changed inside it, so the capture of
       /// strPoint0 runs on every pass.
       /// </summary>
       private int intPointPass;

       /// <summary>
       /// Label text shared between callbacks: OnElementBegin sets it from category and element
       /// name when labels are on, materialExport overwrites it with a hash-based identity, and
       /// OnPolymesh and ExportDecalMaterial read whatever value it holds at that moment.
       /// </summary>
       private string strIdentity = "";
        /// <summary>
        /// Last resolved material or decal name, written by ChangeCurrentMaterial and
        /// ExportDecalMaterial.
        /// </summary>
        private string strIdentMat="";
        /// <summary>
        /// Coordinates of a decal point as text, joined with the decal name to form its duplicate
        /// key.
        /// </summary>
        private string strPoint0 = "";
        /// <summary>
        /// Decal keys already met (name plus point text). Slot 0 is a placeholder, as the duplicate
        /// loops start at index 1; arrCntDDupli tracks the length and intDupliChk flags a match.
        /// </summary>
        private string[] arrDecalDupli = new string[1];
        private int arrCntDDupli = 1;
        private int intDupliChk = 0;

        /// <summary>
        /// Integer id of the element most recently entered in OnElementBegin; OnPolymesh uses it
        /// for the selection test and for labels.
        /// </summary>
        private int intID = 0;
        /// <summary>
        /// Set to 1 by OnPolymesh when the current mesh passes the selection filter.
        /// </summary>
        private int intKey = 0;
        /// <summary>
        /// Integer ids of the selected elements, filled by the constructor from index 1 onward
        /// while slot 0 keeps its default 0; arrCntID tracks the length. Example: selected ids 101
        /// and 205 give {0, 101, 205}.
        /// </summary>
        private int[] arrID = new int[1];
        private int arrCntID = 1;
        /// <summary>
        /// Per-material flag used by CollectTextures and MakeTexturePathsRelative: 1 when the
        /// material's textures should be handled.
        /// </summary>
        private int intSelectKey = 0;
        /// <summary>
        /// Names of materials used by the written geometry, as returned by
        /// WriteOBJFile.WriteGeometry; the texture loops read it from index 1.
        /// </summary>
        private string[] arrMatSelected = new string[1];
        private int arrCntMSelected = 1;


        /// <summary>
        /// Captures the document and settings, prepares the texture helper, asset list and geometry
        /// options, and in selection mode records the ids of the elements currently selected in the
        /// UI. An empty selection only stores a warning in ErrorMessage; the export still runs and
        /// the id array keeps just its placeholder.
        /// </summary>
        public ProcessOBJData(Document document, ExportSettings exportSettings)
        {
            mainDocument = document;
            this.exportSettings = exportSettings;

            processTextures = new ProcessOBJTextures();
            libraryAssetSet = document.Application.GetAssets(AssetType.Appearance);

            // References are computed and medium detail is used for every get_Geometry call here,
            // so changing these changes the decal corners and the solid geometry gathered.
            geometryOptions = mainDocument.Application.Create.NewGeometryOptions();
            geometryOptions.ComputeReferences = true;
            geometryOptions.DetailLevel = ViewDetailLevel.Medium;

            if (exportSettings.areSelected)
            {
                UIDocument selectedDoc = new UIDocument(document);
                ICollection<ElementId> selectedIds = selectedDoc.Selection.GetElementIds();
                if (selectedIds.Count == 0) { exportSettings.ErrorMessage ="WARNING: Nothing was selected"; }                
                foreach (ElementId selectedId in selectedIds)
                {
                    // Each id grows the array by one and goes into the new last slot, leaving slot
                    // 0 untouched.
                    arrCntID++;
                    Array.Resize(ref arrID, arrCntID);
                    arrID[arrCntID - 1] = selectedId.IntegerValue;
                }
            }

        }


        #region Workflow

        /// <summary>
        /// The function is invoked before any others.
        /// No function other than IsCanceled() will be called if the user "X" cancels Start() so that the exporter has a chance to do required clean-up.
        /// </summary>
        /// <returns>
        /// The Export method can control whether or not to proceed via its return value:
        /// returns true to allow processing,
        /// false to skip processing. 
        /// </returns>
        public Boolean Start()
        {
            // Empties the decal duplicate list back to a single placeholder slot, so keys from an
            // earlier run on the same instance don't suppress decals.
            arrCntDDupli = 1;
            intDupliChk = 0;
            Array.Resize(ref arrDecalDupli, arrCntDDupli);
            arrDecalDupli = new string[1];

            // The current key starts as the main document with no material and is not put in the
            // dictionary here, so OnMaterial has to register a key before OnPolymesh indexes the
            // dictionary.
            currentDocumentAndMaterialId = new Tuple<Document, ElementId>(mainDocument, ElementId.InvalidElementId);

            processTextures.Init(mainDocument);

            // Both stacks hold exactly one base entry after Start; link and instance callbacks
            // peek at and push on top of it, and their matching pops return to it.
            documentStack.Clear();
            documentStack.Push(mainDocument);

            transformationStack.Clear();
            // The base transform comes from the project position and the base point chosen by
            // InsertRotation; every transform pushed later is multiplied onto it.
            transformationStack.Push(GetProjectLocationTransform(exportSettings.InsertRotation));

            // Returning true lets Revit go on with the traversal.
            return true;
        }

        /// <summary>
        /// Called by Revit when the traversal ends. Output is written only if at least one
        /// document+material key was registered, and a key added by ChangeCurrentMaterial counts
        /// even with an empty geometry list. Texture helper state is cleared either way.
        /// </summary>
        public void Finish()
        {
            if (documentAndMaterialIdToGeometries.Count > 0)
            {
                WriteOutputFile();
            }
            processTextures.Clear();
        }

        /// <summary>
        /// Builds material records, writes the geometry, then optionally copies textures and writes
        /// the material file. WriteGeometry has to come first because it returns the material names
        /// the texture steps filter on in selection mode, and CollectTextures must read the
        /// absolute source paths before MakeTexturePathsRelative replaces them with bare file
        /// names.
        /// </summary>
        private void WriteOutputFile()
        {
            var documentAndMaterialIdToMaterialExport = ExportMaterials();

            var wf = new WriteOBJFile(
               documentAndMaterialIdToMaterialExport,
               documentAndMaterialIdToGeometries,
               exportSettings);

            arrMatSelected = wf.WriteGeometry(exportSettings.FilePath);    // Listing of materials used by the selection

            if (exportSettings.areMaterials)
            {
                if (exportSettings.areTextures)
                {
                    CollectTextures(documentAndMaterialIdToMaterialExport);
                    MakeTexturePathsRelative(documentAndMaterialIdToMaterialExport);
                }

                wf.WriteMaterials(exportSettings.FilePath);
            }

            // Free resources
            documentAndMaterialIdToGeometries.Clear();

            // Clearing removed every key, including the current one; calling ChangeCurrentMaterial
            // again re-adds it with an empty list, so a later OnPolymesh on the same material
            // finds its entry.
            ChangeCurrentMaterial(currentDocumentAndMaterialId);
            GC.Collect();
        }

        /// <summary>
        /// Rewrites each handled material's TexturePath, held as diffuse%%bump, to file names
        /// placed under TextureDir when set, always ending the diffuse part with %%. Example:
        /// D:\maps\oak.jpg%%oak_bump.jpg with TextureDir tex becomes tex\oak.jpg%%tex\oak_bump.jpg;
        /// with no TextureDir it becomes oak.jpg%%oak_bump.jpg, and a path with no bump part ends
        /// as oak.jpg%%.
        /// </summary>
        private void MakeTexturePathsRelative(
            Dictionary<Tuple<Document, ElementId>, MaterialExport> documentAndMaterialIdToMaterialExport)
        {
            var materialsWithTextures = documentAndMaterialIdToMaterialExport.Values.Where(i => i.TexturePath != String.Empty);

            foreach (MaterialExport mat in materialsWithTextures)
            {
                // In selection mode only materials whose name appears in arrMatSelected from index
                // 1 on are rewritten; otherwise every textured material is.
                intSelectKey = 1;
                if (exportSettings.areSelected)
                {
                    intSelectKey = 0;
                    for (int m = 1; m < arrMatSelected.Length; m++)
                    {
                        if (arrMatSelected[m] == mat.Name) { intSelectKey = 1; }
                    }
                }                
                if (intSelectKey == 1)
                {
                    string DiffPath = "";
                    string BumpPath = "";
                    // A separator that is missing (-1) or at position 0 both count as no bump map,
                    // so the whole path is taken as the diffuse file.
                    if (mat.TexturePath.IndexOf("%%") < 1)
                    {
                        DiffPath = mat.TexturePath;
                        BumpPath = "";
                    }
                    else
                    {
                        BumpPath = mat.TexturePath.Substring(mat.TexturePath.IndexOf("%%") + 2);
                        DiffPath = mat.TexturePath.Substring(0, mat.TexturePath.IndexOf("%%"));
                    }                    

                    // TextureDir is joined with a backslash, matching the subfolder
                    // CollectTextures copies into.
                    if (exportSettings.TextureDir != "")
                    {
                        mat.TexturePath = exportSettings.TextureDir + @"\" + Path.GetFileName(DiffPath) + "%%";
                    }
                    else
                    {
                        mat.TexturePath = Path.GetFileName(DiffPath) + "%%";
                    }

                    if (BumpPath != "")
                    {
                        if (exportSettings.TextureDir != "")
                        {
                            // When a texture directory is set, the bump file name is prefixed with
                            // TextureDir, the folder CollectTextures copies it into.
                            mat.TexturePath = mat.TexturePath + exportSettings.TextureDir + @"\" + BumpPath;
                        }
                        else
                        {
                            mat.TexturePath = mat.TexturePath + BumpPath;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Copies each handled material's diffuse and bump files next to the output file, into the
        /// TextureDir subfolder when set. Existing target files are kept, and failures to create
        /// the folder or to copy a file are ignored, so a missing source only leaves that texture
        /// uncopied.
        /// </summary>
        private void CollectTextures(Dictionary<Tuple<Document, ElementId>, MaterialExport> documentAndMaterialIdToMaterialExport)
        {
            // The distinct count is zero only when there are no materials at all; a set holding
            // only empty paths still continues, and the Where below skips them.
            if (documentAndMaterialIdToMaterialExport.Values.Select(i => i.TexturePath).Distinct().Count() == 0)
            {
                return;
            }

            // Target folder is the output file's directory, plus TextureDir as a subfolder when
            // given. Example: C:\out\model.obj with TextureDir tex gives C:\out\tex.
            string folder = Path.GetDirectoryName(exportSettings.FilePath);

            if (exportSettings.TextureDir != "")
            {
                folder = folder + @"\" + exportSettings.TextureDir;
            }

            string source_dir = "";
            string bump_name = "";

            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception) { }

            var materialsWithTextures = documentAndMaterialIdToMaterialExport.Values.Where(i => i.TexturePath != String.Empty);

            foreach (MaterialExport mat in materialsWithTextures)
            {
                // Same selection filter as in MakeTexturePathsRelative.
                intSelectKey = 1;
                if (exportSettings.areSelected)
                {
                    intSelectKey = 0;
                    for (int m = 1; m < arrMatSelected.Length; m++)
                    {
                        if (arrMatSelected[m] == mat.Name) { intSelectKey = 1; }
                    }
                }
                if ((intSelectKey == 1) && (mat.TexturePath != ""))
                {
                    string DiffPath = "";
                    // Same split as MakeTexturePathsRelative: a %% after position 0 separates the
                    // diffuse path from the bump file name.
                    if (mat.TexturePath.IndexOf("%%") > 0)
                    {
                        bump_name = mat.TexturePath.Substring(mat.TexturePath.IndexOf("%%") + 2);
                        DiffPath = mat.TexturePath.Substring(0, mat.TexturePath.IndexOf("%%"));
                    }
                    else
                    {
                        bump_name = "";
                        DiffPath = mat.TexturePath;
                    }                    
                    string diffuse_name = Path.GetFileName(DiffPath);
                    // source_dir is the diffuse path minus its file name, keeping the trailing
                    // separator. Example: for D:\maps\oak.jpg%%oak_bump.jpg, DiffPath has 15
                    // characters and oak.jpg has 7, so the first 8 give D:\maps\.
                    source_dir = mat.TexturePath.Substring(0, (DiffPath.Length - diffuse_name.Length));

                    string output = folder + @"\" + diffuse_name;
                    // An existing file of the same name is not overwritten, so materials sharing a
                    // texture copy it once.
                    if (!File.Exists(output))
                    {
                        try
                        {
                            File.Copy(source_dir + diffuse_name, output);
                        }
                        catch (Exception) { }
                    }

                    // The bump file is looked up in the diffuse file's folder under its own name.
                    if (bump_name != "")
                    {
                        output = folder + @"\" + bump_name;
                        if (!File.Exists(output))
                        {
                            try
                            {
                                File.Copy(source_dir + bump_name, output);
                            }
                            catch (Exception) { }
                        }
                    }

                }

            }
        }



            /// <summary>
            /// Builds the base transform from the active project position and one base point:
            /// insertionPoint 0 picks a base point whose IsShared is false, any other value one
            /// whose IsShared is true. The first matching point in collector order is used; when
            /// none matches, the identity is returned.
            /// </summary>
            private Autodesk.Revit.DB.Transform GetProjectLocationTransform(int insertionPoint)
          {
            // Get base project point for current view
               foreach (Autodesk.Revit.DB.BasePoint basePoint in new FilteredElementCollector(mainDocument)
                   .OfClass(typeof(Autodesk.Revit.DB.BasePoint)))
               {

                if (basePoint.IsShared == (insertionPoint != 0))
                    {
                        // get relative angle from TopographySurface to Survey Point
                        ProjectPosition p = mainDocument.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
                        // The angle is read only when the parameter map holds the named parameter;
                        // otherwise 0 is used.
                        double basePointAngle = basePoint.ParametersMap.Contains("Angle to True North") ? basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM).AsDouble() : 0.0;
                        // When the point's angle equals the negated project angle, hasRotation is false
                        // and both transforms drop their rotation, leaving only a translation.
                        bool hasRotation = basePointAngle != -p.Angle;
                        basePointAngle = -basePointAngle;
                        Autodesk.Revit.DB.Transform projTransform = GetTransformFromLocation(p.EastWest, p.NorthSouth, p.Elevation, hasRotation ? p.Angle : 0.0);
                        Autodesk.Revit.DB.Transform basePointTransform = GetTransformFromLocation(basePoint.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM).AsDouble(),
                            basePoint.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM).AsDouble(),
                            basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM).AsDouble(),
                            hasRotation ? basePointAngle : 0.0);
                        // The inverse of the base-point transform applies first, then the project
                        // transform. Example: with no rotation, a project position of east-west 10
                        // and a base point at east-west 4 give a translation by 6 along X; if both
                        // were 10 the result would be the identity.
                        return projTransform * basePointTransform.Inverse;
                        
                    }
            }

            return Autodesk.Revit.DB.Transform.Identity;
        }

        /// <summary>
        /// Composes a rotation about the Z axis with a translation; with Revit's Transform product
        /// a point is translated first and then rotated about the origin.
        /// </summary>
        private Autodesk.Revit.DB.Transform GetTransformFromLocation(double eastWest, double northSouth, double elevation, double northAngle)
        {
            Autodesk.Revit.DB.Transform rotation = Autodesk.Revit.DB.Transform.CreateRotation(XYZ.BasisZ, northAngle);
            Autodesk.Revit.DB.Transform translation = Autodesk.Revit.DB.Transform.CreateTranslation(new XYZ(eastWest, northSouth, elevation));
            return rotation * translation;
        }

        /// <returns>Dictionary where Key is a Tuple where Item1 is a revit document, and Item2 is material id.</returns>
        private Dictionary<Tuple<Document, ElementId>, MaterialExport> ExportMaterials()
        {
            // One MaterialExport per collected key. Keys whose id is at or below the decal
            // counter's current value go to ExportDecalMaterial, all others resolve a Material
            // element.
            var result = new Dictionary<Tuple<Document, ElementId>, MaterialExport>();

            //the documentAndMaterialIdToGeometries dictionary contains all the objects rendered using each material in all the referenced documents, including links and groups.
            foreach (var documentAndMaterialId in documentAndMaterialIdToGeometries.Keys)
            {
                var materialId = documentAndMaterialId.Item2;
                if (materialId.IntegerValue <= currentDecalMaterialId)
                {
                    result[documentAndMaterialId]=ExportDecalMaterial(documentAndMaterialId, materialId);
                }
                else
                {
                    result[documentAndMaterialId] = materialExport(documentAndMaterialId);
                }
            }
            return result;
        }

        /// <summary>
        /// Add material to ExportMaterials
        /// </summary>
        /// <param name="documentAndMaterialId"></param>
        private MaterialExport materialExport(Tuple<Document, ElementId> documentAndMaterialId)
        {
            // When the id does not resolve to a valid Material, an empty MaterialExport is
            // returned, so the key still gets a record.
            Document document = documentAndMaterialId.Item1;
            ElementId materialId = documentAndMaterialId.Item2;

            MaterialExport exportedMaterial = new MaterialExport();
            Material materialElem = document.GetElement(materialId) as Material;

            if (materialElem != null && materialElem.IsValidObject)
            {

                // The identity is built from the hash codes of document and id, and it is also
                // written to the shared strIdentity field, which ExportDecalMaterial later reads.
                strIdentity = document.GetHashCode()+"_"+ materialId.GetHashCode();
                exportedMaterial.Identity= strIdentity;


                // The replacement fallback is an empty string, so every non-ASCII character is
                // dropped rather than substituted. Example: a name Béton becomes Bton before
                // formatting.
                var asciiEncoding = System.Text.Encoding.GetEncoding("us-ascii", new System.Text.EncoderReplacementFallback(string.Empty), new System.Text.DecoderExceptionFallback());
                byte[] bytes = asciiEncoding.GetBytes(materialElem.Name);
                var materialName = asciiEncoding.GetString(bytes);

                exportedMaterial.Name = FormatMaterialName(materialName);
                // Color is set only when valid, leaving the record's default otherwise.
                if (materialElem.Color.IsValid)
                {
                    exportedMaterial.Color = materialElem.Color;
                }
                exportedMaterial.Shininess = materialElem.Shininess;
                exportedMaterial.Transparency = materialElem.Transparency;

                ElementId appearanceAssetId = materialElem.AppearanceAssetId;
                // Materials without an appearance asset get no texture lookup.
                if (appearanceAssetId != ElementId.InvalidElementId)
                {

                    AppearanceAssetElement appearanceAssetElem = document.GetElement(appearanceAssetId) as AppearanceAssetElement;
                    Asset connectedAsset = appearanceAssetElem.GetRenderingAsset();

                    // At the moment (Revit 2018), assets obtained from design options are seen as empty AssetProperty
                    // This is a Revit Bug filed under REV-3930262
                    //
                    // Until a patch is released, we use design option asset that have the same name which should be the same
                    // than the one from the material library
                    if (connectedAsset.Size == 0)
                    {
                        // The first library asset with the same name replaces the empty one; if
                        // none matches, the empty asset is passed on.
                        foreach (Asset asset in this.libraryAssetSet)
                        {
                            if (asset != null && asset.Name == connectedAsset.Name)
                            {
                                connectedAsset = asset;
                                break;
                            }
                        }
                    }

                    processTextures.GetAssetImageFilenames(connectedAsset);

                    processTextures.FindDiffuseTexturePathFromAsset(exportedMaterial, connectedAsset);
                }
            }

            return exportedMaterial;
        }

        /// <summary>
        /// Builds the record for a decal's counter-issued id: name and texture come from the decal
        /// element stored in decalMaterialIdToDecal, while Identity copies strIdentity as left by
        /// the last call that set it.
        /// </summary>
        private MaterialExport ExportDecalMaterial(Tuple<Document, ElementId> documentAndMaterialId, ElementId decalMaterialId)
        {
            strIdentMat = decalMaterialIdToDecal[decalMaterialId].Name;

            MaterialExport exportedMaterial = new MaterialExport();
            {

              exportedMaterial.Identity = strIdentity;

              exportedMaterial.Name = decalMaterialIdToDecal[decalMaterialId].Name;

              // The texture path comes from the decal element itself rather than from a Material.
              exportedMaterial.TexturePath = processTextures.FindDiffuseTextureDecal(decalMaterialIdToDecal[decalMaterialId]);

            }
            return exportedMaterial;
        }

        #endregion

        #region SolidPolymeshHandling

        /// <summary>
        /// Called by Revit with each tessellated mesh. The mesh belongs to the element last entered
        /// in OnElementBegin and takes the material last set by OnMaterial. Points, normals and UVs
        /// are stored as given, together with the current transform.
        /// </summary>
        public void OnPolymesh(PolymeshTopology polymesh)
        {
            GeometryExport geom = new GeometryExport();

            geom.Identity = "";
            intKey = 1;
            // Selection filter: the current element id is compared with every entry of arrID; with
            // selection off every mesh passes.
            if (exportSettings.areSelected)
            {
                intKey = 0;
                for (int i = 0; i < arrID.Length; i++)
                {
                    if (intID == arrID[i]) { intKey = 1; }                    
                }
            }                
            if (intKey == 1)
            {
                // With labels mode 2 the identity combines the label text with the element id
                // padded to 8 digits: LabelId 1 uses the text alone, 3 puts the id last and any
                // other value puts it first. Example: id 1234 with text Walls_Basic gives
                // Walls_Basic_00001234 for 3 and 00001234_Walls_Basic otherwise.
                if (exportSettings.Labels == 2)
                {
                    if (exportSettings.LabelId == 1) { geom.Identity = strIdentity; }
                    else if (exportSettings.LabelId == 3) { geom.Identity = strIdentity + "_" + intID.ToString().PadLeft(8, '0'); }
                    else { geom.Identity = intID.ToString().PadLeft(8, '0') + "_" + strIdentity; }
                }

                geom.Points = polymesh.GetPoints();
                geom.Normals = polymesh.GetNormals();
                geom.Uvs = polymesh.GetUVs();
                geom.Transform = transformationStack.Peek();
                geom.DistributionOfNormals = polymesh.DistributionOfNormals;

                geom.Indicies = new List<int>(polymesh.GetFacets().Count * 3);

                // If transform is mirrored, you need to reverse the direction of the polymesh facets.
                // Refer to SDK Best Practices, Development Best Practices, Element and Geometry Creation, Symmetric Geometry
                if (geom.Transform.IsConformal && geom.Transform.HasReflection)
                {
                    // The mirrored case keeps Revit's order V1, V2, V3 while the other branch
                    // writes V1, V3, V2; since the mirror flips winding once, both cases end with
                    // the same facing.
                    foreach (PolymeshFacet facet in polymesh.GetFacets())
                    {
                        geom.Indicies.Add(facet.V1);
                        geom.Indicies.Add(facet.V2);
                        geom.Indicies.Add(facet.V3);
                    }
                }
                else
                {
                    foreach (PolymeshFacet facet in polymesh.GetFacets())
                    {
                        geom.Indicies.Add(facet.V1);
                        geom.Indicies.Add(facet.V3);
                        geom.Indicies.Add(facet.V2);
                    }
                }

                // The indexer throws KeyNotFoundException if no ChangeCurrentMaterial call
                // registered the current key.
                documentAndMaterialIdToGeometries[currentDocumentAndMaterialId].Add(geom);
            }


        }

        /// <summary>
        /// Pairs the material id with the document on top of the stack, so the same id seen inside
        /// a link becomes a separate key.
        /// </summary>
        public void OnMaterial(MaterialNode materialNode)
        {
            ChangeCurrentMaterial(new Tuple<Document, ElementId>(documentStack.Peek(), materialNode.MaterialId));
        }


        /// <summary>
        /// Makes the pair current and registers it with an empty list on first sight, so later
        /// additions through the indexer succeed. Tuple keys compare by their items, so a freshly
        /// built tuple for the same document object and id finds the existing entry.
        /// </summary>
        private void ChangeCurrentMaterial(Tuple<Document, ElementId> documentAndMaterialId)
        {
            currentDocumentAndMaterialId = documentAndMaterialId;
            if (!documentAndMaterialIdToGeometries.ContainsKey(currentDocumentAndMaterialId))
            {
                // Material with the specified id has not been initialized yet

                documentAndMaterialIdToGeometries.Add(currentDocumentAndMaterialId, new List<GeometryExport>());

                Document document = documentAndMaterialId.Item1;
                ElementId materialId = documentAndMaterialId.Item2;

                Material materialElem = document.GetElement(materialId) as Material;

                if (materialElem != null && materialElem.IsValidObject) {
                    strIdentMat = materialElem.Name;
                }

            }
        }

        /// <summary>
        /// Pushes the id, records the label text and the integer id used by OnPolymesh, then
        /// decides whether Revit should descend. Draft-only mode skips elements outside the draft
        /// categories, interior skipping drops interior categories, and decals are built here and
        /// skipped so Revit does not also send their geometry.
        /// </summary>
        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
           elementStack.Push(elementId);

           
            // Ids are resolved in the document on top of the stack, so elements inside links are
            // looked up in the link; a null element proceeds and leaves intID and strIdentity at
            // their previous values.
            var element = documentStack.Peek().GetElement(elementId);

            if (element != null)
            {
                if (exportSettings.Labels == 2)
                {
                    try
                    {
                        // A null Category throws here and the catch falls back to the label Mesh.
                        strIdentity = element.Category.Name + "_" + element.Name;
                    }
                    catch
                    {
                       strIdentity = "Mesh";
                    }
                }
                // intID is set before the filters, so even a skipped element becomes the current
                // id.
                intID = element.Id.IntegerValue;

                if (exportSettings.ExportDraftOnly && !IsElementInDraftCategory(element))
                {
                    return RenderNodeAction.Skip;
                }

                if (exportSettings.SkipInteriorDetails && IsElementInInteriorCategory(element))
                {
                    return RenderNodeAction.Skip;
                }

                // The decal test comes after the category filters, so decals already filtered out
                // are not built.
                if (IsElementDecal(element))
                {
                    ExportDecal(element);
                    return RenderNodeAction.Skip;
                }
            }

            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Pops the entry pushed by OnElementBegin.
        /// </summary>
        public void OnElementEnd(ElementId elementId)
        {
            elementStack.Pop();
        }

        /// <summary>
        /// Exports an element's solids by walking its geometry with geometryOptions; each object
        /// goes through ExportGeometryObject.
        /// </summary>
        private void ExportSolids(Element element)
        {
            GeometryElement geomElem = element.get_Geometry(geometryOptions);

            foreach (GeometryObject geometryObject in geomElem)
            {
                ExportGeometryObject(geometryObject);
            }
        }

        /// <summary>
        /// Instances push their transform combined with the current one, export their symbol
        /// geometry under it and pop it again, so nested instances accumulate transforms. Only
        /// solids produce output; curves, meshes and other objects are ignored.
        /// </summary>
        private void ExportGeometryObject(GeometryObject geometryObject)
        {
            if (geometryObject == null)
            {
                return;
            }

            // If it's GeometryInstance - process its geometry in recursive manner with do not changing documents
            GeometryInstance gi = geometryObject as GeometryInstance;
            if (gi != null)
            {
                transformationStack.Push(transformationStack.Peek().Multiply(gi.Transform));
                GeometryElement geomElem = gi.GetSymbolGeometry();
                if (geomElem != null)
                {
                    foreach (GeometryObject gObj in geomElem)
                    {
                        if (gObj == null)
                        {
                            continue;
                        }

                        ExportGeometryObject(gObj);
                    }
                }

                transformationStack.Pop();
                return;
            }

            Solid solid = geometryObject as Solid;
            if (solid != null)
            {
                ExportSolidFaces(solid);
            }
        }

        /// <summary>
        /// Tessellates a whole solid with SolidUtils and adds one GeometryExport per shell
        /// component, with normals and UVs computed afterwards. Any exception is swallowed, so a
        /// failing solid adds nothing from that point on.
        /// </summary>
        private void ExportSolid(Solid solid)
        {
            // How many times per foot (or per other units) the objects will be displayed in the application
            double pixelSize = exportSettings.LevelOfDetail / 30.0;

            // Distance by which objects change geometry
            double levelOfDetail = 0.1;

            // The smallest angle in polygonal sides of object which will be displayed
            double minAngleInTriangle = 0.0001;

            double minExternalAngleBetweenTriangles = 1;

            SolidOrShellTessellationControls sot = new SolidOrShellTessellationControls();
            // The settings' level of detail divided by 30 sets tessellation density, so a value of
            // 15 gives 0.5; accuracy and both angle limits are fixed.
            sot.LevelOfDetail = pixelSize;
            sot.Accuracy = levelOfDetail;
            sot.MinAngleInTriangle = minAngleInTriangle;
            sot.MinExternalAngleBetweenTriangles = minExternalAngleBetweenTriangles;

            try
            {
                TriangulatedSolidOrShell triangulation = SolidUtils.TessellateSolidOrShell(solid, sot);
                int shellComponentCount = triangulation.ShellComponentCount;

                // iterating over all shell components contained in triangulation
                for(int shellIndex = 0; shellIndex < shellComponentCount; shellIndex++)
                {
                    TriangulatedShellComponent component = triangulation.GetShellComponent(shellIndex);

                    GeometryExport currentGeometry = new GeometryExport();
                    // Each component takes the transform current when the solid is exported.
                    currentGeometry.Transform = transformationStack.Peek();
                    currentGeometry.Points = new List<XYZ>(component.VertexCount);

                    for (int pointIndex = 0; pointIndex != component.VertexCount; pointIndex++)
                    {
                        currentGeometry.Points.Add(component.GetVertex(pointIndex));
                    }

                    // Should be three indices per each triangle (flat face)
                    currentGeometry.Indicies = new List<int>(component.TriangleCount * 3);
                    for (int triIndex = 0; triIndex < component.TriangleCount; triIndex++)
                    {
                        TriangleInShellComponent currentTriangle = component.GetTriangle(triIndex);
                        currentGeometry.Indicies.Add(currentTriangle.VertexIndex0);
                        currentGeometry.Indicies.Add(currentTriangle.VertexIndex1);
                        currentGeometry.Indicies.Add(currentTriangle.VertexIndex2);                        
                    }

                    currentGeometry.CalculateNormals();
                    currentGeometry.CalculateUVs(false, false);
                    
                    // Faces[0] gives one material for every component of the solid; a solid with
                    // no faces throws and the catch drops it.
                    ElementId materialId = solid.Faces[0].MaterialElementId;

                    // What we're doing here is checking the pair set Document+materialId against our list of materials we know we're using when creating an obj this way.
                    // In case our pair is not in the list, we're adding it to our array of to-be-exported-materials.
                    // From this point on, we won't be dealing with materialIds anymore, since we will loop through that pair array when writing our materials and geometry in the obj.
                    Tuple<Document, ElementId> documentAndMaterialId =  new Tuple<Document, ElementId>(documentStack.Peek(), materialId);

                    ChangeCurrentMaterial(documentAndMaterialId);

                    documentAndMaterialIdToGeometries[documentAndMaterialId].Add(currentGeometry);
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Triangulates each face separately, so every face keeps its own material. The level of
        /// detail is the setting divided by 15, so a setting of 15 gives 1.0; null or invisible
        /// meshes are skipped.
        /// </summary>
        private void ExportSolidFaces(Solid solid)
        {
            foreach (Face f in solid.Faces)
            {
                Mesh mesh = f.Triangulate(exportSettings.LevelOfDetail / 15.0);
                if (mesh == null || mesh.Visibility == Visibility.Invisible)
                {
                    continue;
                }

                GeometryExport currentGeometry = new GeometryExport();
                currentGeometry.Transform = transformationStack.Peek();
                currentGeometry.Points = new List<XYZ>(mesh.Vertices);
                currentGeometry.Indicies = new List<int>(mesh.NumTriangles * 3);
                for (int i = 0; i < mesh.NumTriangles; i++)
                {
                    MeshTriangle triangle = mesh.get_Triangle(i);
                    // Indices are written 0, 2, 1, reversing each triangle's order as given by the
                    // mesh.
                    currentGeometry.Indicies.Add((int)triangle.get_Index(0));
                    currentGeometry.Indicies.Add((int)triangle.get_Index(2));
                    currentGeometry.Indicies.Add((int)triangle.get_Index(1));
                }

                currentGeometry.CalculateNormals();
                currentGeometry.CalculateUVs(false, false);

                // From MSDN for Solid.Faces property:
                // "For Revit version 2009, the order of the faces is unspecified and may change with different releases of Revit. Faces or the order of the faces won't change between invocations of the get_Geometry method."
                // This is an unresolved inconsistency of faces iteration in Revit SDK.
                // We can make solid to double sided as a workaround.
                if (f.IsTwoSided)
                {
                    currentGeometry.MakeDoubleSided();
                }

                ElementId materialId = f.MaterialElementId;

                // What we're doing here is checking the pair set Document+materialId against our list of materials we know we're using when creating an obj this way.
                // In case our pair is not in the list, we're adding it to our array of to-be-exported-materials.
                // From this point on, we won't be dealing with materialIds anymore, since we will loop through that pair array when writing our materials and geometry in the obj.
                Tuple<Document, ElementId> documentAndMaterialId = new Tuple<Document, ElementId>(documentStack.Peek(), materialId);

                ChangeCurrentMaterial(documentAndMaterialId);

                documentAndMaterialIdToGeometries[documentAndMaterialId].Add(currentGeometry);
            }
        }

        #endregion

        #region DecalHandling

        /// <summary>
        /// Treats a decal as curved when the objects at positions 1 and 3 of its geometry are both
        /// Arcs. Any exception, such as fewer than four objects or no geometry, yields false and
        /// sends the decal to the flat path.
        /// </summary>
        public bool IsDecalCurved(Element element)
        {
            GeometryElement geomElem = element.get_Geometry(geometryOptions);
            try
            {
                if (geomElem.ToArray<GeometryObject>()[1].GetType() == typeof(Arc) && geomElem.ToArray<GeometryObject>()[3].GetType() == typeof(Arc))
                {
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Picks the arc-strip builder for curved decals and the four-corner quad otherwise.
        /// </summary>
        private void ExportDecal(Element element)
        {
            if (IsDecalCurved(element))
            {
                ExportDecalCurved(element);
            }
            else
            {
                ExportDecalFlat(element);
            }
        }

        /// <summary>
        /// Builds a double-sided quad from the origins of the first four lines in the decal
        /// geometry and files it under a new counter-issued material id. The foreach casts every
        /// geometry object to Line. With fewer than four lines the method returns before any id is
        /// issued or key registered.
        /// </summary>
        private void ExportDecalFlat(Element element)
        {
            GeometryExport currentGeometry = new GeometryExport();
            currentGeometry.Transform = transformationStack.Peek();
            GeometryElement geomElem = element.get_Geometry(geometryOptions);
            currentGeometry.Points = new List<XYZ>(4);
            intPointPass = 1;
            foreach (Line line in geomElem)
            {
                if (line == null)
                {
                    continue;
                }

                // intPointPass stays 1, so strPoint0 is rewritten on every pass and ends as the
                // last origin added.
                if (intPointPass == 1)
                {
                   XYZ vPoint = line.Origin;
                   strPoint0 = vPoint.X.ToString() + "-" + vPoint.Y.ToString() + "-" + vPoint.Z.ToString();
                }
                currentGeometry.Points.Add(line.Origin);

                if (currentGeometry.Points.Count >= 4)
                {
                    break;
                }
            }

            if (currentGeometry.Points.Count != 4)
            {
                return;
            }

            // Two triangles, (0,2,1) and (0,3,2), cover the quad; UVs (0,1), (1,1), (1,0) and
            // (0,0) are given to the points in order.
            currentGeometry.Indicies = new List<int>(6);
            currentGeometry.Indicies.Add(0);
            currentGeometry.Indicies.Add(2);
            currentGeometry.Indicies.Add(1);
            currentGeometry.Indicies.Add(0);
            currentGeometry.Indicies.Add(3);
            currentGeometry.Indicies.Add(2);
            currentGeometry.Uvs = new List<UV>(4);
            currentGeometry.Uvs.Add(new UV(0, 1));
            currentGeometry.Uvs.Add(new UV(1, 1));
            currentGeometry.Uvs.Add(new UV(1, 0));
            currentGeometry.Uvs.Add(new UV(0, 0));

            currentGeometry.CalculateNormals();
            currentGeometry.MakeDoubleSided();

            // Unique per decal, so decalMaterialIdToDecal.Add never meets a repeated key.
            int iDecalID = currentDecalMaterialId++;
            ElementId materialId = new ElementId(iDecalID); // Not a real id

            decalMaterialIdToDecal.Add(materialId, element);

            Tuple<Document, ElementId> documentAndMaterialId = new Tuple<Document, ElementId>(documentStack.Peek(), materialId);

            // The key is registered before the duplicate test, so a duplicate decal still leaves
            // an empty geometry list and gets a material record.
            ChangeCurrentMaterial(documentAndMaterialId);

            // A decal whose name-plus-point key is already listed adds no geometry. Example: two
            // instances of one decal whose recorded point has the same coordinates produce a
            // single quad.
            intDupliChk = 0;
            for (int dd = 1; dd < arrDecalDupli.Length; dd++)
            {
                // The key is the decal's own name, which is also its material's name.
                if (arrDecalDupli[dd] == element.Name + "-" + strPoint0) { intDupliChk = 1; }
            }
            if (intDupliChk == 0) documentAndMaterialIdToGeometries[documentAndMaterialId].Add(currentGeometry);
            // The key is appended every time, duplicates included, so the list grows by one per
            // exported decal.
            arrCntDDupli++;
            Array.Resize(ref arrDecalDupli, arrCntDDupli);
            arrDecalDupli[arrCntDDupli - 1] = element.Name + "-" + strPoint0;

        }

        /// <summary>
        /// Builds a double-sided strip between the arcs at positions 1 and 3 of the decal geometry.
        /// Upper-arc points come first with U running from 1 down to 0 at V 1, then lower-arc
        /// points with U rising from 0 at V 0; both steps use the upper arc's point count, and the
        /// indices assume the lower arc has that same count.
        /// </summary>
        private void ExportDecalCurved(Element element)
        {
            GeometryExport currentGeometry = new GeometryExport();
            currentGeometry.Transform = transformationStack.Peek();
            GeometryElement geomElem = element.get_Geometry(geometryOptions);
            var gOArray = geomElem.ToArray<GeometryObject>();
            Arc arcA = gOArray[1] as Arc;
            Arc arcB = gOArray[3] as Arc;
            XYZ[] uCurvePoints = arcA.Tessellate().ToArray<XYZ>();
            XYZ[] lCurvePoints = arcB.Tessellate().ToArray<XYZ>();
            currentGeometry.Points = new List<XYZ>(uCurvePoints.Length + lCurvePoints.Length);
            currentGeometry.Uvs = new List<UV>(uCurvePoints.Length + lCurvePoints.Length);
            intPointPass = 1;
            for (int i = 0; i < uCurvePoints.Length; i++)
            {
                // As in the flat case, strPoint0 is rewritten each pass and ends as the last
                // upper-arc point.
                if (intPointPass == 1)
                {
                    XYZ vPoint = uCurvePoints[i];
                    strPoint0 = vPoint.X.ToString() + "-" + vPoint.Y.ToString() + "-" + vPoint.Z.ToString();
                }
                currentGeometry.Points.Add(uCurvePoints[i]);
                currentGeometry.Uvs.Add(new UV(1 - i * (1f / (uCurvePoints.Length - 1)), 1));
            }
            for (int i = 0; i < lCurvePoints.Length; i++)
            {
                currentGeometry.Points.Add(lCurvePoints[i]);
                currentGeometry.Uvs.Add(new UV(i * (1f / (uCurvePoints.Length - 1)), 0));
            }

            currentGeometry.Indicies = new List<int>((uCurvePoints.Length - 1) * 6);
            // Each step joins two neighbouring upper points with the matching lower points, which
            // are stored in reverse order. Example with 3 points per arc (0-2 upper, 3-5 lower):
            // step 0 gives triangles (0,1,5) and (1,4,5), step 1 gives (1,2,4) and (2,3,4); lower
            // point 5 pairs with upper point 0, both at U 1.
            for (int i = 0; i < uCurvePoints.Length - 1; i++)
            {
                currentGeometry.Indicies.Add(i);
                currentGeometry.Indicies.Add(i + 1);
                currentGeometry.Indicies.Add(uCurvePoints.Length * 2 - i - 1);
                currentGeometry.Indicies.Add(i + 1);
                currentGeometry.Indicies.Add(uCurvePoints.Length * 2 - i - 2);
                currentGeometry.Indicies.Add(uCurvePoints.Length * 2 - i - 1);

            }

            currentGeometry.CalculateNormals();
            currentGeometry.MakeDoubleSided();

            int iDecalID = currentDecalMaterialId++;
            ElementId materialId = new ElementId(iDecalID); // Not a real id

            decalMaterialIdToDecal.Add(materialId, element);

            Tuple<Document, ElementId> documentAndMaterialId = new Tuple<Document, ElementId>(documentStack.Peek(), materialId);

            ChangeCurrentMaterial(documentAndMaterialId);

            // Same duplicate handling as ExportDecalFlat, keyed by name and the last upper-arc
            // point.
            intDupliChk = 0;
            for (int dd = 1; dd < arrDecalDupli.Length; dd++)
            {
                if (arrDecalDupli[dd] == element.Name + "-" + strPoint0) { intDupliChk = 1; }
            }
            if (intDupliChk == 0) documentAndMaterialIdToGeometries[documentAndMaterialId].Add(currentGeometry);
            arrCntDDupli++;
            Array.Resize(ref arrDecalDupli, arrCntDDupli);
            arrDecalDupli[arrCntDDupli - 1] = element.Name + "-" + strPoint0;


        }

        #endregion

        #region ElementProcessing

        /// <summary>
        /// Compares the diagonal of the element's bounding box in MainView3D with size; a missing
        /// or disabled box counts as not smaller. Example: a 1 by 2 by 2 box has diagonal 3, so it
        /// is smaller than 3.5 but not smaller than 3.
        /// </summary>
        private bool IsElementSmallerThan(Element element, double size)
        {
            BoundingBoxXYZ bBox = element.get_BoundingBox(exportSettings.MainView3D);

            if (bBox == null || !bBox.Enabled)
            {
                return false;
            }
            return ((bBox.Max - bBox.Min).GetLength() < size);
        }

        /// <summary>
        /// True when the element's own category id equals one of three fixed ids; elements without
        /// a category return false.
        /// </summary>
        private bool IsElementStructural(Element element)
        {
            Category currentCategory = element.Category;
            if (currentCategory == null)
            {
                // The element is not bound to category           
                return false;
            }

            if (currentCategory.Id.IntegerValue.Equals(-2001320))
            {
                return true;
            }

            if (currentCategory.Id.IntegerValue.Equals(-2000175))
            {
                return true;
            }

            if (currentCategory.Id.IntegerValue.Equals(-2000126))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks only the element's own category id, not its parents, against a fixed list;
        /// elements with no category are never counted as interior, so SkipInteriorDetails keeps
        /// them.
        /// </summary>
        private bool IsElementInInteriorCategory(Element element)
        {
            Category currentCategory = element.Category;
            if (currentCategory == null)
            {
                // The element is not bound to category           
                return false;
            }

            if (currentCategory.Id.IntegerValue.Equals(-2000080))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2001000))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2001040))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2001060))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2001100))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2001140))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2001160))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2001350))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2008013))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2008075))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2008077))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2008079))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2008081))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2008085))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2008083))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2008087))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2000151))
            {
                return true;
            }
            if (currentCategory.Id.IntegerValue.Equals(-2001120))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Climbs to the top-level parent category first, so a subcategory counts when its root is
        /// in the list. Uncategorised elements are not draft, so draft-only mode skips them.
        /// </summary>
        private bool IsElementInDraftCategory(Element element)
        {
            Category elementCategory = element.Category;
            if (elementCategory == null)
            {
                return false;
            }

            while (elementCategory.Parent != null)
            {
                elementCategory = elementCategory.Parent;
            }
            int cateId = elementCategory.Id.IntegerValue;
            if (cateId.Equals(-2001391)
                || cateId.Equals(-2001352)
                || cateId.Equals(-2000011)
                || cateId.Equals(-2000035)
                || cateId.Equals(-2001340)
                || cateId.Equals(-2000100)
                || cateId.Equals(-2000032)
                || cateId.Equals(-2000038)
                || cateId.Equals(-2000014)
                || cateId.Equals(-2000120)
                || cateId.Equals(-2001180)
                || cateId.Equals(-2001220)
                || cateId.Equals(-2000180)
                || cateId.Equals(-2000090)
                || cateId.Equals(-2000170)
                || cateId.Equals(-2000171)
                || cateId.Equals(-2001300)
                || cateId.Equals(-2001330)
                || cateId.Equals(-2001320)
                || cateId.Equals(-2000023))
            {
                return true;
            }
            return false;
        }

        #endregion

        #region Custom Export Logic

        /// <summary>
        /// Revit polls this during export and stops the traversal when it returns true; the result
        /// is the isCancelled field.
        /// </summary>
        public bool IsCanceled()
        {
            // Per the API documentation:
            // For views which are cancellable, it is guaranteed that control will immediately pass to the Finish() method when first entering a view.
            // Thus, we can assume that we have no views when starting to export.

            return isCancelled;
        }

        /// <summary>
        /// RPC content adds nothing to the output.
        /// </summary>
        public void OnRPC(RPCNode node)
        {
        }

        /// <summary>
        /// Passes the settings' level of detail to Revit for this view, which sets how finely the
        /// polymeshes sent to OnPolymesh are tessellated.
        /// </summary>
        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            node.LevelOfDetail = exportSettings.LevelOfDetail;

            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        /// <summary>
        /// Faces are entered but not handled here; their meshes arrive through OnPolymesh.
        /// </summary>
        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        /// <summary>
        /// Combines the instance transform with the current one; OnInstanceEnd pops it, so begin
        /// and end calls have to pair.
        /// </summary>
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            transformationStack.Push(transformationStack.Peek().Multiply(node.GetTransform()));
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            transformationStack.Pop();
        }

        /// <summary>
        /// This method is invoked on linked documents.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // The link's document goes on top, so material and element ids inside the link resolve
            // against it.
            documentStack.Push(node.GetDocument());

            transformationStack.Push(transformationStack.Peek().Multiply(node.GetTransform()));
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// This method is invoked after processing linked documents.
        /// </summary>
        /// <param name="node"></param>
        public void OnLinkEnd(LinkNode node)
        {
            // Pops both stacks, restoring the host document and its transform.
            documentStack.Pop();
            transformationStack.Pop();
        }

        /// <summary>
        /// Lights are ignored.
        /// </summary>
        public void OnLight(LightNode node)
        {
        }

        /// <summary>
        /// Example: Wood, Oak  Light becomes Wood Oak Light, and Wood_Oak_Light when replaceSpaces
        /// is on. The whitespace pass also turns tabs and line breaks into single spaces.
        /// </summary>
        private string FormatMaterialName(string inputString)
        {
            // Remove all commas
            string outputString = Regex.Replace(inputString, @",", @"", RegexOptions.Compiled);
            // Compress multiple adjacent white spaces to single space
            outputString = Regex.Replace(outputString, @"\s+", " ", RegexOptions.Compiled);
            // Replace spaces with underscores
            if (exportSettings.replaceSpaces)
            {
                outputString = Regex.Replace(outputString, @" ", "_", RegexOptions.Compiled);
            }

            return outputString;
        }

        #endregion
    }
}
