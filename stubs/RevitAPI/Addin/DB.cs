// Stand-in for the parts of the host's database API (Autodesk.Revit.DB) that the add-in calls:
// transactions (changes outside one are refused, a rollback restores the elements), 3D views with
// their family types and orientation, image export (a blank PNG per view, named as the host names it),
// families and their instances, and the host's exceptions (Autodesk.Revit.Exceptions).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Structure;
using RevitArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }
    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }
    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }
    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException() : base("Attempt to modify the model outside of transaction.") { }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }
    /// <summary>
    /// Revit's ViewFamily has many more kinds, such as drafting views, elevations and schedules;
    /// only these four are here.
    /// </summary>
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, Section }
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic }
    public enum FitDirectionType { Horizontal, Vertical }
    public enum ImageFileType { BMP, JPEGLossless, PNG, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }
    public enum ZoomFitType { FitToPage, Zoom }

    public partial class Document
    {
        internal int openTransactions;
        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);

        internal int NextId() => elements.Keys.Select(k => k.IntegerValue).DefaultIfEmpty(0).Max() + 1;

        internal void CheckModifiable()
        {
            if (openTransactions <= 0) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
        }

        /// <summary>What the host gives every document: the view family types, and on each view its display style.</summary>
        internal void AddHostParts()
        {
            if (!elements.Values.OfType<ViewFamilyType>().Any())
                foreach (var family in new[] { ViewFamily.ThreeDimensional, ViewFamily.FloorPlan })
                    Add(new ViewFamilyType { Id = new ElementId(NextId()), Name = family == ViewFamily.FloorPlan ? "Floor Plan" : "3D View", ViewFamily = family });
            foreach (var view in elements.Values.OfType<View>().Where(v => v.get_Parameter(BuiltInParameter.MODEL_GRAPHICS_STYLE) == null))
                view.parameters.Add(Parameter.VisualStyle(view));
        }

        /// <summary>
        /// Only the given element is removed, and only its id comes back; Revit also deletes the
        /// elements that depend on it and returns all the deleted ids.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            CheckModifiable();
            if (!elements.Remove(elementId)) throw new RevitArgumentException("The element does not exist in the document.");
            return new List<ElementId> { elementId };
        }

        /// <summary>Loads a family file: a family named after the file, with one (inactive) type of that name.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            CheckModifiable();
            family = null;
            if (!File.Exists(filename)) return false;
            string name = Path.GetFileNameWithoutExtension(filename);
            // Each call adds another family, even for a file already loaded; Revit returns false
            // when the family is already in the document.
            family = Add(new Family { Id = new ElementId(NextId()), Name = name });
            var symbol = Add(new FamilySymbol { Id = new ElementId(NextId()), Name = name, Family = family });
            family.symbolIds.Add(symbol.Id);
            return true;
        }

        /// <summary>Writes one blank PNG per exported view, at the options' path with the view's name part inserted.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            var ids = options.ExportRange == ExportRange.SetOfViews ? options.views : new List<ElementId> { ActiveView?.Id };
            foreach (var id in ids)
            {
                if (!(GetElement(id) is View)) throw new RevitArgumentException("The element is not a view.");
                string file = Path.Combine(Path.GetDirectoryName(options.FilePath),
                    Path.GetFileNameWithoutExtension(options.FilePath) + ImageExportOptions.GetFileName(this, id) + ".png");
                // Every view becomes a blank white PNG, whatever file types, resolution and zoom
                // the options ask for; Revit renders the view's contents in the requested format.
                int w = options.PixelSize, h = options.PixelSize * 3 / 4;
                if (options.FitDirection == FitDirectionType.Vertical) { h = w; w = h * 4 / 3; }
                using (var image = new System.Drawing.Bitmap(w, h))
                {
                    using (var g = System.Drawing.Graphics.FromImage(image)) g.Clear(System.Drawing.Color.White);
                    image.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }
    }

    public partial class Parameter
    {
        /// <summary>The element whose change needs its document's transaction (set for the parameters the add-in part adds).</summary>
        internal Element owner;

        /// <summary>The display style parameter the host gives every view.</summary>
        internal static Parameter VisualStyle(View view) =>
            new Parameter("Visual Style", (int)DisplayStyle.Shading, BuiltInParameter.MODEL_GRAPHICS_STYLE) { owner = view };

        /// <summary>
        /// A parameter with no owner changes even outside a transaction; Revit refuses any
        /// parameter change made outside one.
        /// </summary>
        public bool Set(int value)
        {
            owner?.doc?.CheckModifiable();
            this.value = value;
            return true;
        }
    }

    public partial class FilteredElementCollector
    {
        public IList<Element> ToElements() => items.ToList();
        public FilteredElementIterator GetElementIterator() => new FilteredElementIterator(items.ToList());
    }

    public partial class SiteLocation
    {
        /// <summary>
        /// Revit's SiteLocation lets callers set these; here only the stub can set them.
        /// </summary>
        public double Latitude { get; internal set; }
        public double Longitude { get; internal set; }
        public double TimeZone { get; internal set; }
    }

    public partial class ProjectLocation
    {
        internal SiteLocation site = new SiteLocation();
        public SiteLocation GetSiteLocation() => site;
    }

    public partial class FilteredElementIterator : IEnumerator<Element>
    {
        readonly IEnumerator<Element> inner;
        internal FilteredElementIterator(List<Element> items) { inner = items.GetEnumerator(); }
        public Element Current => inner.Current;
        object IEnumerator.Current => Current;
        public bool MoveNext() => inner.MoveNext();
        public void Reset() => inner.Reset();
        public void Dispose() => inner.Dispose();
    }

    public partial class ElementSet : IEnumerable
    {
        /// <summary>
        /// This set is always empty, with no way to add to it; Revit's ElementSet has Insert.
        /// </summary>
        readonly List<Element> items = new List<Element>();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class CategorySet : IEnumerable
    {
        /// <summary>
        /// Likewise always empty here, unlike Revit's CategorySet, which has Insert.
        /// </summary>
        readonly List<Category> items = new List<Category>();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>
    /// Groups changes to a document. Changes need a started transaction; Commit keeps them, RollBack
    /// (and disposing a started transaction) puts the document's elements back as they were at Start.
    /// </summary>
    public partial class Transaction : IDisposable
    {
        readonly Document document;
        string name;
        Dictionary<ElementId, Element> before;
        TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document) { this.document = document; }
        public Transaction(Document document, string name) { this.document = document; this.name = name; }

        public TransactionStatus Start() => Start(name);

        public TransactionStatus Start(string transactionName)
        {
            if (status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrEmpty(transactionName)) throw new RevitArgumentException("The transaction has no name.");
            name = transactionName;
            before = new Dictionary<ElementId, Element>(document.elements);
            // Another transaction on the same document may already be open here; Revit refuses to
            // start one while another is open.
            document.openTransactions++;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);

        public TransactionStatus RollBack()
        {
            End(TransactionStatus.RolledBack);
            // Only the set of elements is restored; changes made inside the transaction to an
            // element that existed at Start, such as a parameter value, a name or an orientation,
            // remain, unlike Revit, which undoes every change.
            document.elements = before;
            return status;
        }

        TransactionStatus End(TransactionStatus end)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            document.openTransactions--;
            return status = end;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public partial class View
    {
        public bool IsTemplate { get; internal set; }
    }

    public partial class ViewFamilyType : Element
    {
        public ViewFamily ViewFamily { get; internal set; }
    }

    public partial class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection;
        }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public partial class View3D
    {
        ViewOrientation3D orientation = new ViewOrientation3D(XYZ.Zero, new XYZ(-1, 1, 2).Normalize(), new XYZ(-1, 1, -1).Normalize());

        public bool IsPerspective { get; internal set; }

        public ViewOrientation3D GetOrientation() => orientation;

        /// <summary>The up and forward directions must be perpendicular unit-free directions.</summary>
        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            doc?.CheckModifiable();
            var o = newViewOrientation3D;
            if (o.UpDirection.GetLength() == 0 || o.ForwardDirection.GetLength() == 0
                || Math.Abs(o.UpDirection.Normalize().DotProduct(o.ForwardDirection.Normalize())) > 1e-9)
                throw new RevitArgumentException("The up and forward directions are not perpendicular.");
            orientation = o;
        }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => Create(document, viewFamilyTypeId, false);

        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId) => Create(document, viewFamilyTypeId, true);

        /// <summary>A new 3D view of every element with geometry, named "3D View n" with the first free n.</summary>
        static View3D Create(Document document, ElementId typeId, bool perspective)
        {
            document.CheckModifiable();
            if (!(document.GetElement(typeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
                throw new RevitArgumentException("The view family type is not a 3D view family type.");
            var names = new HashSet<string>(document.elements.Values.OfType<View>().Select(v => v.Name));
            int n = 1;
            while (names.Contains("3D View " + n)) n++;
            var view = new View3D { Id = new ElementId(document.NextId()), Name = "3D View " + n, IsPerspective = perspective };
            view.shown = document.elements.Values.Where(e => e.meshes.Count > 0 || e.geometry.items.Count > 0).Select(e => e.Id).ToList();
            view.parameters.Add(Parameter.VisualStyle(view));
            return document.Add(view);
        }
    }

    /// <summary>Options of Document.ExportImage; the views to export are set with SetViewsAndSheets.</summary>
    public partial class ImageExportOptions : IDisposable
    {
        internal List<ElementId> views = new List<ElementId>();
        public string FilePath { get; set; }
        public string ViewName { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public bool ShouldCreateWebSite { get; set; }
        public ExportRange ExportRange { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;

        public void SetViewsAndSheets(IList<ElementId> viewIds) { views = new List<ElementId>(viewIds); }

        /// <summary>The part the host adds to an exported file's name for a view: "-3D View-" or "-View-" and its name.</summary>
        public static string GetFileName(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View ?? throw new RevitArgumentException("The element is not a view.");
            return (view is View3D ? "-3D View-" : "-View-") + view.Name;
        }

        public void Dispose() { }
    }

    public partial class Family : Element
    {
        internal HashSet<ElementId> symbolIds = new HashSet<ElementId>();
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(symbolIds);
    }

    public partial class FamilySymbol : Element
    {
        public Family Family { get; internal set; }
        public bool IsActive { get; private set; }

        public void Activate()
        {
            doc.CheckModifiable();
            IsActive = true;
        }
    }

    public partial class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; internal set; }
    }
}

namespace Autodesk.Revit.Creation
{
    /// <summary>Creates elements in a document.</summary>
    public partial class Document
    {
        readonly Autodesk.Revit.DB.Document document;
        internal Document(Autodesk.Revit.DB.Document document) { this.document = document; }

        /// <summary>Places an instance of an active type at a point.</summary>
        public Autodesk.Revit.DB.FamilyInstance NewFamilyInstance(Autodesk.Revit.DB.XYZ location, Autodesk.Revit.DB.FamilySymbol symbol, StructuralType structuralType)
        {
            document.CheckModifiable();
            if (symbol == null || symbol.doc != document) throw new RevitArgumentException("The type is not in this document.");
            if (!symbol.IsActive) throw new RevitArgumentException("The type is not active.");
            return document.Add(new Autodesk.Revit.DB.FamilyInstance
            {
                Id = new Autodesk.Revit.DB.ElementId(document.NextId()), Name = symbol.Name, Symbol = symbol,
                Category = symbol.Category
            });
        }
    }
}
