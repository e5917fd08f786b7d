// Stand-in for the host API's namespaces Autodesk.Revit.DB.Structure and Autodesk.Revit.UI.Events, which
// 001's files import. The add-in's types (Addin/) fill them; these internal anchors only make the
// namespaces exist on their own and clash with nothing.
namespace Autodesk.Revit.DB.Structure { internal class NamespaceAnchor { } }
namespace Autodesk.Revit.UI.Events { internal class NamespaceAnchor { } }
