// Stand-in for the host's custom export API (Autodesk.Revit.DB: CustomExporter, IExportContext and its nodes).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed, Skip }
    public enum DistributionOfNormals { AtEachPoint, OnePerFace, OnEachFacet }

    public partial class RenderNode { }
    public partial class ViewNode : RenderNode
    {
        public ElementId ViewId { get; internal set; }
        public int LevelOfDetail { get; set; } = -1;
    }
    public partial class InstanceNode : RenderNode
    {
        internal Transform transform = Transform.Identity;
        public Transform GetTransform() => transform;
    }
    public partial class LinkNode : InstanceNode
    {
        internal Document document;
        public Document GetDocument() => document;
    }
    public partial class MaterialNode : RenderNode
    {
        internal MaterialNode(ElementId id) { MaterialId = id; }
        public ElementId MaterialId { get; }
    }
    public partial class FaceNode : RenderNode { }
    public partial class RPCNode : InstanceNode { }
    public partial class LightNode : InstanceNode { }

    public partial class PolymeshFacet
    {
        public PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    /// <summary>A triangulated mesh with one material, as the host hands it to OnPolymesh.</summary>
    public partial class PolymeshTopology
    {
        internal List<XYZ> points = new List<XYZ>(), normals = new List<XYZ>();
        internal List<UV> uvs = new List<UV>();
        internal List<PolymeshFacet> facets = new List<PolymeshFacet>();
        internal ElementId materialId = ElementId.InvalidElementId;
        public DistributionOfNormals DistributionOfNormals { get; internal set; }
        public IList<XYZ> GetPoints() => new List<XYZ>(points);
        public IList<XYZ> GetNormals() => new List<XYZ>(normals);
        public IList<UV> GetUVs() => new List<UV>(uvs);
        public IList<PolymeshFacet> GetFacets() => new List<PolymeshFacet>(facets);
    }

    public partial interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    /// <summary>Walks a view and reports its elements' meshes to an export context, in the host's order.</summary>
    public partial class CustomExporter
    {
        readonly Document document;
        readonly IExportContext context;
        public CustomExporter(Document document, IExportContext context)
        {
            this.document = document ?? throw new ArgumentNullException(nameof(document));
            this.context = context ?? throw new ArgumentNullException(nameof(context));
        }
        /// <summary>
        /// Export does not read either flag here. In Revit, IncludeGeometricObjects decides whether
        /// geometric objects such as faces and curves are reported, and ShouldStopOnError decides
        /// whether an error in an export method stops the export.
        /// </summary>
        public bool IncludeGeometricObjects { get; set; } = true;
        public bool ShouldStopOnError { get; set; } = true;

        /// <summary>Start, OnViewBegin, per element OnElementBegin (then, unless skipped, OnMaterial and
        /// OnPolymesh per mesh) and OnElementEnd, then OnViewEnd and Finish. IsCanceled is asked before
        /// every element; once it says yes, control passes to Finish. Exceptions in the context abort the export.</summary>
        public void Export(View view)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            if (!context.Start()) return;
            if (!context.IsCanceled() && context.OnViewBegin(new ViewNode { ViewId = view.Id }) == RenderNodeAction.Proceed)
            {
                foreach (var id in view.shown)
                {
                    if (context.IsCanceled()) break;
                    var element = document.GetElement(id);
                    if (element == null) continue;
                    if (context.OnElementBegin(id) == RenderNodeAction.Proceed)
                    {
                        // Only the element's own meshes are reported here. Unlike Revit, there are
                        // no OnInstanceBegin, OnLinkBegin, OnFaceBegin, OnRPC or OnLight calls, so
                        // instance transforms and linked documents never reach the context.
                        foreach (var mesh in element.meshes)
                        {
                            context.OnMaterial(new MaterialNode(mesh.materialId));
                            context.OnPolymesh(mesh);
                        }
                    }
                    context.OnElementEnd(id);
                }
                context.OnViewEnd(view.Id);
            }
            context.Finish();
        }
    }

    public partial class Element
    {
        /// <summary>The element's rendered meshes, as the exporter reports them.</summary>
        internal List<PolymeshTopology> meshes = new List<PolymeshTopology>();
    }
}
