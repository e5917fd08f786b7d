using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brironex.Almevo.User;
using Brironex.Almevo.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using NLog;

namespace Brironex.Almevo
{
    /// <summary>
    /// Static reposiroty for utility methods.
    /// </summary>
    public static class Utils
    {
        #region Constant declarations
        /// <summary>
        /// Revit stores lengths in decimal feet internally, so one foot is 12 inches of 25.4 mm
        /// each, giving 304.8 mm.
        /// </summary>
        public const double _convertFootToMm = 12.0 * 25.4; // 304.8
        public const double _convertFoottoMeters = 12.0 * 25.4 / 1000; //0.3048
        public const float HEIGHT_IN_UNITY = 1.65f; // value in meters
        #endregion

        #region Member Functions declarations



        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sentio Caption for Revit Messages
        /// </summary>
        public const string Caption = "Sentio";

        /// <summary>
        /// name of the user settings file
        /// </summary>
        public const string SETTINGS_FILENAME = "usersettings.json";

        /// <summary>
        /// export Directory used  by the Sentio plugin
        /// </summary>
        private const string EXPORT_DIRECTORY = "Sentio\\Revit";


        /// <summary>
        /// file seperator
        /// </summary>
        public const string FILENAME_SEPARATOR = "\\";

        /// <summary>
        /// number of panoramas for a scene
        /// </summary>
        public const int NO_OF_VIEWS = 50;

        /// <summary>
        /// Default 3DView to be used for Export in all the docuents
        /// If such a view is not availbe it is created during initialization of the plugin
        /// </summary>
        public const string DEFAULT_3D_VIEW = "Almevo";

        /// <summary>
        /// convert millimeters into feet
        /// </summary>
        /// <param name="length">length/distance</param>
        /// <returns></returns>
        public static double MmToFoot(double length)
        {
            // Divides because the constant is millimetres per foot; for example 609.6 mm gives 2.0
            // ft.
            return (length / _convertFootToMm);
        }

        /// <summary>
        /// convert feet into meters
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public static double ToMeter(double length)
        {
            // Takes Revit internal feet, not millimetres; for example 10 ft gives 3.048 m.
            return (length * _convertFoottoMeters);
        }

        /// <summary>
        /// convert position values to angle
        /// </summary>
        /// <param name="X">X co-ordinate</param>
        /// <param name="Y">Y co-ordinate</param>
        /// <returns></returns>
        public static double AngleFromXAxis(double X, double Y)
        {
            // Atan2 keeps the quadrant and returns a result from -180 to 180 degrees; for example
            // (0, 1) gives 90 and (-1, 0) gives 180. The origin (0, 0) returns 0 rather than
            // throwing.
            double theta = Math.Atan2(Y, X) * 180 / Math.PI;
            return theta;
        }

        /// <summary>
        /// Return the English plural 's' suffix 
        /// for the given number of items.
        /// </summary>
        public static string PluralSuffix(int n)
        {
            // Zero and negative counts also get "s", so only exactly one item takes the singular.
            return 1 == n ? "" : "s";
        }

        /// <summary>
        /// return the the ending char for the numbers
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static string DotOrColon(int n)
        {
            // Any positive count ends with a colon, on the assumption that a list follows; zero or
            // negative counts end with a full stop.
            return 0 < n ? ":" : ".";
        }

        /// <summary>
        /// Return a string for a real number
        /// formatted to two decimal places.
        /// </summary>
        public static string RealString(double a)
        {
            // The "#" places drop trailing zeros, so 2.50 prints as "2.5" and 3.0 prints as "3".
            // The result uses the current culture's decimal separator.
            return a.ToString("0.##");
        }

        /// <summary>
        /// Return a string for an XYZ with two decimal places formatting.
        /// </summary>
        public static string PointString(XYZ p)
        {
            return string.Format("({0},{1},{2})", RealString(p.X),
              RealString(p.Y), RealString(p.Z));
        }

        /// <summary>
        /// Display an information message to the end user.
        /// </summary>
        public static void InfoMsg(string msg)
        {
            TaskDialog.Show(Caption, msg);
        }

        public static void InfoMsg(string instruction, string content)
        {
            TaskDialog tDialog = new TaskDialog(Caption);
            tDialog.MainInstruction = instruction;
            tDialog.MainContent = content;
            tDialog.Show();
        }

        /// <summary>
        /// Display a warning message to the end user.
        /// </summary>
        public static void ErrorMsg(string msg)
        {
            TaskDialog tDialog = new TaskDialog(Caption);
            tDialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            tDialog.MainInstruction = msg;
            tDialog.Show();
        }

