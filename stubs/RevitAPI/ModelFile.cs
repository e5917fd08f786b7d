// Stand-in for the host's model file: reads the stand-in's own JSON model format into a Document.
// Format (lengths in feet, angles in degrees, image paths absolute or relative to the model file's folder):
// { "activeView": 1,
//   "views": [ { "id": 1, "name": "{3D}", "is3D": true, "elements": [ 100 ] } ],   // no "elements": all elements
//   "materials": [ { "id": 10, "name": "Brick", "color": [r,g,b], "transparency": 0..100, "shininess": 0..128,
//       "diffuse": { "image": "brick.png", "scale": [sx,sy], "offset": [ox,oy], "angle": 0 }, "bump": { "image": "b.png" } } ],
//   "elements": [ { "id": 100, "name": "Wall 1", "category": "Walls", "categoryId": -2000011, "material": 10,
//       "meshes": [ { "material": 10, "points": [[x,y,z]], "facets": [[a,b,c]], "normals": [[x,y,z]], "uvs": [[u,v]] } ] },
//     { "id": 200, "name": "Logo", "category": "Decals", "image": "logo.png",
//       "corners": [[x,y,z] x4]  or  "arcs": [ [start,end,onArc], [start,end,onArc] ] } ],   // upper arc, then lower arc
//   "basePoints": [ { "id": 300, "shared": false, "eastWest": 0, "northSouth": 0, "elevation": 0, "angle": 0 } ],
//   "position": { "eastWest": 0, "northSouth": 0, "elevation": 0, "angle": 0 },
//   "selection": [ 100 ] }
// A mesh's material defaults to its element's; missing normals are computed one per facet; missing UVs are the points' (x, y).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Visual;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    internal static class ModelFile
    {
        static XYZ P(JToken t) => new XYZ((double)t[0], (double)t[1], (double)t[2]);
        static double D(JToken o, string k, double def = 0) => o?[k] == null ? def : (double)o[k];
        static ElementId Id(JToken t) => new ElementId((int)t);

        internal static Document Load(ApplicationServices.Application app, string path)
        {
            path = Path.GetFullPath(path);
            var m = JObject.Parse(File.ReadAllText(path));
            var doc = new Document(app, path);
            int next = m.Descendants().OfType<JProperty>().Where(p => p.Name == "id").Select(p => (int)p.Value).DefaultIfEmpty(0).Max() + 1;
            var categories = new Dictionary<string, Category>();

            foreach (var j in m["materials"] ?? new JArray())
            {
                var c = j["color"];
                var mat = doc.Add(new Material
                {
                    Id = Id(j["id"]), Name = (string)j["name"],
                    Transparency = (int?)j["transparency"] ?? 0, Shininess = (int?)j["shininess"] ?? 0,
                    Category = Cat(categories, "Materials", -2000700)
                });
                if (c != null) mat.Color = new Color((byte)c[0], (byte)c[1], (byte)c[2]);
                var asset = new Asset { Name = mat.Name, properties = { new AssetPropertyString { Name = "description", Value = mat.Name } } };
                AddMap(asset, "generic_diffuse", j["diffuse"]);
                AddMap(asset, "generic_bump_map", j["bump"]);
                mat.AppearanceAssetId = doc.Add(new AppearanceAssetElement { Id = new ElementId(next++), Name = mat.Name, asset = asset }).Id;
            }

            foreach (var j in m["elements"] ?? new JArray())
            {
                // Every model element is created as a plain Element here, whatever its category.
                // Revit gives category-specific subclasses, so OfClass filters for such subclasses
                // match none of these elements.
                var e = doc.Add(new Element { Id = Id(j["id"]), Name = (string)j["name"] ?? "" });
                if (j["category"] != null) e.Category = Cat(categories, (string)j["category"], (int?)j["categoryId"] ?? -1);
                if (j["image"] != null) e.parameters.Add(new Parameter("Image", (string)j["image"]));
                var corners = j["corners"]?.Select(P).ToList();
                if (corners != null)
                    for (int i = 0; i < corners.Count; i++) e.geometry.items.Add(Line.CreateBound(corners[i], corners[(i + 1) % corners.Count]));
                if (j["arcs"] != null)
                {
                    Arc up = Arc.Create(P(j["arcs"][0][0]), P(j["arcs"][0][1]), P(j["arcs"][0][2]));
                    Arc low = Arc.Create(P(j["arcs"][1][0]), P(j["arcs"][1][1]), P(j["arcs"][1][2]));
                    e.geometry.items.AddRange(new GeometryObject[] { Line.CreateBound(low.end, up.start), up, Line.CreateBound(up.end, low.start), low });
                }
                foreach (var jm in j["meshes"] ?? new JArray())
                    e.meshes.Add(Mesh(jm, jm["material"] ?? j["material"]));
            }

            foreach (var j in m["basePoints"] ?? new JArray())
            {
                var bp = doc.Add(new BasePoint { Id = Id(j["id"]), IsShared = (bool?)j["shared"] ?? false, Name = (bool?)j["shared"] == true ? "Survey Point" : "Project Base Point" });
                bp.parameters.Add(new Parameter("E/W", D(j, "eastWest"), BuiltInParameter.BASEPOINT_EASTWEST_PARAM));
                bp.parameters.Add(new Parameter("N/S", D(j, "northSouth"), BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM));
                bp.parameters.Add(new Parameter("Elev", D(j, "elevation"), BuiltInParameter.BASEPOINT_ELEVATION_PARAM));
                bp.parameters.Add(new Parameter("Angle to True North", D(j, "angle") * Math.PI / 180, BuiltInParameter.BASEPOINT_ANGLETON_PARAM));
            }

            var pos = m["position"];
            doc.ActiveProjectLocation = doc.Add(new ProjectLocation { Id = new ElementId(next++), Name = "Internal",
                position = new ProjectPosition(D(pos, "eastWest"), D(pos, "northSouth"), D(pos, "elevation"), D(pos, "angle") * Math.PI / 180) });

            var all = doc.elements.Values.Where(e => e.meshes.Count > 0 || e.geometry.items.Count > 0).Select(e => e.Id).ToList();
            foreach (var j in m["views"] ?? new JArray())
            {
                View v = (bool?)j["is3D"] == false ? new View() : new View3D();
                v.Id = Id(j["id"]); v.Name = (string)j["name"] ?? "";
                v.shown = j["elements"]?.Select(Id).ToList() ?? all;
                doc.Add(v);
            }
            if (m["activeView"] != null) doc.ActiveView = doc.GetElement(Id(m["activeView"])) as View;
            doc.selection = (m["selection"] ?? new JArray()).Select(Id).ToList();
            return doc;
        }

        static Category Cat(Dictionary<string, Category> cats, string name, int id)
        {
            if (!cats.TryGetValue(name, out var c)) cats[name] = c = new Category { Name = name, Id = new ElementId(id) };
            return c;
        }

        /// <summary>A texture map: the named property with a UnifiedBitmap asset connected to it.</summary>
        static void AddMap(Asset asset, string name, JToken map)
        {
            if (map == null) return;
            var s = map["scale"]; var o = map["offset"];
            var bitmap = new Asset
            {
                Name = "UnifiedBitmap",
                properties =
                {
                    new AssetPropertyString { Name = "unifiedbitmap_Bitmap", Value = (string)map["image"] },
                    new AssetPropertyDistance { Name = "texture_RealWorldScaleX", Value = s == null ? 1 : (double)s[0] },
                    new AssetPropertyDistance { Name = "texture_RealWorldScaleY", Value = s == null ? 1 : (double)s[1] },
                    new AssetPropertyDistance { Name = "texture_RealWorldOffsetX", Value = o == null ? 0 : (double)o[0] },
                    new AssetPropertyDistance { Name = "texture_RealWorldOffsetY", Value = o == null ? 0 : (double)o[1] },
                    new AssetPropertyDouble { Name = "texture_WAngle", Value = D(map, "angle") },
                }
            };
            asset.properties.Add(new AssetPropertyDoubleArray4d { Name = name, connected = { bitmap } });
        }

        static PolymeshTopology Mesh(JToken j, JToken material)
        {
            var t = new PolymeshTopology { materialId = material == null ? ElementId.InvalidElementId : Id(material) };
            t.points = j["points"].Select(P).ToList();
            t.facets = j["facets"].Select(f => new PolymeshFacet((int)f[0], (int)f[1], (int)f[2])).ToList();
            t.uvs = j["uvs"]?.Select(u => new UV((double)u[0], (double)u[1])).ToList() ?? t.points.Select(p => new UV(p.X, p.Y)).ToList();
            t.normals = j["normals"]?.Select(P).ToList()
                ?? t.facets.Select(f => (t.points[f.V2] - t.points[f.V1]).CrossProduct(t.points[f.V3] - t.points[f.V1]).Normalize()).ToList();
            t.DistributionOfNormals = t.normals.Count == t.points.Count ? DistributionOfNormals.AtEachPoint
                : t.normals.Count == 1 ? DistributionOfNormals.OnePerFace : DistributionOfNormals.OnEachFacet;
            return t;
        }
    }
}
