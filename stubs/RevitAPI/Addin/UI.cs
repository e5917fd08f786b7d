// Stand-in for the host's UI API (Autodesk.Revit.UI) as an add-in meets it: the application and its
// start-up (ribbon tabs, panels and buttons), commands and their availability, external events,
// posted commands, view changes, task dialogs and the Idling and ViewActivating events.
// The host's own part is here too: UIApplication loads add-ins from an .addin manifest, runs a
// command by class name, and Idle() is the host taking control back: it makes the requested view
// changes, runs the posted command and the raised external events, then raises Idling. Nothing
// requested or raised runs before that.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class ControlledApplication
    {
        public string VersionName => "Autodesk Revit 2020";
        public string VersionNumber => "2020";
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs { }

    public partial class ViewActivatingEventArgs : EventArgs
    {
        internal ViewActivatingEventArgs(View current) { CurrentActiveView = current; }
        public View CurrentActiveView { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        public Document Document => doc;
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }
    public enum ContextualHelpType { Url, ChmFile, ContextId }
    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }
    public enum TaskDialogResult { None, Ok, Cancel, Close }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }
    public enum PostableCommand { DefaultThreeDView, CreatePerspectiveView }

    public partial interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public partial interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public partial interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public partial interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public partial class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    /// <summary>
    /// A handler the add-in asks the host to run. Raise only queues it (once, however often it is
    /// raised before it runs); the host runs it with its UIApplication when it next takes control.
    /// </summary>
    public partial class ExternalEvent
    {
        internal static readonly List<ExternalEvent> pending = new List<ExternalEvent>();
        internal readonly IExternalEventHandler handler;
        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new ExternalEvent(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentException("handler is null"));

        public ExternalEventRequest Raise()
        {
            lock (pending)
            {
                if (pending.Contains(this)) return ExternalEventRequest.Pending;
                pending.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }
    }

    public partial class RevitCommandId
    {
        RevitCommandId(PostableCommand command) { Command = command; }
        internal PostableCommand Command { get; }
        public string Name => "ID_" + Command.ToString().ToUpperInvariant();
        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) => new RevitCommandId(postableCommand);
    }

    public partial class UIDocument
    {
        internal static readonly List<Action> requests = new List<Action>();

        /// <summary>Asks the host to make a view of this document active; it does so when it next takes control.</summary>
        public void RequestViewChange(View view)
        {
            if (view == null || view.Document != Document) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not in this document.");
            lock (requests) requests.Add(() => UIApplication.ActivateView(Document, view));
        }

        /// <summary>Zooms the active view to the element; there is no viewport here to zoom.</summary>
        public void ShowElements(Element element)
        {
            if (element == null || element.Document != Document) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in this document.");
        }
    }

    /// <summary>The running host as the add-in sees it, and the host's own loop (see the top of the file).</summary>
    public partial class UIApplication
    {
        static event EventHandler<ViewActivatingEventArgs> viewActivating;
        static RevitCommandId posted;
        UIDocument active;

        public UIApplication(Application application) { Application = application; }

        public Application Application { get; }
        public UIDocument ActiveUIDocument => active;
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatingEventArgs> ViewActivating { add => viewActivating += value; remove => viewActivating -= value; }

        /// <summary>Opens a model file, as the host does, and makes it the active document.</summary>
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            Document doc = Application.OpenDocumentFile(fileName);
            doc.AddHostParts();
            return active = new UIDocument(doc);
        }

        public bool CanPostCommand(RevitCommandId commandId) => active != null;

        /// <summary>Runs the command when the host next takes control; only one command can wait.</summary>
        public void PostCommand(RevitCommandId commandId)
        {
            lock (UIDocument.requests)
            {
                if (posted != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A command is already posted.");
                posted = commandId;
            }
        }

        internal static void ActivateView(Document doc, View view)
        {
            viewActivating?.Invoke(null, new ViewActivatingEventArgs(doc.ActiveView));
            doc.ActiveView = view;
        }

        /// <summary>The host takes control: view changes, the posted command, raised external events, then Idling. Returns how many ran.</summary>
        public int Idle()
        {
            List<Action> changes;
            RevitCommandId command;
            List<ExternalEvent> events;
            lock (UIDocument.requests) { changes = UIDocument.requests.ToList(); UIDocument.requests.Clear(); command = posted; posted = null; }
            lock (ExternalEvent.pending) { events = ExternalEvent.pending.ToList(); ExternalEvent.pending.Clear(); }
            changes.ForEach(c => c());
            if (command != null) RunPostedCommand(command.Command);
            events.ForEach(e => e.handler.Execute(this));
            Idling?.Invoke(this, new IdlingEventArgs());
            return changes.Count + events.Count + (command != null ? 1 : 0);
        }

        /// <summary>The host's own 3D view commands: a new perspective view, or the default "{3D}" view; either becomes active.</summary>
        void RunPostedCommand(PostableCommand command)
        {
            Document doc = active.Document;
            View3D view = command == PostableCommand.DefaultThreeDView
                ? doc.elements.Values.OfType<View3D>().FirstOrDefault(v => v.Name == "{3D}" && !v.IsTemplate) : null;
            if (view == null)
            {
                var type = doc.elements.Values.OfType<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                using (var t = new Transaction(doc, command.ToString()))
                {
                    t.Start();
                    view = command == PostableCommand.CreatePerspectiveView ? View3D.CreatePerspective(doc, type.Id) : View3D.CreateIsometric(doc, type.Id);
                    if (command == PostableCommand.DefaultThreeDView) view.Name = "{3D}";
                    t.Commit();
                }
            }
            ActivateView(doc, view);
        }

        /// <summary>Runs an add-in command by class name, as a ribbon button does; Cancelled when its availability class says no.</summary>
        public Result RunCommand(string assemblyPath, string className, string availabilityClassName = null)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            if (!string.IsNullOrEmpty(availabilityClassName)
                && !((IExternalCommandAvailability)Activator.CreateInstance(assembly.GetType(availabilityClassName, true), true)).IsCommandAvailable(this, new CategorySet()))
                return Result.Cancelled;
            var cmd = (IExternalCommand)Activator.CreateInstance(assembly.GetType(className, true), true);
            string message = "";
            return cmd.Execute(new ExternalCommandData(this), ref message, new ElementSet());
        }

        /// <summary>Starts the applications an .addin manifest registers (Assembly relative to the manifest).</summary>
        public UIControlledApplication LoadAddIns(string manifestPath)
        {
            var controlled = new UIControlledApplication(this);
            foreach (var addIn in XDocument.Load(manifestPath).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
            {
                string path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath)), (string)addIn.Element("Assembly"));
                var app = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(path).GetType((string)addIn.Element("FullClassName"), true));
                if (app.OnStartup(controlled) != Result.Succeeded) throw new InvalidOperationException("The add-in did not start: " + addIn.Element("Name")?.Value);
            }
            return controlled;
        }
    }

    /// <summary>What an application gets at start-up: the host's version, the ribbon and the view events.</summary>
    public partial class UIControlledApplication
    {
        readonly UIApplication host;
        readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();
        internal UIControlledApplication(UIApplication host) { this.host = host; }

        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();
        public event EventHandler<ViewActivatingEventArgs> ViewActivating { add => host.ViewActivating += value; remove => host.ViewActivating -= value; }

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.ContainsKey(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab already exists: " + tabName);
            tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!tabs.TryGetValue(tabName, out var panels)) throw new Autodesk.Revit.Exceptions.ArgumentException("No such tab: " + tabName);
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
    }

    public partial class RibbonPanel
    {
        readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var data = (PushButtonData)itemData;
            if (items.Any(i => i.Name == data.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already used in the panel: " + data.Name);
            var button = new PushButton(data);
            items.Add(button);
            return button;
        }

        public void AddSeparator() { }
    }

    public abstract partial class RibbonItemData
    {
        public string Name { get; protected set; }
        public string Text { get; set; }
    }

    public partial class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public partial class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
    }

    /// <summary>A ribbon button; LargeImage holds the image the add-in gives it (a WPF image source there).</summary>
    public partial class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data)
        {
            Name = data.Name; ItemText = data.Text; AssemblyName = data.AssemblyName; ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
        public object LargeImage { get; set; }
        public void SetContextualHelp(ContextualHelp contextualHelp) { }
    }

    public partial class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { }
    }

    /// <summary>A message to the user; there is no screen here, so Show writes it to the console.</summary>
    public partial class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogIcon MainIcon { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public TaskDialogResult Show()
        {
            string text = Title + ": " + MainInstruction + (string.IsNullOrEmpty(MainContent) ? "" : " " + MainContent);
            Console.WriteLine(text);
            return TaskDialogResult.Close;
        }
    }
}
