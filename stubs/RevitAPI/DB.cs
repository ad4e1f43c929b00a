// Stand-in for Revit's database API (Autodesk.Revit.DB): Revit is a CAD host program that cannot be
// had here. Only the members the add-in calls, with plain in-memory behaviour; the members marked
// "stand-in" let a host example or a test build a model, as opening a file does in Revit.
namespace Autodesk.Revit.DB
{
    public sealed class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new(-1);

        public ElementId(long value) => Value = value;

        public long Value { get; }

        public bool Equals(ElementId? other) => other is not null && other.Value == Value;
        public override bool Equals(object? obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId? left, ElementId? right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(ElementId? left, ElementId? right) => !(left == right);
    }

    public enum CategoryType
    {
        Model,
        Annotation,
        Internal
    }

    public sealed class Category
    {
        /// <summary>Stand-in: Revit owns its categories.</summary>
        public Category(string name, CategoryType categoryType = CategoryType.Model)
        {
            Name = name;
            CategoryType = categoryType;
        }

        public string Name { get; }
        public CategoryType CategoryType { get; }
    }

    public class Element
    {
        /// <summary>Stand-in: an element joins a model through <see cref="Document.Add{T}"/>.</summary>
        public Element(string name, Category? category = null)
        {
            Name = name;
            Category = category;
        }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = string.Empty;
        public virtual string Name { get; set; }
        public Category? Category { get; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetTypeId() => TypeId;
    }

    public class ElementType : Element
    {
        public ElementType(string name, Category? category = null) : base(name, category) { }
    }

    public sealed class Level : Element
    {
        public Level(string name) : base(name, new Category("Levels", CategoryType.Annotation)) { }
    }

    public sealed class ProjectInfo : Element
    {
        public ProjectInfo() : base("Project Information", new Category("Project Information", CategoryType.Internal)) { }
    }

    public sealed class ModelPath
    {
        internal ModelPath(string userVisiblePath) => UserVisiblePath = userVisiblePath;
        internal string UserVisiblePath { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new(path);
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.UserVisiblePath;
    }

    public sealed class FailureMessage
    {
        private readonly string _description;
        private ICollection<ElementId> _failingElements = new List<ElementId>();

        /// <summary>Stand-in: Revit builds its messages from a failure definition.</summary>
        public FailureMessage(string description) => _description = description;

        public string GetDescriptionText() => _description;
        public ICollection<ElementId> GetFailingElements() => _failingElements;
        /// <summary>
        /// The ids are copied to a new list, so later changes to the caller's collection do not
        /// reach the message.
        /// </summary>
        public FailureMessage SetFailingElements(ICollection<ElementId> ids)
        {
            _failingElements = ids.ToList();
            return this;
        }
    }

    public class Document
    {
        private readonly List<Element> _elements = new();
        private readonly List<FailureMessage> _warnings = new();
        private ModelPath? _centralPath;
        private long _nextId = 100;

        /// <summary>Stand-in: Revit opens documents from files.</summary>
        public Document(string title, string pathName = "")
        {
            Title = title;
            PathName = pathName;
        }

        public string Title { get; }
        public string PathName { get; }
        public bool IsWorkshared { get; set; }
        public bool IsDetached { get; set; }
        /// <summary>
        /// Null until a ProjectInfo is added through Add, whereas a Revit project document always
        /// has its project information.
        /// </summary>
        public ProjectInfo? ProjectInformation => _elements.OfType<ProjectInfo>().FirstOrDefault();
        public View? ActiveView { get; internal set; }

        internal IEnumerable<Element> Elements => _elements;

        /// <summary>Stand-in: gives the element its id and UniqueId in this model.</summary>
        public T Add<T>(T element) where T : Element
        {
            var id = _nextId++;
            element.Id = new ElementId(id);
            element.UniqueId = Guid.NewGuid().ToString() + "-" + id.ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
            _elements.Add(element);
            return element;
        }

        /// <summary>Stand-in: makes the document workshared with this central path (null: none).</summary>
        public void SetWorksharingCentralModelPath(string? userVisiblePath)
        {
            IsWorkshared = true;
            _centralPath = userVisiblePath is null ? null : ModelPathUtils.ConvertUserVisiblePathToModelPath(userVisiblePath);
        }

        public ModelPath? GetWorksharingCentralModelPath() => _centralPath;

        public Element? GetElement(ElementId id) => _elements.FirstOrDefault(element => element.Id == id);

