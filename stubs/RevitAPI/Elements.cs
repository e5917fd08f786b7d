// Stand-in for the host's database API (Autodesk.Revit.DB documents, elements, parameters, materials,
// collectors), the application services (Autodesk.Revit.ApplicationServices, Autodesk.Revit.Creation),
// the UI document and selection (Autodesk.Revit.UI) and the command attributes (Autodesk.Revit.Attributes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }
    [AttributeUsage(AttributeTargets.Class)]
    public partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public partial class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Documents opened through this application, in opening order.</summary>
        internal List<Document> documents = new List<Document>();

        public Application() { }

        public Autodesk.Revit.Creation.Application Create => new Autodesk.Revit.Creation.Application();

        /// <summary>Opens a model file in the stand-in's JSON format (see ModelFile.cs).</summary>
        public Document OpenDocumentFile(string fileName)
        {
            var doc = ModelFile.Load(this, fileName);
            documents.Add(doc);
            return doc;
        }

        /// <summary>The appearance assets known to the application: those of every open document.</summary>
        public IList<Asset> GetAssets(AssetType assetType) =>
            documents.SelectMany(d => d.elements.Values.OfType<AppearanceAssetElement>()).Select(a => a.GetRenderingAsset()).ToList();
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Application
    {
        public Options NewGeometryOptions() => new Options();
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection => new Autodesk.Revit.UI.Selection.Selection(Document);
    }
}

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>The document's current selection (kept on the document, as the host keeps it per document).</summary>
    public partial class Selection
    {
        internal Document doc;
        internal Selection(Document document) { doc = document; }
        public ICollection<ElementId> GetElementIds() => new List<ElementId>(doc.selection);
    }
}

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>
    {
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static ElementId InvalidElementId => new ElementId(-1);
        public bool Equals(ElementId o) => !ReferenceEquals(o, null) && o.IntegerValue == IntegerValue;
        public override bool Equals(object o) => Equals(o as ElementId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public partial class Category
    {
        public ElementId Id { get; internal set; }
        public string Name { get; internal set; }
        public Category Parent { get; internal set; }
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        BASEPOINT_EASTWEST_PARAM = -1001396,
        BASEPOINT_NORTHSOUTH_PARAM = -1001397,
        BASEPOINT_ELEVATION_PARAM = -1001398,
        BASEPOINT_ANGLETON_PARAM = -1001399,
        MODEL_GRAPHICS_STYLE = -1005113,
    }

    public partial class Parameter
    {
        internal object value;
        internal BuiltInParameter builtIn = BuiltInParameter.INVALID;
        internal Parameter(string name, object value, BuiltInParameter bip = BuiltInParameter.INVALID) { Name = name; this.value = value; builtIn = bip; }
        internal string Name;
        public double AsDouble() => Convert.ToDouble(value);
        /// <summary>
        /// Here AsString returns the text of any stored value, numbers included. Revit returns null
        /// unless the parameter stores a string.
        /// </summary>
        public string AsString() => value?.ToString();
    }

    /// <summary>An element's parameters by name.</summary>
    public partial class ParameterMap
    {
        internal Dictionary<string, Parameter> map = new Dictionary<string, Parameter>();
        public bool Contains(string name) => map.ContainsKey(name);
    }

    public partial class Element
    {
        internal Document doc;
        internal List<Parameter> parameters = new List<Parameter>();
        internal GeometryElement geometry = new GeometryElement();
        internal BoundingBoxXYZ box;

        public ElementId Id { get; internal set; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; internal set; }
        public bool IsValidObject => doc != null && doc.elements.ContainsKey(Id);

        public Parameter get_Parameter(BuiltInParameter p) => parameters.FirstOrDefault(q => q.builtIn == p);
        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(q => q.Name == name);
        public ParameterMap ParametersMap
        {
            get { var m = new ParameterMap(); foreach (var p in parameters) m.map[p.Name] = p; return m; }
        }
        /// <summary>
        /// The options are ignored here, so every call returns the same geometry. In Revit,
        /// settings such as DetailLevel and ComputeReferences change what is returned.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => geometry;
        /// <summary>
        /// The view argument is ignored here. In Revit, a non-null view gives the box as seen in
        /// that view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => box;
    }

    public partial class View : Element
    {
        /// <summary>The ids of the elements this view shows, in drawing order.</summary>
        internal List<ElementId> shown = new List<ElementId>();
    }

    public partial class View3D : View { }

    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// This is fixed at true here. In Revit, IsValid is false for an uninitialized or invalid
        /// color.
        /// </summary>
        public bool IsValid => true;
    }

    public partial class Material : Element
    {
        public Color Color { get; set; } = new Color(128, 128, 128);
        public int Shininess { get; set; }
        public int Transparency { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class AppearanceAssetElement : Element
    {
        internal Asset asset;
        public Asset GetRenderingAsset() => asset;
    }

    /// <summary>Project base point (IsShared false) or survey point (IsShared true).</summary>
    public partial class BasePoint : Element
    {
        public bool IsShared { get; internal set; }
    }

    public partial class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        { EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle; }
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }

    public partial class ProjectLocation : Element
    {
        internal ProjectPosition position = new ProjectPosition(0, 0, 0, 0);
        /// <summary>The shared-coordinates position of the project; the stand-in keeps one position for the project origin.</summary>
        public ProjectPosition GetProjectPosition(XYZ point) => position;
    }

    public partial class Document
    {
        internal Dictionary<ElementId, Element> elements = new Dictionary<ElementId, Element>();
        internal List<ElementId> selection = new List<ElementId>();
        internal Document(Autodesk.Revit.ApplicationServices.Application app, string path) { Application = app; PathName = path; }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public string PathName { get; internal set; }
        public View ActiveView { get; internal set; }
        public ProjectLocation ActiveProjectLocation { get; internal set; } = new ProjectLocation();
        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id, out var e) ? e : null;

        internal T Add<T>(T e) where T : Element { e.doc = this; elements[e.Id] = e; return e; }
    }

    /// <summary>Filters a document's elements; enumerates the ones that pass every filter applied.</summary>
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> all;
        bool filtered;
        // As in the host, a collector yields its elements only once a filter is applied.
        internal IEnumerable<Element> items => filtered ? all : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The collector does not have a filter applied.");
        public FilteredElementCollector(Document document) { all = document.elements.Values; }
        public FilteredElementCollector OfClass(Type type) { all = all.Where(type.IsInstanceOfType).ToList(); filtered = true; return this; }
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
