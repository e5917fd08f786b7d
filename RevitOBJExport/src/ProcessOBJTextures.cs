using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace RevitOBJExport
{
    /// <summary>
    /// Finds the image files of materials and decals. Image paths that are not absolute are taken
    /// relative to the exported document's folder.
    /// </summary>
    class ProcessOBJTextures
    {
        private string documentFolder = "";

        // Every image file found in the assets during this export.
        private List<string> imageFilenames = new List<string>();

        public void Init(Document document)
        {
            documentFolder = Path.GetDirectoryName(document.PathName ?? "") ?? "";
            imageFilenames.Clear();
        }

        public void Clear()
        {
            imageFilenames.Clear();
        }

        /// <summary>The image files of every bitmap in the asset and in the assets connected to its properties.</summary>
        public IList<string> GetAssetImageFilenames(Asset asset)
        {
            var found = new List<string>();
            CollectImages(asset, found);
            foreach (string f in found) if (!imageFilenames.Contains(f)) imageFilenames.Add(f);
            return found;
        }

        private void CollectImages(AssetProperty property, List<string> found)
        {
            if (property == null) return;
            if (property is AssetPropertyString text && text.Name == "unifiedbitmap_Bitmap" && !String.IsNullOrEmpty(text.Value))
            {
                found.Add(FullPath(text.Value));
            }
            if (property is Asset asset)
            {
                for (int i = 0; i < asset.Size; i++) CollectImages(asset[i], found);
            }
            for (int i = 0; i < property.NumberOfConnectedProperties; i++) CollectImages(property.GetConnectedProperty(i), found);
        }

        /// <summary>
        /// Sets the material's TexturePath from the bitmap on the diffuse colour ("diffuse%%bump" when
        /// the bump map has a bitmap too) and its scale, offset and angle from that bitmap.
        /// </summary>
        public void FindDiffuseTexturePathFromAsset(MaterialExport material, Asset asset)
        {
            Asset diffuse = asset?.FindByName("generic_diffuse")?.GetSingleConnectedAsset();
            string diffusePath = BitmapPath(diffuse);
            if (diffusePath == "") return;

            material.TexturePath = diffusePath;
            string bumpPath = BitmapPath(asset.FindByName("generic_bump_map")?.GetSingleConnectedAsset());
            if (bumpPath != "") material.TexturePath += "%%" + Path.GetFileName(bumpPath);

            double scaleU = Distance(diffuse, "texture_RealWorldScaleX", 1), scaleV = Distance(diffuse, "texture_RealWorldScaleY", 1);
            material.TextureScaleU = scaleU > 0 ? 1 / scaleU : 1;
            material.TextureScaleV = scaleV > 0 ? 1 / scaleV : 1;
            material.TextureOffsetU = Distance(diffuse, "texture_RealWorldOffsetX", 0);
            material.TextureOffsetV = Distance(diffuse, "texture_RealWorldOffsetY", 0);
            material.TextureRotationAngle = ((diffuse.FindByName("texture_WAngle") as AssetPropertyDouble)?.Value ?? 0) * Math.PI / 180;
        }

        /// <summary>The decal's image file, from its "Image" parameter; empty when it has none.</summary>
        public string FindDiffuseTextureDecal(Element decal)
        {
            string image = decal.LookupParameter("Image")?.AsString();
            return String.IsNullOrEmpty(image) ? "" : FullPath(image);
        }

        private string BitmapPath(Asset bitmap)
        {
            string path = (bitmap?.FindByName("unifiedbitmap_Bitmap") as AssetPropertyString)?.Value;
            return String.IsNullOrEmpty(path) ? "" : FullPath(path);
        }

        private static double Distance(Asset bitmap, string name, double fallback)
        {
            return (bitmap.FindByName(name) as AssetPropertyDistance)?.Value ?? fallback;
        }

        private string FullPath(string path)
        {
            return Path.IsPathRooted(path) ? path : Path.Combine(documentFolder, path);
        }
    }
}
