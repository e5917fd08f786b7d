// Tests of the add-in's account and upload flows (login, Google login, upload, VR code, update) through its
// own requests, socket and window-free handlers, against the stand-in server the tests start (TestServer) and
// its shipped data file (almevo-data.json: ann@site.example/secret, org 7 with projects Tower (12, 1 model)
// and Depot (13, at the limit of 3)). They share UserData.Instance, so they run in the "Add-in state" collection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brironex.Almevo;
using Brironex.Almevo.Commands;
using Brironex.Almevo.Controller;
using Brironex.Almevo.ExternalEvents;
using Brironex.Almevo.Network;
using Brironex.Almevo.Optimize;
using Brironex.Almevo.Update;
using Brironex.Almevo.User;
using Brironex.Almevo.WebData;
using Brironex.Almevo.WebRequest;
using Brironex.Almevo.WebResponse;
using Brironex.Tests;
using Brironex.Upload;
using Newtonsoft.Json;
using Xunit;

[Collection("Add-in state")]
public class FlowTests : IDisposable
{
    readonly string settings = File.Exists(Utils.GetSettingsPath()) ? File.ReadAllText(Utils.GetSettingsPath()) : null;
    readonly UserData user;

    public FlowTests()
    {
        TestServer.Ensure();
        user = UserData.Instance;
        // The host has loaded the add-in (analytics read the host's version from App.Instance).
        if (App.Instance == null) App._app = new App { revitVersion = "Autodesk Revit 2020" };
    }

    // A login writes the settings file (/usersettings.json under Mono): keep what was there.
    public void Dispose()
    {
        if (settings == null) File.Delete(Utils.GetSettingsPath()); else File.WriteAllText(Utils.GetSettingsPath(), settings);
        user.m_SelectedProject = null;
        user.m_UploadStatus = UploadController.UploadStatus.IDLE;
    }

    // Runs a request as the add-in does and waits for its callback: (true, reply) or (false, default).
    static (bool Ok, T Reply) Run<R, T>(BaseGetRequest<R, T> request) where T : new()
    {
        var done = new ManualResetEvent(false);
        (bool, T) result = (false, default(T));
        request.OnRequestComplete += reply => { result = (true, reply); done.Set(); };
        request.OnReqestError += message => done.Set();
        request.Execute();
        Assert.True(done.WaitOne(10000), "no answer from the server");
        return result;
    }

    // As LoginController.Login: the CSRF token and session first, then the sign-in.
    static (bool Ok, LoginResponse Reply) Login(string password)
    {
        Assert.True(Run(new CSRFRequest()).Ok);
        return Run(new LoginRequest("ann@site.example", password));
    }

    void LoadOrgs()
    {
        var done = new ManualResetEvent(false);
        user.GetOrganzationData(r => done.Set());
        Assert.True(done.WaitOne(10000));
    }

    static string NewModel(string folder)
    {
        string file = Path.Combine(folder, "house" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, @"{ 'activeView': 1, 'views': [ { 'id': 1, 'name': '{3D}', 'is3D': true }, { 'id': 2, 'name': 'Almevo', 'is3D': true } ],
          'elements': [ { 'id': 100, 'name': 'Floor', 'meshes': [ { 'points': [[0,0,0],[1,0,0],[0,1,0]], 'facets': [[0,1,2]] } ] } ] }");
        return file;
    }

    static UIApplication Open(string model)
    {
        var app = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        app.OpenAndActivateDocument(model);
        return app;
    }