        public Element? GetElement(string uniqueId) => _elements.FirstOrDefault(element => element.UniqueId == uniqueId);

        /// <summary>
        /// A posted message goes straight into the warning list, with no transaction and no failure
        /// processing, and nothing is returned; Revit's PostFailure returns a FailureMessageKey.
        /// </summary>
        public void PostFailure(FailureMessage message) => _warnings.Add(message);

        public IList<FailureMessage> GetWarnings() => _warnings.ToList();

        /// <summary>
        /// Renderer stand-in: writes a blank PNG per exported view, named as Revit does from the
        /// options' FilePath with the view's name appended.
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            var views = options.ExportRange == ExportRange.SetOfViews
                ? options.ViewIds.Select(GetElement).OfType<View>().ToList()
                : new List<View> { ActiveView ?? throw new InvalidOperationException("No active view to export.") };
            foreach (var view in views)
            {
                File.WriteAllBytes(options.FilePath + " - " + view.Name + ".png", BlankPng);
            }
        }

        private static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC");
    }

    public sealed class Transaction : IDisposable
    {
        /// <summary>
        /// Both arguments are ignored. Start and Commit only flip HasStarted and return nothing,
        /// and Dispose undoes no change. Revit's Start and Commit return a TransactionStatus, and
        /// disposing a started transaction there rolls it back.
        /// </summary>
        public Transaction(Document document, string name)
        {
        }

        public bool HasStarted { get; private set; }

        public void Start() => HasStarted = true;
        public void Commit() => HasStarted = false;
        public void Dispose() => HasStarted = false;
    }

    public sealed class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        /// <summary>
        /// The document's elements are copied when the collector is built, so elements added later
        /// are not seen. OfClass and WhereElementIsNotElementType then narrow that copy lazily.
        /// </summary>
        public FilteredElementCollector(Document document) => _elements = document.Elements.ToList();

