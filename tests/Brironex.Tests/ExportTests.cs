// Tests of RevitOBJExport: the OBJ export job through Main.ExportView3D, on the RevitAPI stand-in.
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Each export gets its own new temp folder, holding the model, the texture and the output files.
/// </summary>
public class ExportTests
{
    // Two materials, one with a texture 2 ft wide; a floor (id 100) and a pane (id 101, the selection).
    const string Model = @"{ 'activeView': 1, 'views': [ { 'id': 1, 'name': '{3D}' } ],
      'materials': [ { 'id': 10, 'name': 'Brick', 'color': [255, 0, 0], 'diffuse': { 'image': 'tex.png', 'scale': [2, 2] } },
                     { 'id': 11, 'name': 'Glass', 'color': [0, 0, 255], 'transparency': 25 } ],
      'elements': [ { 'id': 100, 'name': 'Floor 1', 'category': 'Floors', 'material': 10,
                      'meshes': [ { 'points': [[0,0,0],[10,0,0],[10,10,0],[0,10,0]], 'facets': [[0,1,2],[0,2,3]] } ] },
                    { 'id': 101, 'name': 'Pane', 'category': 'Windows', 'material': 11,
                      'meshes': [ { 'points': [[1,2,3],[2,2,3],[1,2,4]], 'facets': [[0,1,2]] } ] } ],
      'selection': [ 101 ] }";
    /// <summary>
    /// These base64 bytes are written as tex.png beside the model. The Brick diffuse, the bump map
    /// and the decal all name this file.
    /// </summary>
    const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR42mNY5eUCRAwQCgAjxgThppGPQQAAAABJRU5ErkJggg==";

    /// <summary>
    /// Status is the string ExportView3D returns. Obj and Mtl hold the written files' lines, or
    /// empty arrays when a file does not exist.
    /// </summary>
    class Result { public string Status, Dir; public string[] Obj, Mtl; }

    static Result Export(string changes = "{}", double units = 1, bool flip = false, bool selected = false, int labels = 1, int labelId = 1, int tags = 1, string textureDir = "textures")
    {
        string dir = Path.Combine(Path.GetTempPath(), "objexport-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "tex.png"), Convert.FromBase64String(Png));
        var model = JObject.Parse(Model);
        // With Replace, any array given in changes replaces the whole array. So a 'materials' or
        // 'elements' entry swaps the list instead of merging item by item, and '{}' leaves the
        // model unchanged.
        model.Merge(JObject.Parse(changes), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
        File.WriteAllText(Path.Combine(dir, "model.json"), model.ToString());
        Document doc = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(Path.Combine(dir, "model.json"));
        string[] Read(string f) => File.Exists(Path.Combine(dir, f)) ? File.ReadAllLines(Path.Combine(dir, f)) : new string[0];
        // The code takes file names after the last backslash (Windows paths; MONO_IOMAP maps them).
        string status = RevitOBJExport.Main.ExportView3D(doc, doc.ActiveView as View3D, dir + @"\model.obj", units, 1, 8, flip,
            true, selected, true, true, false, 1, textureDir, labels, labelId, tags);
        return new Result { Status = status, Dir = dir, Obj = Read("model.obj"), Mtl = Read("model.mtl") };
    }

    [Fact]
    public void ExportWritesObjMtlAndTextures()
    {
        // The floor corner (10,10,0) ft times 0.3048 is (3.048,3.048,0), which flips to 3.0480
        // 0.0000 -3.0480. The pane point (1,2,3) gives (0.3048,0.6096,0.9144), which flips to
        // 0.3048 0.9144 -0.6096.
        var r = Export(units: 0.3048, flip: true);
        Assert.Equal("File Conversion Successful", r.Status);
        Assert.Contains("mtllib model.mtl", r.Obj);
        // Feet to metres, Z up turned to Y up: (x, y, z) -> (x, z, -y).
        Assert.Contains("v 3.0480 0.0000 -3.0480", r.Obj);
        Assert.Contains("v 0.3048 0.9144 -0.6096", r.Obj);
        // UVs in feet over the texture's 2 ft size.
        Assert.Contains("vt 5.0000 5.0000 0.0000", r.Obj);
        // The floor corner at 10 ft over the 2 ft texture gives the UV 5.0000. Face indices run
        // from 1 across the whole file, so the pane's vertices follow the floor's four as 5 to 7.
        var body = r.Obj.Where(l => l.StartsWith("o ") || l.StartsWith("usemtl ") || l.StartsWith("f ")).ToArray();
        Assert.Equal(new[] { "o Brick", "usemtl Brick", "f 1/1 2/2 3/3", "f 1/1 3/3 4/4", "o Glass", "usemtl Glass", "f 5/5 6/6 7/7" }, body);
        // Kd is the 0–255 colour divided by 255, so 255,0,0 becomes 1 0 0. d is 1 minus the
        // transparency percent, so 25 gives 0.75. Only the textured Brick gets map_Kd, with the
        // folder and a backslash.
        Assert.Equal(new[] { "newmtl Brick", "Ka 0.0000 0.0000 0.0000", "Kd 1 0 0 1.0", "d 1.00", @"map_Kd textures\tex.png",
            "newmtl Glass", "Ka 0.0000 0.0000 0.0000", "Kd 0 0 1 1.0", "d 0.75" }, r.Mtl.Where(l => l != "" && !l.StartsWith("#")));
        Assert.True(File.Exists(Path.Combine(r.Dir, "textures", "tex.png")));
    }

    [Fact]
    public void BumpMapIsNamedInTheChosenTextureFolder()
    {
        // This replaces the materials with a single Brick that has a bump image as well. Both map
        // lines use the textureDir passed in, and tex.png is copied there.
        var r = Export("{ 'materials': [ { 'id': 10, 'name': 'Brick', 'color': [255, 0, 0], 'diffuse': { 'image': 'tex.png' }, 'bump': { 'image': 'tex.png' } } ] }", textureDir: "maps");
        Assert.Contains(@"map_Kd maps\tex.png", r.Mtl);
        Assert.Contains(@"map_bump maps\tex.png", r.Mtl);
        Assert.True(File.Exists(Path.Combine(r.Dir, "maps", "tex.png")));
    }

    [Fact]
    public void SelectionKeepsOnlySelectedElementsAndTheirMaterials()
    {
        // Only pane 101 is exported, giving its three vertices and Glass alone. Since Brick is
        // unused, tex.png is not copied.
        var r = Export(selected: true);
        Assert.Equal(3, r.Obj.Count(l => l.StartsWith("v ")));
        Assert.Equal(new[] { "usemtl Glass" }, r.Obj.Where(l => l.StartsWith("usemtl")));
        Assert.Equal(new[] { "newmtl Glass" }, r.Mtl.Where(l => l.StartsWith("newmtl")));
        Assert.False(File.Exists(Path.Combine(r.Dir, "textures", "tex.png")));
    }

    [Fact]
    public void LabelAndTagOptionsNameTheGroups()
    {
        // Per-element labels: category_name with the id padded to 8 digits; tags 2 gives g lines, others o lines.
        Assert.Contains("g Floors_Floor 1_00000100", Export(labels: 2, labelId: 3, tags: 2).Obj);
        Assert.Contains("o 00000101_Windows_Pane", Export(labels: 2, labelId: 2, tags: 1).Obj);
    }

    [Fact]
    public void ProjectBasePointBecomesTheOrigin()
    {
        // The base point (1,2,3) is subtracted from every vertex at unit scale. The pane point
        // (1,2,3) becomes the origin, and the floor corner (0,0,0) becomes -1 -2 -3.
        var r = Export("{ 'basePoints': [ { 'id': 300, 'shared': false, 'eastWest': 1, 'northSouth': 2, 'elevation': 3 } ] }");
        Assert.Contains("v 0.0000 0.0000 0.0000", r.Obj);
        Assert.Contains("v -1.0000 -2.0000 -3.0000", r.Obj);
    }

    [Fact]
    public void DecalBecomesATexturedQuad()
    {
        // The decal element has no meshes. Its image and four corners at z = 1 give a material
        // named after the element itself.
        var r = Export("{ 'elements': [ { 'id': 200, 'name': 'Logo', 'category': 'Decals', 'image': 'tex.png', 'corners': [[0,0,1],[2,0,1],[2,1,1],[0,1,1]] } ] }");
        // Four corners, doubled for the back face; the whole image once over the quad.
        Assert.Equal(8, r.Obj.Count(l => l.StartsWith("v ")));
        Assert.Equal(4, r.Obj.Count(l => l.StartsWith("f ")));
        // At unit scale and with no flip, the first corner is written unchanged, and its UV is (0,
        // 1).
        Assert.Equal("v 0.0000 0.0000 1.0000", r.Obj.First(l => l.StartsWith("v ")));
        Assert.Equal("vt 0.0000 1.0000 0.0000", r.Obj.First(l => l.StartsWith("vt ")));
        Assert.Contains("usemtl Logo", r.Obj);
        Assert.Contains(@"map_Kd textures\tex.png", r.Mtl);
        Assert.True(File.Exists(Path.Combine(r.Dir, "textures", "tex.png")));
    }

    [Fact]
    public void MissingViewFailsTheConversion()
    {
        // With the views list emptied there is no view 1 to be active, so the export reports the
        // failure string instead of throwing.
        Assert.Equal("File Conversion Failed", Export("{ 'views': [] }").Status);
    }
}
