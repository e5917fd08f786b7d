// Stand-in for the host's rendering-asset API (Autodesk.Revit.DB.Visual: appearance assets and their properties).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance = 4 }

    /// <summary>A named property; it may have an asset connected to it (a texture on a colour, for one).</summary>
    public partial class AssetProperty
    {
        public string Name { get; internal set; }
        internal List<Asset> connected = new List<Asset>();
        public int NumberOfConnectedProperties => connected.Count;
        public AssetProperty GetConnectedProperty(int index) => connected[index];
        public Asset GetSingleConnectedAsset() => connected.FirstOrDefault();
    }

    /// <summary>A set of properties, itself a property; schema names as "unifiedbitmap_Bitmap".</summary>
    public partial class Asset : AssetProperty
    {
        internal List<AssetProperty> properties = new List<AssetProperty>();
        public int Size => properties.Count;
        public AssetProperty this[int index] => properties[index];
        public AssetProperty FindByName(string name) => properties.FirstOrDefault(p => p.Name == name);
    }

    public partial class AssetPropertyString : AssetProperty { public string Value { get; set; } }
    public partial class AssetPropertyDouble : AssetProperty { public double Value { get; set; } }
    /// <summary>A length in feet.</summary>
    public partial class AssetPropertyDistance : AssetProperty { public double Value { get; set; } }
    /// <summary>A colour; its texture, if any, is the asset connected to it.</summary>
    public partial class AssetPropertyDoubleArray4d : AssetProperty { }
}