        /// <summary>
        /// Return a string describing the given element:
        /// .NET type name, category name, family and symbol 
        /// name for a family instance, element id and element name.
        /// </summary>
        public static string ElementDescription(Element e)
        {
            if (null == e)
            {
                return "<null>";
            }

            // for a FamilyInstance, the Category corresponds
            // to the FamilyInstance.Symbol.Category.

            FamilyInstance fi = e as FamilyInstance;

            string typename = e.GetType().Name;

            string categoryName = (null == e.Category)
              ? string.Empty
              : e.Category.Name + " ";

            string familyName = (null == fi)
              ? string.Empty
              : fi.Symbol.Family.Name + " ";

            // The symbol name is left out when it equals the element name, so the same name is not
            // printed twice.
            string symbolName = (null == fi
              || e.Name.Equals(fi.Symbol.Name))
              ? string.Empty
              : fi.Symbol.Name + " ";

            return string.Format("{0} {1}{2}{3}<{4} {5}>",
              typename, categoryName, familyName,
              symbolName, e.Id.IntegerValue, e.Name);
        }

        #region VectorFromHorizVertAngles
        /// <summary>
        /// Return a Revit vector corresponding to the given 
        /// horizontal and vertical angles, 
        /// e.g. pan right horizontally 30 degrees and 
        /// vertically towards the sky by 45 degrees.
        /// </summary>
        public static XYZ VectorFromHorizVertAngles(
          double angleHorizD,
          double angleVertD)
        {
            const double deg2rad = Math.PI / 180.0;

            // Convert input angles from degrees to radians.

            double angleHoriz = angleHorizD * deg2rad;
            // A vertical angle of 90 degrees makes the horizontal length cos(90) = 0, which gives
            // (0, 0, 1) whatever the horizontal angle is. The result always has unit length.
            double angleVert = angleVertD * deg2rad;

            // Calculate the length of the horizontal
            // projection of the vector, i.e. its XY component:

            double length_horizontal = Math.Cos(angleVert);

            // Calculate the full vector components:

            XYZ v = new XYZ(
              length_horizontal * Math.Cos(angleHoriz), // X
              length_horizontal * Math.Sin(angleHoriz), // Y
              Math.Sin(angleVert)                       // Z
            );
            return v;
        }
        #endregion

        /// <summary>
        /// Return the location of the assembly file plus file name.
        /// </summary>
        public static string GetAssemblyLocation()
        {
            return Assembly.GetExecutingAssembly().Location;
        }

        /// <summary>
        /// Return the directory where the assembly file is located.
        /// </summary>
        public static string GetAssemblyDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Return the version string stored in the assembly.
        /// </summary>
        public static string GetAssemblyVersion()
        {
            return FileVersionInfo.GetVersionInfo(GetAssemblyLocation()).FileVersion;
        }

        /// <summary>
        /// Checks the given string format type email is valid or not
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return false;
            }

