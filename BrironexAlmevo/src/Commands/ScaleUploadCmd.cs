/*
 * A Revit command that places a family named "mannequin" at the model origin and then zooms the
 * active view to it. PlaceMannequin reuses a family of that name already in the document, or else
 * loads the .rfa file beside the add-in assembly. It activates the family's first symbol and
 * creates the instance, storing it in a field that ZoomToMannequin reads afterwards. Errors from
 * creating the instance or zooming are only written to the console, so Execute reports Succeeded
 * even when nothing was placed.
 */
using System;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB.Visual;

namespace Brironex.Almevo.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class ScaleUploadCmd : IExternalCommand
    {
        #region Fields

        /// <summary>
        /// Set by PlaceMannequin and read by ZoomToMannequin. It stays unset when the family file
        /// is missing or instance creation throws.
        /// </summary>
        private FamilyInstance familyInstance;
        public const string FamilyName = "mannequin";
        private const string _family_ext = "rfa";
        /// <summary>
        /// Computed once from the executing assembly's location, so the family file must sit in the
        /// add-in's own folder.
        /// </summary>
        private static string _family_folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static string _family_path = null;

        #endregion Fields

        #region Properties

        private static string FamilyPath
        {
            get
            {
                // Built lazily on first use: the folder plus "mannequin" gives
                // "<folder>\mannequin". ChangeExtension then turns that into
                // "<folder>\mannequin.rfa".
                if (_family_path == null)
                {
                    _family_path = Path.Combine(_family_folder, FamilyName);
                    _family_path = Path.ChangeExtension(_family_path, _family_ext);
                }
                return _family_path;
            }
        }

        #endregion Properties

        #region Methods

        public Result Execute(ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uidoc = uiApp.ActiveUIDocument;
            Document doc = uiApp.ActiveUIDocument.Document;

            InstantiateMannequin(doc);
            ZoomToMannequin(uidoc);
            return Result.Succeeded;
        }

        private void InstantiateMannequin(Document document)
        {
            PlaceMannequin(document);
        }

        private void PlaceMannequin(Document doc)
        {
            FilteredElementCollector collector
              = new FilteredElementCollector(doc).OfClass(typeof(Family));

            Family family = null;
            // The name match is exact and case-sensitive. The loop does not break, so if several
            // families match, the last one wins.
            foreach (Element e in collector)
            {
                if (e.Name.Equals(FamilyName))
                {
                    family = e as Family;
                }
            }

            // If the mannequin family hasn't been loaded then load the family using the absolute path
            // from the Assemblies working directory
            if (family == null && !File.Exists(FamilyPath))
            {
                Utils.ErrorMsg(
                  string.Format("Please ensure that the sample table family file '{0}'"
                    + " exists in '{1}'.", FamilyName, _family_folder));

                // Returning here leaves familyInstance unset, so the zoom that follows in Execute
                // fails and only logs.
                return;
            }

            // Loading and placing share one transaction. Because creation errors are caught below,
            // a freshly loaded family is still committed even when no instance was created.
            using (Transaction tx = new Transaction(doc))
            {
                tx.Start("Load Family");
                if (family == null)
                    doc.LoadFamily(FamilyPath, out family);

                FamilySymbol fam_symbol = null;

                // Only the first symbol is used, because the loop breaks after one id. An inactive
                // symbol must be activated before Revit will place an instance of it.
                foreach (ElementId id in family.GetFamilySymbolIds())
                {
                    fam_symbol = doc.GetElement(id) as FamilySymbol;
                    if (fam_symbol.IsActive) { break; }
                    fam_symbol.Activate();
                    break;
                }

                // The origin in the model's internal coordinates.
                XYZ p = new XYZ(0, 0, 0);

                try
                {
                    familyInstance = doc.Create.NewFamilyInstance(
                      p, fam_symbol, StructuralType.NonStructural);
                }
                catch (Autodesk.Revit.Exceptions.ModificationOutsideTransactionException ex)
                {
                    // These handlers only log to the console. The transaction still commits and
                    // the user sees no message.
                    Console.WriteLine(ex.Message);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException ex)
                {
                    Console.WriteLine(ex.Message);
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                {
                    Console.WriteLine(ex.Message);
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Creates a perspective 3D view with the eye at (-100, -100, 0), looking along +Y with Z
        /// up. ViewOrientation3D takes eye, up, then forward, in that order. The first
        /// three-dimensional ViewFamilyType is used; if there is none, FirstOrDefault yields null
        /// and reading its Id throws.
        /// </summary>
        private void PositionCamera(Document document)
        {

            XYZ eye_position = new XYZ(-100, -100, 0);
            XYZ forwards = XYZ.BasisY;
            XYZ up = XYZ.BasisZ;
            ViewOrientation3D vo = new ViewOrientation3D(eye_position, up, forwards);

            ViewFamilyType view3DFamilyType = new FilteredElementCollector(document)
            .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault<ViewFamilyType>(x => ViewFamily.ThreeDimensional == x.ViewFamily);

            using (Transaction t = new Transaction(document))
            {
                // Create view
                t.Start("Position camera");
                View3D view3D = View3D.CreatePerspective(document, view3DFamilyType.Id);
                view3D.SetOrientation(vo);
                t.Commit();
            }
        }

        private void ZoomToMannequin(UIDocument uIDocument)
        {
            try
            {
                // If no instance was created, this call fails. The catch swallows the error and
                // only logs that zooming failed.
                uIDocument.ShowElements(familyInstance);
            } catch
            {
                Console.WriteLine("Zooming failed");
            }
            
        }

        #endregion Methods
    }
}
