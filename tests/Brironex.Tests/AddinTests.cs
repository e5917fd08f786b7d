// Tests of the add-in (BrironexAlmevo) on the host stand-in: the saved login, the update rules, the Create View
// command and the commands' availability. They share UserData.Instance and the settings file, so they
// run in the "Add-in state" collection (one at a time); no test creates a window.
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brironex.Almevo;
using Brironex.Almevo.Commands;
using Brironex.Almevo.Controller;
using Brironex.Almevo.User;
using Xunit;

/// <summary>
/// Every test here changes UserData.Instance or the settings file. FlowTests uses the same
/// collection name, so xUnit never runs these tests alongside it.
/// </summary>
[Collection("Add-in state")]
public class AddinTests
{
    /// <summary>
    /// Each call writes a new uniquely named model file to the temp folder, so no two calls share a
    /// file, and opens it as the active document of a fresh application. The file is not deleted
    /// afterwards.
    /// </summary>
    static UIApplication OpenModel()
    {
        string file = Path.Combine(Path.GetTempPath(), "addin-" + Guid.NewGuid().ToString("N") + ".json");
        // The model's only view is id 1, named {3D}, and it is the active one.
        // CreateViewPostsThePerspectiveViewCommand checks that this name is still active before
        // the host's idle step.
        File.WriteAllText(file, @"{ 'activeView': 1, 'views': [ { 'id': 1, 'name': '{3D}' } ],
          'elements': [ { 'id': 100, 'name': 'Floor', 'meshes': [ { 'points': [[0,0,0],[1,0,0],[0,1,0]], 'facets': [[0,1,2]] } ] } ] }");
        var app = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        app.OpenAndActivateDocument(file);
        return app;
    }

    [Fact]
    public void LoginWrittenToSettingsIsRestoredAndLogoutIsNot()
    {
        // Under Mono the user-level TMP is unset, so the file is /usersettings.json: keep what was there.
        string path = Utils.GetSettingsPath();
        // A null value records that no settings file existed, so the finally block deletes the
        // file the test wrote instead of leaving it behind.
        string saved = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            // An email login with a password, unlike the passwordless Google login in FlowTests,
            // is the kind that is expected to survive a new UserData.
            var user = new UserData { LoggedIn = true, m_Email = "ann@site.example", m_Password = "secret", m_loginType = LoginController.LoginType.SENTIO };
            user.WriteSettings();
            // The test constructs a new UserData instead of using Instance, so the login can only
            // come from what WriteSettings put in the file.
            var restored = new UserData();
            Assert.True(restored.LoggedIn);
            Assert.Equal(("ann@site.example", "secret"), (restored.m_Email, restored.m_Password));

            restored.LoggedIn = false;
            restored.WriteSettings();
            Assert.False(new UserData().LoggedIn);
        }
        finally
        {
            if (saved == null) File.Delete(path); else File.WriteAllText(path, saved);
        }
    }

    // The add-in's own file version is 1.0.0.0.
    [Theory]
    [InlineData(null, null, false, false)]
    [InlineData("1.0.0.0", "1.0", false, false)]
    [InlineData("1.2", "0.9", true, false)]
    [InlineData("2.0", "1.1", true, true)]
    [InlineData(null, "1.1", false, false)]
    public void UpdateRules(string latest, string minimum, bool update, bool force)
    {
        // The rows are checked against the add-in's own 1.0.0.0. A latest of 1.2 gives an update,
        // and a minimum of 0.9 forces nothing. A minimum of 1.1 with latest 2.0 forces an update,
        // but with no latest version known neither is required.
        var user = UserData.Instance;
        user.m_LatestVersion = latest == null ? null : new Version(latest);
        user.m_MinVersion = minimum == null ? null : new Version(minimum);
        try
        {
            Assert.Equal(update, Utils.isUpdateRequired());
            Assert.Equal(force, Utils.isForceUpdateRequired());
        }
        finally
        {
            // Both values go back to null, the state that FlowTests' version check clears to
            // before it runs.
            user.m_LatestVersion = user.m_MinVersion = null;
        }
    }

    [Fact]
    public void CreateViewPostsThePerspectiveViewCommand()
    {
        UIApplication app = OpenModel();
        Document doc = app.ActiveUIDocument.Document;
        // The command only posts its work. So right after RunCommand returns Succeeded, the active
        // view is still the model's {3D}.
        Assert.Equal(Result.Succeeded, app.RunCommand(typeof(App).Assembly.Location, typeof(Create3DViewCmd).FullName));
        Assert.Equal("{3D}", doc.ActiveView.Name);

        // Idle runs the posted work. After it the active view is a perspective View3D, and the
        // document holds two View3D elements.
        app.Idle();
        var view = Assert.IsType<View3D>(doc.ActiveView);
        Assert.True(view.IsPerspective);
        Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(View3D)).Count());
    }

    // With the mannequin family file beside the add-in: the first run loads it, every run places one instance.
    [Fact]
    public void MannequinIsPlacedOnEveryRun()
    {
        // An empty file named mannequin.rfa beside the assembly is enough for the command's load
        // and placement to succeed here.
        string family = Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "mannequin.rfa");
        File.WriteAllText(family, "");
        try
        {
            UIApplication app = OpenModel();
            // After two runs the document must hold two FamilyInstance elements, so the second run
            // places an instance even though the family is already loaded.
            for (int run = 0; run < 2; run++)
                Assert.Equal(Result.Succeeded, app.RunCommand(typeof(App).Assembly.Location, typeof(ScaleUploadCmd).FullName));
            Assert.Equal(2, new FilteredElementCollector(app.ActiveUIDocument.Document).OfClass(typeof(FamilyInstance)).Count());
        }
        finally
        {
            File.Delete(family);
        }
    }

    [Fact]
    public void OtherCommandsNeedLoginDocumentAndNoUpload()
    {
        var user = UserData.Instance;
        bool loggedIn = user.LoggedIn;
        var rule = new OtherCmdAvailablility();
        // One application has a model and the other has none, so the document condition is tested
        // on its own.
        UIApplication withModel = OpenModel(), without = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        try
        {
            // The conditions change one at a time: logged out fails, no document fails, both met
            // passes, and an upload in progress fails again.
            user.LoggedIn = false;
            Assert.False(rule.IsCommandAvailable(withModel, new CategorySet()));
            user.LoggedIn = true;
            Assert.False(rule.IsCommandAvailable(without, new CategorySet()));
            Assert.True(rule.IsCommandAvailable(withModel, new CategorySet()));
            user.m_UploadStatus = UploadController.UploadStatus.UPLOADING;
            Assert.False(rule.IsCommandAvailable(withModel, new CategorySet()));
        }
        finally
        {
            // The login flag read at the start is restored, and the upload status goes back to
            // IDLE, the same value FlowTests resets it to.
            user.LoggedIn = loggedIn;
            user.m_UploadStatus = UploadController.UploadStatus.IDLE;
        }
    }
}