            if (!Regex.IsMatch(email, @"^[a-zA-Z][\w\.-]*[a-zA-Z0-9]@[a-zA-Z0-9][\w\.-]*[a-zA-Z0-9]\.[a-zA-Z][a-zA-Z\.]*[a-zA-Z]$"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// deletes all the files in the given path
        /// </summary>
        /// <param name="path"></param>
        public static void DeleteDirectoryContents(string path)
        {
            DirectoryInfo exportDirectoryInfo = new DirectoryInfo(path);
            // Files are deleted first, then each subdirectory recursively. The root directory
            // itself is kept. A missing path throws when it is enumerated.
            foreach (FileInfo file in exportDirectoryInfo.EnumerateFiles())
            {
                file.Delete();
            }
            foreach (DirectoryInfo subDirectory in exportDirectoryInfo.EnumerateDirectories())
            {
                subDirectory.Delete(true);
            }
        }

        /// <summary>
        /// timestamp used for deletion of the data after certain interval
        /// </summary>
        /// <returns></returns>
        public static long GetCurrentTimestamp()
        {
            // These are Unix epoch seconds in UTC; the cast truncates any fractional second.
            return (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }


        /// <summary>
        /// Find 3D View with given Name.
        /// </summary>
        public static View3D Find3DView(Document doc, string viewName)
        {
            if (string.IsNullOrEmpty(viewName))
            {
                return null;
            }

            FilteredElementCollector collector
              = new FilteredElementCollector(doc);

            IEnumerable<View3D> view3Ds
              = collector.OfClass(typeof(View3D)).Cast<View3D>();

            // Revit 2019 needs filtering out the default template. 
            // Maybe it's stable to apply it to all versions here anyway. 

            IEnumerable<View3D> filtered_view3Ds
              = from v3d in view3Ds
                where v3d.IsTemplate == false && v3d.Name.Equals(viewName)
                select v3d;

            // When several non-template views share the name, the first one the collector yields
            // is returned. Name matching is case-sensitive.
            return filtered_view3Ds.FirstOrDefault();
        }

        /// <summary>
        /// Gets all 3D Views in the opened document
        /// </summary>
        public static List<string> GetAll3DViews(Document document)
        {
            // Template views are skipped below, so the list matches the views that Find3DView can
            // return by name.
            List<View3D> views3d = new FilteredElementCollector(document).OfClass(typeof(View3D)).ToElements().Cast<View3D>().ToList<View3D>();
            List<string> viewNames = new List<string>();

            foreach (View3D v in views3d)
            {
                if (!v.IsTemplate)
                {
                    viewNames.Add(v.Name);
                }
            }
            return viewNames;
        }

        /// <summary>
        /// Checks if a default 3DView named "Almevo" is present in the opened document
        /// </summary>
        public static bool HasDefault3DView(Document document)
        {
            View3D view = Find3DView(document, Utils.DEFAULT_3D_VIEW);
            if (view != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the default 3DView named "Almevo" in the opened document
        /// </summary>
        public static View3D GetDefault3DView(Document document)
        {
            View3D view = Find3DView(document, Utils.DEFAULT_3D_VIEW);
            return view;
        }

        /// <summary>
        /// create the Export directory 
        /// </summary>
        public static void CreateExportDirectory()
        {
            // if directory already exists the following method has no impact

            Directory.CreateDirectory(Utils.GetTempPath() + EXPORT_DIRECTORY);
        }


        /// <summary>
        /// get the name of the Export directory
        /// </summary>
        /// <returns></returns>
        public static string GetExportDirectory()
        {
            return Utils.GetTempPath() + EXPORT_DIRECTORY;
        }

        /// <summary>
        /// Gets the %TEMP% Path
        /// </summary>
        /// <returns></returns>
        public static string GetTempPath()
        {
            // This reads the user-level TMP variable from the registry, not the process temp path.
            // If the variable is unset, the result is null and the path becomes just a separator.
            string tempDirectory = Environment.GetEnvironmentVariable("TMP", EnvironmentVariableTarget.User);
            tempDirectory = tempDirectory + (Path.DirectorySeparatorChar);
            return tempDirectory;
        }

        /// <summary>
        /// Creates the settings file inside TEMP path
        /// </summary>
        public static void CreateSettingsFile()
        {
            string filepath = GetSettingsPath();
            try
            {
                if (File.Exists(filepath))
                {
                    return;
                }

                using (FileStream fs = File.Create(filepath))
                {
                    // UTF8Encoding(true) only affects the preamble, and GetBytes does not emit
                    // one, so the file holds just the two bytes of "{}".
                    Byte[] info = new UTF8Encoding(true).GetBytes("{}");
                    fs.Write(info, 0, info.Length);
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so callers cannot tell whether the file
                // exists afterwards.
                logger.Error(e, "Creating/Writing settings file exception");
            }
        }

        /// <summary>
        /// Gets the settings file path
        /// </summary>
        public static string GetSettingsPath()
        {
            String filepath = GetTempPath() + (SETTINGS_FILENAME);
            return filepath;
        }

        /// <summary>
        /// get the path to export the E57 files
        /// </summary>
        /// <param name="pathname"> pathname of the E57 file </param>
        public static string GetExportPath(string pathname)
        {
            string exportDirectory = Utils.GetExportDirectory();

            string filename = Utils.GetFileName(pathname);
            String exportPathName = exportDirectory + Utils.FILENAME_SEPARATOR + filename;

            return exportPathName;
        }

        /// <summary>
        /// Gets the filename by removing the extension and invalid chars
        /// </summary>
        /// <param name="pathName"></param>
        /// <returns></returns>
        public static string GetFileName(string pathName)
        {
            string fileName = Path.GetFileNameWithoutExtension(pathName);
            // Anything other than ASCII letters, digits, space and hyphen is removed. For example,
            // "Bürohaus_2.rvt" becomes "Brohaus2".
            Regex rgx = new Regex("[^a-zA-Z0-9 -]"); // chars allowed in a filename - alphabets, numbers, -, space
            fileName = rgx.Replace(fileName, "");
            string trimedFileName = fileName.Trim();
            if (trimedFileName.Length == 0)  // if file only has invalid characters, revert back to default name
            {
                // This fallback keeps the export path from ending in a bare separator when nothing
                // valid is left.
                trimedFileName = "SentioVR";
            }
            return trimedFileName;
        }

        /// <summary>
        /// get the filename with extension
        /// </summary>
        public static string GetFileNameWithExtension(string pathName)
        {
            // The extension is taken from the original path without cleaning, so "My_Model.rvt"
            // gives "MyModel.rvt".
            return GetFileName(pathName) + Path.GetExtension(pathName);
        }

        /// <summary>
        /// Returns the reqired transform wrt to position.
        /// Based on the insertion point value, either shared/internal transform wrt to either 
        /// latlon/basepoint will be return
        /// </summary>
        /// <param name="document"></param>
        /// <param name="insertionPoint"></param>
        /// <returns></returns>
        public static Transform GetProjectLocationTransform(Document document, int insertionPoint)
        {
            //Currently used for both shared and internal basepoint

            FilteredElementCollector basePoints = new FilteredElementCollector(document);
            basePoints.OfClass(typeof(BasePoint));
            foreach (BasePoint basePoint in basePoints)
            {
                // An insertionPoint of 0 selects the internal base point; any other value selects
                // the shared one.
                bool match = basePoint.IsShared == (insertionPoint == 0 ? false : true);
                if (match)
                {
                    double angleToTrueNorth = 0;
                    ProjectPosition position = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
                    // The parameter is only read when the "Angle to True North" entry is present;
                    // otherwise no rotation is used.
                    angleToTrueNorth = basePoint.ParametersMap.Contains("Angle to True North") ? basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM).AsDouble() : 0;

                    bool hasRotation = angleToTrueNorth != -position.Angle;
                    angleToTrueNorth = -angleToTrueNorth;
                    // When the base point angle equals the negated project angle, both transforms
                    // are built with a rotation of 0.
                    Transform transformToLatLon = GetTransformFromLocation(document, position.EastWest, position.NorthSouth, position.Elevation, hasRotation ? position.Angle : 0);
                    Transform transformFromBasePoint = GetTransformFromLocation(document, basePoint.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM).AsDouble(), basePoint.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM).AsDouble(), basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM).AsDouble(), hasRotation ? angleToTrueNorth : 0);
                    // This maps from the base point's frame to the project location's frame. Revit
                    // multiplies right to left, so the inverse is applied first.
                    Transform deltaTransform = transformToLatLon * transformFromBasePoint.Inverse;

                    return deltaTransform;
                }
            }

            // If no base point of the requested kind is found, positions are left unchanged.
            return Transform.Identity;
        }

        private static Transform GetTransformFromLocation(Document document, double eastWest, double northSouth, double elevation, double northAngle)
        {
            Transform rotationTr = Transform.CreateRotation(XYZ.BasisZ, northAngle);
            Transform translationTr = Transform.CreateTranslation(new XYZ(eastWest, northSouth, elevation));
            // The translation is applied first and the rotation second, so the offset itself is
            // rotated about the origin.
            Transform tr = rotationTr * translationTr;

            return tr;
        }

        /// <summary>
        /// checks if force update required
        /// </summary>
        /// <returns></returns>
        public static bool isForceUpdateRequired()
        {
            // This throws if the assembly file version is missing or unparseable.
            Version currentPluginVersion = new Version(GetAssemblyVersion());
            Version latestPluginVersion = UserData.Instance.m_LatestVersion;
            Version minPluginVersion = UserData.Instance.m_MinVersion;
            // With no latest version known, a forced update is never reported, even if a minimum
            // version is set.
            if (latestPluginVersion == null) return false;
            // A null minimum compares as lower than any version, so it never forces an update.
            if (minPluginVersion > currentPluginVersion) return true;
            return false;
        }

        /// <summary>
        /// checks if normal update needed
        /// </summary>
        /// <returns></returns>
        public static bool isUpdateRequired()
        {
            Version currentPluginVersion = new Version(GetAssemblyVersion());
            Version latestPluginVersion = UserData.Instance.m_LatestVersion;
            if (latestPluginVersion == null) return false;
            if (latestPluginVersion > currentPluginVersion) return true;
            return false;
        }
    }
    #endregion
}