    // The host stand-in queues raised external events (ExternalEvent.pending); take them without running
    // them, as the next handlers open windows.
    static List<IExternalEventHandler> TakeRaised()
    {
        var pending = (IList)typeof(ExternalEvent).GetField("pending", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var handler = typeof(ExternalEvent).GetField("handler", BindingFlags.NonPublic | BindingFlags.Instance);
        lock (pending)
        {
            var raised = pending.Cast<object>().Select(e => (IExternalEventHandler)handler.GetValue(e)).ToList();
            pending.Clear();
            return raised;
        }
    }

    // MultipartUpload runs on its own and deletes the local file when done; then the stored copy is found.
    static string WaitStored(string local)
    {
        for (int i = 0; i < 100 && File.Exists(local); i++) Thread.Sleep(100);
        Assert.False(File.Exists(local));
        string name = Path.GetFileName(local.Replace('\\', '/'));
        return Directory.EnumerateFiles(TestServer.Storage, "*", SearchOption.AllDirectories).Single(f => f.Replace('\\', '/').EndsWith("/" + name));
    }

    [Fact]
    public void EmailLoginFillsUserDataAndKeepsTheServerSession()
    {
        var (ok, reply) = Login("secret");
        Assert.True(ok);
        Assert.Equal((42L, "Ann Architect", reply.AuthKey), (user.m_UserID, user.Name, user.m_ApiToken));
        Assert.True(user.LoggedIn);
        Assert.StartsWith("42_", user.Session_ID);
        Assert.Equal((1, "studio"), (reply.Verified, reply.PlanName));
        // The sign-in rests on the session cookie CSRFRequest kept: another session is refused.
        string session = user.m_LaravelSession;
        Assert.False(string.IsNullOrEmpty(session));
        user.m_LaravelSession = "other";
        Assert.False(Run(new LoginRequest("ann@site.example", "secret")).Ok);
        user.m_LaravelSession = session;
        Assert.True(Run(new LoginRequest("ann@site.example", "secret")).Ok);
    }

    // The login button is available without a document; logged in, it logs out. The ribbon image swap
    // that follows needs the add-in's ribbon and WPF, which do not run here.
    [Fact]
    public void LoginLogoutCommandLogsOutWithoutAnOpenDocument()
    {
        user.LoggedIn = true;
        var app = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        Record.Exception(() => app.RunCommand(typeof(App).Assembly.Location, typeof(LoginLogoutCmd).FullName, typeof(LoginCommandAvaliablity).FullName));
        Assert.False(user.LoggedIn);
        Assert.False(new UserData().LoggedIn);
    }

    // The start-up's reachability check walks its URLs in order; a later check walks them again.
    [Fact]
    public void ReachabilityCheckWalksItsUrlsAgainOnTheNextCheck()
    {
        string path = "/reach-" + Guid.NewGuid().ToString("N");
        int[] hits = new int[2];
        Func<System.Net.HttpListenerContext, bool> route = ctx =>
        {
            int i = ctx.Request.Url.AbsolutePath == path + "0" ? 0 : ctx.Request.Url.AbsolutePath == path + "1" ? 1 : -1;
            if (i >= 0) Interlocked.Increment(ref hits[i]);
            return i >= 0;
        };
        var manager = NetworkManager.Instance();
        var urls = typeof(NetworkManager).GetField("urls", BindingFlags.NonPublic | BindingFlags.Instance);
        var index = typeof(NetworkManager).GetField("urlIndex", BindingFlags.NonPublic | BindingFlags.Instance);
        object saved = urls.GetValue(manager);
        AlmevoServer.Server.Routes.Add(route);
        try
        {
            string server = "http://127.0.0.1:" + TestServer.Port;
            urls.SetValue(manager, new List<string> { server + path + "0", server + path + "1" });
            manager.CheckUrl();
            // The second URL is asked for once the first completed; the walk ends when it completes too.
            for (int i = 0; i < 100 && (hits[1] == 0 || (int)index.GetValue(manager) != 0); i++) Thread.Sleep(100);
            Assert.Equal(0, (int)index.GetValue(manager));
            manager.CheckUrl();
            for (int i = 0; i < 100 && hits[1] < 2; i++) Thread.Sleep(100);
            Assert.Equal(new[] { 2, 2 }, hits);
        }
        finally
        {
            AlmevoServer.Server.Routes.Remove(route);
            urls.SetValue(manager, saved);
        }
    }

    [Fact]
    public void WrongPasswordEndsInTheErrorCallback()
    {
        Assert.False(Login("wrong").Ok);
    }

    // As GoogleLoginController.LoginUsingAccessCode: the service exchanges the code for its user; the login
    // type is Google and, with no password, the login is not kept for a restart.
    [Fact]
    public void GoogleCodeExchangeLogsInTheCodesUser()
    {
        Assert.True(Run(new CSRFRequest()).Ok);
        Assert.False(Run(new GoogleLoginRequest("unknown-code", "http://127.0.0.1:1/", "verifier")).Ok);
        Assert.True(Run(new GoogleLoginRequest("google-code-ann", "http://127.0.0.1:1/", "verifier")).Ok);
        Assert.Equal(("ann@site.example", LoginController.LoginType.GOOGLE), (user.m_Email, user.m_loginType));
        Assert.True(user.LoggedIn);
        Assert.False(new UserData().LoggedIn);
    }

    [Fact]
    public void OrganisationsLoad()
    {
        Assert.True(Login("secret").Ok);
        user.Orgs = new List<Org>();
        LoadOrgs();
        Assert.Equal(new[] { "Site Works", "Planning Office" }, user.Orgs.Select(o => o.Name));
        var org = user.GetSelectedOrg();
        Assert.Equal((7L, "482913", "admin"), (org.OrgId, org.AccessCode, org.Role));
        Assert.Equal(new[] { "Tower", "Depot" }, org.Projects.Select(p => p.Name));
        Assert.Equal(3, org.Projects[1].Models.Count);
    }

    [Fact]
    public void CanUploadIsRefusedAtTheLimit()
    {
        Assert.True(Login("secret").Ok);
        LoadOrgs();
        var org = user.GetSelectedOrg();
        user.m_SelectedProject = org.Projects.Single(p => p.Name == "Depot");
        var (ok, reply) = Run(new CanUploadRequest());
        Assert.True(ok);
        Assert.False(reply.IsAllowed);
        Assert.Contains("3 models", reply.Message);
        // The token goes as a parameter: the path that is logged does not hold it.
        Assert.DoesNotContain(user.m_ApiToken, new CanUploadRequest().GetRelativeURI());
        user.m_SelectedProject = org.Projects.Single(p => p.Name == "Tower");
        Assert.True(Run(new CanUploadRequest()).Reply.IsAllowed);
    }

    [Fact]
    public void VersionCheckStoresTheServiceVersions()
    {
        user.m_LatestVersion = user.m_MinVersion = null;
        try
        {
            VersionManager.Instance().CheckForUpdates();
            for (int i = 0; i < 100 && user.m_MinVersion == null; i++) Thread.Sleep(100);
            Assert.Equal((new Version("1.0.0.0"), new Version("1.0")), (user.m_LatestVersion, user.m_MinVersion));
            Assert.Contains(TakeRaised(), h => h is UpdateVersionEventHandler);
        }
        finally
        {
            user.m_LatestVersion = user.m_MinVersion = null;
        }
    }

    // As OptimizeModelEventHandler does, without its window: the request, polling, the socket, then the model record.
    [Fact]
    public void OptimisedUploadSucceedsByPollingAndSocketThenTheModelIsAdded()
    {
        Assert.True(Login("secret").Ok);
        LoadOrgs();
        user.m_SelectedProject = user.GetSelectedOrg().Projects.Single(p => p.Name == "Tower");
        Document doc = Open(NewModel(TestServer.Root)).ActiveUIDocument.Document;
        string name = Utils.GetFileName(doc.PathName), objPath = name + "/" + name + ".obj";
        string zip = Path.Combine(TestServer.Root, name + "-" + Utils.GetCurrentTimestamp() + ".zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry(objPath).Open()))
            writer.Write("v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
        Assert.True(new AlmevoUploadManager().Upload(zip));

        string requestId = user.m_UserID + "_" + Guid.NewGuid().ToString("N");
        string socketStatus = null;
        var socketDone = new ManualResetEvent(false);
        var socket = new OptimizeWebSocket();
        socket.RegisterOpen((s, e) => socket.Send("{\"src\":\"revit\",\"request_id\":\"" + requestId + "\"}"));
        socket.RegisterMessage((s, e) =>
        {
            var data = JsonConvert.DeserializeObject<OptimizeModelSocketData>(e.Data);
            if (data.Type == "response") { socketStatus = data.ResponseStatus; socketDone.Set(); }
        });
        socket.Connect();
        Assert.True(Run(new OptimizeRequest(Path.GetFileName(zip), objPath, requestId)).Ok);

        string status = "Processing";
        for (int i = 0; i < 50 && status == "Processing"; i++, Thread.Sleep(200))
            status = Run(new OptimizePollRequest(requestId)).Reply.Status;
        Assert.Equal("Success", status);
        Assert.True(socketDone.WaitOne(10000));
        Assert.Equal("Success", socketStatus);
        socket.Close();

        var model = new ModelData(user.GetProjectID(), AlmevoUploadManager.ORIGINAL_FILE_DIRECTORY + Path.GetFileName(zip),
            new FileInfo(zip).Length, "revit", 1, 1, objPath, user.ThumbnailName, doc);
        var (ok, created) = Run(new ModelCreateRequest(model));
        Assert.True(ok);
        LoadOrgs();
        Assert.Contains(user.GetSelectedOrg().Projects.Single(p => p.Name == "Tower").Models, m => m.Id == created.Id && m.Name == name);
    }

    // The job fails when the zip lacks the model, and StopOptimizationRequest reaches the optimiser and cancels.
    [Fact]
    public void OptimisationFailsWithoutTheModelAndStopCancels()
    {
        string zip = Path.Combine(TestServer.Root, "empty" + Guid.NewGuid().ToString("N") + ".zip");
        Directory.CreateDirectory(TestServer.Root);
        ZipFile.Open(zip, ZipArchiveMode.Create).Dispose();
        Assert.True(new AlmevoUploadManager().Upload(zip));
        string failing = "f" + Guid.NewGuid().ToString("N"), stopped = "s" + Guid.NewGuid().ToString("N");
        Assert.True(Run(new OptimizeRequest(Path.GetFileName(zip), "house/house.obj", failing)).Ok);
        Assert.True(Run(new OptimizeRequest(Path.GetFileName(zip), "house/house.obj", stopped)).Ok);
        Assert.True(Run(new StopOptimizationRequest(stopped)).Ok);

        string status = "Processing";
        for (int i = 0; i < 50 && status == "Processing"; i++, Thread.Sleep(200))
            status = Run(new OptimizePollRequest(failing)).Reply.Status;
        Assert.Equal("Failure", status);
        Assert.Equal("Cancelled", Run(new OptimizePollRequest(stopped)).Reply.Status);
    }

    // Execute begins by making the next handler, UploadEventHandler, whose window fields Mono cannot load:
    // the view step it runs in its transaction is run here in one.
    [Fact]
    public void CreateDefault3dViewMakesTheExportView()
    {
        string model = NewModel(TestServer.Root);
        File.WriteAllText(model, File.ReadAllText(model).Replace("'Almevo'", "'Plan'"));
        Document doc = Open(model).ActiveUIDocument.Document;
        var handler = new CreateDefault3dViewEventHandler();
        typeof(CreateDefault3dViewEventHandler).GetField("document", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(handler, doc);
        using (var t = new Transaction(doc, "Create default view"))
        {
            t.Start();
            typeof(CreateDefault3dViewEventHandler).GetMethod("CheckAndCreateDefaultView", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(handler, null);
            t.Commit();
        }
        var view = Utils.GetDefault3DView(doc);
        Assert.False(view.IsTemplate);
        Assert.Equal(3, Utils.GetAll3DViews(doc).Count);
    }

    // The first upload on a machine: nothing has made the export folder before the thumbnail export.
    [Fact]
    public void ExportThumbnailOnAFreshMachineGivesTheRecordItsThumbnail()
    {
        TakeRaised();
        if (Directory.Exists(Utils.GetExportDirectory())) Directory.Delete(Utils.GetExportDirectory(), true);
        UIApplication app = Open(NewModel(TestServer.Root));
        user.ThumbnailName = null;
        user.m_SelectedViews = new List<string> { "{3D}" };

        new ExportThumbnailEventHandler().Execute(app);
        Assert.StartsWith(AlmevoUploadManager.ORIGINAL_FILE_DIRECTORY, user.ThumbnailName);
        string thumbnail = Utils.GetExportDirectory() + "\\" + user.ThumbnailName.Substring(AlmevoUploadManager.ORIGINAL_FILE_DIRECTORY.Length);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(WaitStored(thumbnail)).Take(4));
        Assert.Contains(TakeRaised(), h => h is CreateDefault3dViewEventHandler);
    }

    [Fact]
    public void ExportViewThumbnailUploadsTheChosenViewsAndCleansUp()
    {
        TakeRaised();
        Utils.CreateExportDirectory();
        UIApplication app = Open(NewModel(TestServer.Root));
        Document doc = app.ActiveUIDocument.Document;
        user.uploadStartTime = Utils.GetCurrentTimestamp() * 1000 + new Random().Next(1000);
        user.m_SelectedViews = new List<string> { "{3D}" };

        new ExportViewThumbnailEventHandler().Execute(app);
        var view = Utils.Find3DView(doc, "{3D}");
        string thumbnail = Utils.GetExportDirectory() + "\\" + user.uploadStartTime + ImageExportOptions.GetFileName(doc, view.Id) + ".png";
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(WaitStored(thumbnail)).Take(4));
        Assert.Empty(user.m_SelectedViews);
        Assert.Null(Utils.GetDefault3DView(doc));
        Assert.Contains(TakeRaised(), h => h is UploadModelEventHandler);
    }

    [Fact]
    public void UploadModelZipsTheModelFileAndUploadsIt()
    {
        Utils.CreateExportDirectory();
        string model = NewModel(TestServer.Root);
        UIApplication app = Open(model);

        new UploadModelEventHandler().Execute(app);
        string stored = WaitStored(Utils.GetExportPath(model) + ".zip");
        using (var archive = ZipFile.OpenRead(stored))
        using (var reader = new StreamReader(archive.Entries.Single().Open()))
        {
            Assert.Equal(Path.GetFileName(model), archive.Entries.Single().FullName);
            Assert.Equal(File.ReadAllText(model), reader.ReadToEnd());
        }
    }
}
