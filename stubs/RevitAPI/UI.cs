// Stand-in for Revit's UI API (Autodesk.Revit.UI): Revit is a CAD host program that cannot be had
// here. Only the members the add-in calls, with plain in-memory behaviour. The application records
// what an add-in registers; the members marked "stand-in" let a host example or a test play Revit's
// part: open a model, and run the raised external events as Revit does when it is idle.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public sealed class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) => Application = application;
        public UIApplication Application { get; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest
    {
        Accepted,
        Pending,
        Denied,
        TimedOut
    }

    public sealed class ExternalEvent : IDisposable
    {
        private static readonly object Gate = new();
        private static readonly List<ExternalEvent> Raised = new();
        private readonly IExternalEventHandler _handler;
        private bool _pending;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

        /// <summary>
        /// Queues the handler for the next idle time. A raise while it is already queued answers
        /// Pending; a disposed event answers Denied.
        /// </summary>
        public ExternalEventRequest Raise()
        {
            lock (Gate)
            {
                if (_disposed) return ExternalEventRequest.Denied;
                if (_pending) return ExternalEventRequest.Pending;
                _pending = true;
                Raised.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (Gate)
            {
                _disposed = true;
                _pending = false;
                Raised.Remove(this);
            }
        }

        /// <summary>Runs the handlers raised so far; one raised while running waits for the next idle.</summary>
        internal static int RunRaised(UIApplication app)
        {
            ExternalEvent[] batch;
            lock (Gate)
            {
                batch = Raised.ToArray();
                Raised.Clear();
                foreach (var raised in batch) raised._pending = false;
            }

            foreach (var raised in batch) raised._handler.Execute(app);
            return batch.Length;
        }
    }

    public sealed class UIApplication
    {
        internal Dictionary<DockablePaneId, DockablePane> Panes { get; } = new();

        public UIDocument? ActiveUIDocument { get; private set; }

        internal event EventHandler<ViewActivatedEventArgs>? ViewActivated;

        /// <summary>Stand-in: opens an in-memory model and makes it the active document.</summary>
        public UIDocument OpenAndActivateDocument(Document document)
        {
            ActiveUIDocument = new UIDocument(this, document);
            return ActiveUIDocument;
        }

        /// <summary>Stand-in: Revit is idle; the raised external events run. Returns how many ran.</summary>
        public int RunIdle() => ExternalEvent.RunRaised(this);

        public DockablePane GetDockablePane(DockablePaneId id)
            => Panes.TryGetValue(id, out var pane) ? pane : throw new InvalidOperationException("The dockable pane is not registered.");

        internal void OnViewActivated(ViewActivatedEventArgs args) => ViewActivated?.Invoke(this, args);
    }

    public sealed class UIControlledApplication
    {
        private readonly UIApplication _uiApplication;

        /// <summary>Stand-in: the host hands the add-in its version and UI application.</summary>
        public UIControlledApplication(ControlledApplication controlledApplication, UIApplication uiApplication)
        {
            ControlledApplication = controlledApplication;
            _uiApplication = uiApplication;
        }

        public ControlledApplication ControlledApplication { get; }

        /// <summary>Stand-in: what the add-in registered.</summary>
        public IList<RibbonPanel> RibbonPanels { get; } = new List<RibbonPanel>();
        public IDictionary<string, IContextMenuCreator> ContextMenus { get; } = new Dictionary<string, IContextMenuCreator>();
        public IReadOnlyCollection<DockablePane> DockablePanes => _uiApplication.Panes.Values;

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add => _uiApplication.ViewActivated += value;
            remove => _uiApplication.ViewActivated -= value;
        }

        /// <summary>
        /// A second panel with the same name is accepted here and added again, where Revit refuses
        /// it.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            RibbonPanels.Add(panel);
            return panel;
        }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
            => _uiApplication.Panes.Add(id, new DockablePane(id, title, provider));

        public void RegisterContextMenu(string menuName, IContextMenuCreator creator) => ContextMenus.Add(menuName, creator);
    }

    public sealed class UIDocument
    {
        private readonly UIApplication _application;
        private readonly List<UIView> _openViews = new();

        internal UIDocument(UIApplication application, Document document)
        {
            _application = application;
            Document = document;
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; } = new();

        /// <summary>Setting it opens the view in a window and raises ViewActivated.</summary>
        public View ActiveView
        {
            get => Document.ActiveView ?? throw new InvalidOperationException("No view is active.");
            set
            {
                Document.ActiveView = value;
                if (!_openViews.Any(open => open.ViewId == value.Id)) _openViews.Add(new UIView(value.Id));
                _application.OnViewActivated(new ViewActivatedEventArgs(Document));
            }
        }

        public IList<UIView> GetOpenUIViews() => _openViews.ToList();

        /// <summary>
        /// Both overloads do nothing here; Revit's ShowElements zooms a view to fit the given
        /// elements.
        /// </summary>
        public void ShowElements(ElementId elementId)
        {
        }

        public void ShowElements(ICollection<ElementId> elementIds)
        {
        }
    }

    public sealed class UIView
    {
        private IList<XYZ> _zoomCorners = new List<XYZ> { new(-50, -50, 0), new(50, 50, 0) };

        internal UIView(ElementId viewId) => ViewId = viewId;

        public ElementId ViewId { get; }

        /// <summary>
        /// A fixed 1280 by 720 rectangle for every view; Revit reports the view window's actual
        /// screen rectangle.
        /// </summary>
        public Rectangle GetWindowRectangle() => new(0, 0, 1280, 720);
        public IList<XYZ> GetZoomCorners() => _zoomCorners.ToList();
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) => _zoomCorners = new List<XYZ> { viewCorner1, viewCorner2 };
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) => Name = name;
        public string Name { get; }
    }

    public sealed class PushButtonData : RibbonItemData
    {
        /// <summary>
        /// assemblyName is dropped; Revit's PushButtonData keeps it to load the command class.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            ClassName = className;
        }

        public string Text { get; }
        public string ClassName { get; }
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(string name, string itemText)
        {
            Name = name;
            ItemText = itemText;
        }

        public string Name { get; }
        public string ItemText { get; set; }
    }

    public sealed class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name, data.Text) => ClassName = data.ClassName;
        public string ClassName { get; }
    }

    public sealed class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new();

        internal RibbonPanel(string name) => Name = name;

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // The cast accepts only PushButtonData, so any other item data throws
            // InvalidCastException. Revit adds other kinds of ribbon items too.
            var item = new PushButton((PushButtonData)itemData);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public interface IContextMenuCreator
    {
        void BuildContextMenu(ContextMenu menu);
    }

    public abstract class ContextMenuItem
    {
    }

    public sealed class CommandMenuItem : ContextMenuItem
    {
        public CommandMenuItem(string name, string commandClassName, string assemblyPath)
        {
            Name = name;
            CommandClassName = commandClassName;
            AssemblyPath = assemblyPath;
        }

        public string Name { get; }
        public string CommandClassName { get; }
        public string AssemblyPath { get; }
        public string AvailabilityClassName { get; private set; } = string.Empty;

        public void SetAvailabilityClassName(string availabilityClassName) => AvailabilityClassName = availabilityClassName;
    }

    public sealed class ContextMenu
    {
        /// <summary>Stand-in: the items the creator added.</summary>
        public IList<ContextMenuItem> Items { get; } = new List<ContextMenuItem>();

        public void AddItem(ContextMenuItem item) => Items.Add(item);
    }

    public sealed class DockablePaneId : IEquatable<DockablePaneId>
    {
        public DockablePaneId(Guid guid) => Guid = guid;
        public Guid Guid { get; }

        public bool Equals(DockablePaneId? other) => other is not null && other.Guid == Guid;
        public override bool Equals(object? obj) => Equals(obj as DockablePaneId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public static class DockablePanes
    {
        public static class BuiltInDockablePanes
        {
            public static readonly DockablePaneId ProjectBrowser = new(new Guid("5f3c6c1e-0d8a-4b6e-9a51-2e7d4c9b8a10"));
        }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public enum DockPosition
    {
        Floating,
        Left,
        Right,
        Top,
        Bottom,
        Tabbed
    }

    public sealed class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
        public DockablePaneId? TabBehind { get; set; }
    }

    public sealed class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement? FrameworkElement { get; set; }
        public DockablePaneState? InitialState { get; set; }
    }

    public sealed class DockablePane
    {
        internal DockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            Id = id;
            Title = title;
            Provider = provider;
        }

        public DockablePaneId Id { get; }
        public string Title { get; }

        /// <summary>Stand-in: the provider the add-in registered.</summary>
        public IDockablePaneProvider Provider { get; }

        /// <summary>
        /// Does nothing here; Revit shows the pane.
        /// </summary>
        public void Show()
        {
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public sealed class Selection
    {
        private List<ElementId> _ids = new();

        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();
    }
}

namespace Autodesk.Revit.UI.Events
{
    /// <summary>
    /// Carries only the document; Revit's arguments also give the current and previous active
    /// views.
    /// </summary>
    public sealed class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Document document) => Document = document;

        public Document Document { get; }
    }
}