        public FilteredElementCollector OfClass(Type type)
        {
            _elements = _elements.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _elements = _elements.Where(element => element is not ElementType);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class XYZ
    {
        public static XYZ Zero => new(0, 0, 0);

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class Transform
    {
        public static Transform Identity => new();

        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = new(1, 0, 0);
        public XYZ BasisY { get; set; } = new(0, 1, 0);
        public XYZ BasisZ { get; set; } = new(0, 0, 1);
    }

    public sealed class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public sealed class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }

    public sealed class Color
    {
        /// <summary>
        /// The channels are discarded; Revit's Color keeps them as Red, Green and Blue.
        /// </summary>
        public Color(byte red, byte green, byte blue)
        {
        }
    }

    public sealed class OverrideGraphicSettings
    {
        /// <summary>
        /// Each setter stores nothing and only returns the same object for chaining, so no override
        /// can be read back from it. Revit's OverrideGraphicSettings records each value.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLineColor(Color color) => this;
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) => this;
        public OverrideGraphicSettings SetCutLineColor(Color color) => this;
        public OverrideGraphicSettings SetCutLineWeight(int weight) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) => this;
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) => this;
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) => this;
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) => this;
    }

    public sealed class FillPattern
    {
        public FillPattern(bool isSolidFill) => IsSolidFill = isSolidFill;
        public bool IsSolidFill { get; }
    }

    public sealed class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;

        public FillPatternElement(string name, FillPattern pattern) : base(name) => _pattern = pattern;

        public FillPattern GetFillPattern() => _pattern;
    }

    public enum ViewType
    {
        FloorPlan,
        Section,
        ThreeD,
        Schedule
    }

    public enum ViewFamily
    {
        FloorPlan,
        Section,
        ThreeDimensional,
        Schedule
    }

    public enum TemporaryViewMode
    {
        TemporaryHideIsolate
    }

    public sealed class ViewFamilyType : ElementType
    {
        public ViewFamilyType(string name, ViewFamily viewFamily) : base(name) => ViewFamily = viewFamily;
        public ViewFamily ViewFamily { get; }
    }

    public class View : Element
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new();
        private List<ElementId>? _isolated;

        public View(string name, ViewType viewType) : base(name, new Category("Views", CategoryType.Internal)) => ViewType = viewType;

        public ViewType ViewType { get; }
        public bool IsTemplate { get; set; }
        public int Scale { get; set; } = 100;

        public bool AreGraphicsOverridesAllowed() => !IsTemplate && ViewType != ViewType.Schedule;
        public bool CanUseTemporaryVisibilityModes() => !IsTemplate && ViewType != ViewType.Schedule;

        public OverrideGraphicSettings GetElementOverrides(ElementId id)
            => _overrides.TryGetValue(id, out var settings) ? settings : new OverrideGraphicSettings();

        public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings) => _overrides[id] = settings;

        public void IsolateElementsTemporary(ICollection<ElementId> ids) => _isolated = ids.ToList();
        public bool IsTemporaryHideIsolateActive() => _isolated is not null;
        public void DisableTemporaryViewMode(TemporaryViewMode mode) => _isolated = null;
    }

    public sealed class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public sealed class View3D : View
    {
        private ViewOrientation3D _orientation = new(new XYZ(-10, -10, 10), new XYZ(0.4, 0.4, 0.8), new XYZ(0.6, 0.6, -0.6));
        private BoundingBoxXYZ _sectionBox = new();

        public View3D(string name, bool isPerspective = false) : base(name, ViewType.ThreeD) => IsPerspective = isPerspective;

        public bool IsPerspective { get; }
        public bool IsSectionBoxActive { get; set; }

        /// <summary>
        /// There is no check that the type is a three-dimensional view family type or that a
        /// transaction is open; Revit enforces both.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
            => document.Add(new View3D("{3D}") { TypeId = viewFamilyTypeId });

        public ViewOrientation3D GetOrientation() => _orientation;
        public void SetOrientation(ViewOrientation3D orientation) => _orientation = orientation;
        public BoundingBoxXYZ GetSectionBox() => _sectionBox;
        public void SetSectionBox(BoundingBoxXYZ box) => _sectionBox = box;
    }

    public enum SectionType
    {
        Header,
        Body
    }

    public sealed class TableSectionData
    {
        private readonly IReadOnlyList<string[]> _rows;

        internal TableSectionData(IReadOnlyList<string[]> rows) => _rows = rows;

        public int NumberOfRows => _rows.Count;
        public int NumberOfColumns => _rows.Count == 0 ? 0 : _rows.Max(row => row.Length);
        public string GetCellText(int row, int column) => column < _rows[row].Length ? _rows[row][column] : string.Empty;
    }

    public sealed class TableData
    {
        private readonly TableSectionData _body;

        internal TableData(TableSectionData body) => _body = body;

        public TableSectionData GetSectionData(SectionType sectionType)
            => sectionType == SectionType.Body ? _body : new TableSectionData(Array.Empty<string[]>());
    }

    public sealed class ViewSchedule : View
    {
        private readonly TableData _tableData;

        /// <summary>Stand-in: Revit fills a schedule's body from the model.</summary>
        public ViewSchedule(string name, IReadOnlyList<string[]> bodyRows) : base(name, ViewType.Schedule)
            => _tableData = new TableData(new TableSectionData(bodyRows));

        public TableData GetTableData() => _tableData;
    }

    public enum ExportRange
    {
        VisibleRegionOfCurrentView,
        CurrentView,
        SetOfViews
    }

    public enum ImageFileType
    {
        BMP,
        JPEGLossless,
        PNG
    }

    public enum ImageResolution
    {
        DPI_72,
        DPI_150,
        DPI_300,
        DPI_600
    }

    public enum ZoomFitType
    {
        FitToPage,
        Zoom
    }

    public sealed class ImageExportOptions
    {
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int Zoom { get; set; }
        public int PixelSize { get; set; }

        internal IList<ElementId> ViewIds { get; private set; } = new List<ElementId>();

        public void SetViewsAndSheets(IList<ElementId> views) => ViewIds = views.ToList();
    }

    /// <summary>
    /// Empty here; Revit's ElementSet and CategorySet are collections of elements and categories.
    /// </summary>
    public class ElementSet
    {
    }

    public class CategorySet
    {
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>Stand-in: the host sets the version it reports.</summary>
    public sealed class ControlledApplication
    {
        public ControlledApplication(string versionNumber, string versionName, string versionBuild, string subVersionNumber)
        {
            VersionNumber = versionNumber;
            VersionName = versionName;
            VersionBuild = versionBuild;
            SubVersionNumber = subVersionNumber;
        }

        public string VersionNumber { get; }
        public string VersionName { get; }
        public string VersionBuild { get; }
        public string SubVersionNumber { get; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
        ReadOnly
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;
        public TransactionMode Mode { get; }
    }
}
