// Example: opens a model file (the RevitAPI stand-in's format), exports its 3D view to OBJ/MTL
// through RevitOBJExport.Main.ExportView3D and prints the status it returns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: ExportView <model.json> <out.obj> [--units 0.3048] [--rotation 1|2] [--detail 8] [--flip] [--groups]\n" +
                "  [--selected] [--no-materials] [--no-textures] [--spaces] [--texture-scale 1] [--texture-dir textures]\n" +
                "  [--labels 1|2] [--label-id 1|2|3] [--tags 1|2]");
            return 2;
        }
        var opt = new Dictionary<string, string>();
        // Each option after the two paths takes the next argument as its value unless that
        // argument starts with "--" or there is none, in which case it is stored as "true";
        // "--flip --units 0.3048" gives --flip=true and --units=0.3048, and a repeated option
        // keeps its last value.
        for (int i = 2; i < args.Length; i++)
        {
            bool valued = i + 1 < args.Length && !args[i + 1].StartsWith("--");
            opt[args[i]] = valued ? args[++i] : "true";
        }
        string Get(string k, string d) => opt.TryGetValue(k, out var v) ? v : d;
        // Invariant culture reads "0.3048" the same under any locale; a value that is not a number
        // throws FormatException, as does the "true" stored for a valued option such as --labels
        // written with no value.
        double Num(string k, string d) => double.Parse(Get(k, d), CultureInfo.InvariantCulture);

        var app = new Autodesk.Revit.ApplicationServices.Application();
        Document doc = app.OpenDocumentFile(args[0]);
        // Falls back to the first 3D view in the document when the active view is not one; view is
        // null if the document has none.
        View3D view = doc.ActiveView as View3D ?? new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault();

        // Switches test only whether the key is present, so "--flip false" still turns flipping
        // on; the int options are truncated, so "--detail 8.9" gives 8.
        string status = RevitOBJExport.Main.ExportView3D(doc, view, args[1],
            Num("--units", "1"), (int)Num("--rotation", "1"), (int)Num("--detail", "8"),
            opt.ContainsKey("--flip"), opt.ContainsKey("--groups"), opt.ContainsKey("--selected"),
            !opt.ContainsKey("--no-materials"), !opt.ContainsKey("--no-textures"), opt.ContainsKey("--spaces"),
            Num("--texture-scale", "1"), Get("--texture-dir", ""),
            (int)Num("--labels", "1"), (int)Num("--label-id", "1"), (int)Num("--tags", "1"));
        Console.WriteLine(status);
        return status == "File Conversion Successful" ? 0 : 1;
    }
}
