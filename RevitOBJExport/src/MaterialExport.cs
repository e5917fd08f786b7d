using System;
using Autodesk.Revit.DB;

namespace RevitOBJExport
{
    /// <summary>
    /// What the MTL file needs of one material. TexturePath is empty without a texture, holds
    /// "diffuse%%bump" (the bump as a file name beside the diffuse image) with a bump map, and is
    /// made relative to the texture folder before the MTL is written.
    /// </summary>
    class MaterialExport
    {
        public string Identity { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>White unless the material has a valid colour, so a texture shows unchanged.</summary>
        public Color Color { get; set; } = new Color(255, 255, 255);
        public int Shininess { get; set; }
        /// <summary>Percent, 0 (opaque) to 100.</summary>
        public int Transparency { get; set; }
        public string TexturePath { get; set; } = String.Empty;
        /// <summary>Texture repeats per model unit: 1 over the texture's real-world size.</summary>
        public double TextureScaleU { get; set; } = 1;
        public double TextureScaleV { get; set; } = 1;
        public double TextureOffsetU { get; set; }
        public double TextureOffsetV { get; set; }
        /// <summary>Radians.</summary>
        public double TextureRotationAngle { get; set; }
    }
}
