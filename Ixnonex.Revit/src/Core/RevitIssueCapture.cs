/*
 * Collects what is needed to report an issue from the active Revit document: the selected
 * elements, a JSON description of the active view's camera and visible frame, an optional section
 * box, and a PNG of the view. Capture does the work, and CaptureScreenshot runs it in View mode
 * and copies its fields into a screenshot message. Capture returns null when there is no active
 * document or model identity, or when Selection mode has nothing that resolves. Failed lookups
 * further down degrade to empty strings, null values or missing JSON keys. The image is first
 * copied from the screen and falls back to Revit's ExportImage, and both write into a temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Ixnonex.Revit.Bridge;
using Ixnonex.Revit.Diagnostics;
using Ixnonex.Revit.Model;
using Newtonsoft.Json.Linq;

namespace Ixnonex.Revit.Core;

internal static class RevitIssueCapture
{
    /// <summary>
    /// Selection mode aborts when no element is selected or resolvable. View mode continues with an
    /// empty selection, but it still includes any selected elements.
    /// </summary>
    public enum CaptureMode
    {
        Selection,
        View
    }

    /// <summary>
    /// The progress callback receives a phase and a message twice: before the view data is read and
    /// before the screenshot is taken. A non-null result always has a message, but its element list
    /// may be empty and ScreenshotPath may be null.
    /// </summary>
    public static CapturedRevitIssueMessage Capture(
        UIApplication app,
        CaptureMode mode,
        string operationId,
        Action<string, string>? progress = null)
    {
        var captureModeValue = CaptureModeValue(mode);
        RevitLogger.Debug($"[Revit.Issue] capture start; operationId={operationId}; mode={captureModeValue}.");
        var uidoc = app.ActiveUIDocument;
        if (uidoc is null)
        {
            RevitLogger.Warn("[Revit.Issue] capture: no active UIDocument.");
            return null!;
        }

        var doc = uidoc.Document;
        var identity = RevitModelIdentity.From(doc);
        if (identity is null)
        {
            RevitLogger.Warn("[Revit.Issue] capture: active model has no identity.");
            return null!;
        }

        progress?.Invoke(IssueCaptureProgressPhases.CapturingView, "Собираю данные вида...");
        var selectedIds = uidoc.Selection.GetElementIds();
        // A null id collection counts as zero selected elements.
        var selectedCount = selectedIds?.Count ?? 0;
        if (mode == CaptureMode.Selection && selectedCount == 0)
        {
            RevitLogger.Warn("[Revit.Issue] capture: empty selection.");
            return null!;
        }

        // In View mode with nothing selected, both the element list and the viewpoint's selection
        // are empty.
        var elements = selectedIds is { Count: > 0 }
            ? ResolveSelectedElements(doc, selectedIds)
            : new List<Element>();
        if (mode == CaptureMode.Selection && elements.Count == 0)
        {
            RevitLogger.Warn("[Revit.Issue] capture: selected ids did not resolve to elements.");
            return null!;
        }

        // The UIDs come from the resolved elements, not from the raw ids, so ids that failed to
        // resolve are left out of both the viewpoint selection and Elements.
        var selectionUids = elements.Select(element => element.UniqueId).ToList();
        var activeView = doc.ActiveView;
        var viewpoint = new CreateIssueViewpointMessage
        {
            Camera = CaptureCamera(uidoc, activeView, operationId),
            SectionBox = CaptureSectionBox(activeView),
            Selection = selectionUids
        };

        var message = new CreateIssueFromSelectionMessage
        {
            OperationId = operationId,
            CaptureMode = captureModeValue,
            ModelId = identity.ModelId,
            Elements = elements.Select(element => BuildElementMessage(doc, element)).ToList(),
            Viewpoint = viewpoint
        };

        progress?.Invoke(IssueCaptureProgressPhases.ExportingScreenshot, "Делаю скриншот текущего вида...");
        // The screenshot is taken after all model data has been read. The PNG stays in the temp
        // folder, and its path is handed to the caller.
        var screenshotPath = TryCaptureActiveViewportPng(uidoc, doc, activeView, operationId);
        RevitLogger.Info(
            $"[Revit.Issue] Captured issue context; modelIdPrefix={ShortId(identity.ModelId)}; operationId={operationId}; mode={captureModeValue}; " +
            $"elements={message.Elements.Count}; viewType={activeView?.ViewType.ToString() ?? "(none)"}; " +
            $"hasViewportFrame={((JObject)viewpoint.Camera)["viewport"] is not null}; hasSectionBox={viewpoint.SectionBox is not null}; " +
            $"hasScreenshot={!string.IsNullOrWhiteSpace(screenshotPath)}.");
        return new CapturedRevitIssueMessage { Message = message, ScreenshotPath = screenshotPath };
    }

    public static CapturedRevitScreenshotMessage? CaptureScreenshot(
        UIApplication app,
        string operationId,
        Action<string, string>? progress = null)
    {
        RevitLogger.Debug($"[Revit.Screenshot] capture start; operationId={operationId}.");
        // View mode is used so that an empty selection does not abort, which leaves only the
        // missing-document and missing-identity cases returning null.
        var captured = Capture(app, CaptureMode.View, operationId, progress);
        if (captured is null)
        {
            RevitLogger.Warn($"[Revit.Screenshot] capture returned empty payload; operationId={operationId}.");
            return null;
        }

        // A null selection becomes an empty array, so Selection in the result is never null.
        var selection = captured.Message.Viewpoint.Selection ?? Array.Empty<string>();
        RevitLogger.Info(
            $"[Revit.Screenshot] Captured screenshot context; modelIdPrefix={ShortId(captured.Message.ModelId)}; operationId={operationId}; " +
            $"selected={selection.Count}; hasViewportFrame={((JObject)captured.Message.Viewpoint.Camera)["viewport"] is not null}; " +
            $"hasSectionBox={captured.Message.Viewpoint.SectionBox is not null}; hasScreenshot={!string.IsNullOrWhiteSpace(captured.ScreenshotPath)}.");
        return new CapturedRevitScreenshotMessage
        {
            Message = new RevitScreenshotCapturedMessage
            {
                OperationId = captured.Message.OperationId,
                CaptureMode = captured.Message.CaptureMode,
                ModelId = captured.Message.ModelId,
                Viewpoint = captured.Message.Viewpoint,
                ScreenshotObjectKey = captured.Message.ScreenshotObjectKey,
                Selection = selection
            },
            ScreenshotPath = captured.ScreenshotPath
        };
    }

    /// <summary>
    /// Any value other than View maps to the Selection constant.
    /// </summary>
    private static string CaptureModeValue(CaptureMode mode) => mode == CaptureMode.View ? IssueCaptureModes.View : IssueCaptureModes.Selection;

    private static IReadOnlyList<Element> ResolveSelectedElements(Document doc, ICollection<ElementId> selectedIds)
    {
        var elements = new List<Element>();
        // Each id is looked up on its own, so one failed lookup is logged and skipped without
        // dropping the rest. Elements with a blank UniqueId are skipped because the UniqueId is
        // the uid sent out.
        foreach (var id in selectedIds)
        {
            try
            {
                var element = doc.GetElement(id);
                if (element is not null && !string.IsNullOrWhiteSpace(element.UniqueId))
                {
                    elements.Add(element);
                }
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Issue] capture: selected element lookup failed: {ex.Message}");
            }
        }

        return elements;
    }

    private static CreateIssueElementMessage BuildElementMessage(Document doc, Element element)
    {
        var category = SafeCategoryName(element);
        var typeName = SafeElementTypeName(doc, element);
        var elementName = SafeElementName(element);
        var levelName = SafeLevelName(doc, element);
        // For example, category "Walls", type "Generic 200", name "Generic 200" and level "Level
        // 1" produce "Walls · Generic 200 · Level 1", because Distinct drops the repeated name.
        // The comparison is ordinal, so values that differ only in case are both kept. When every
        // part is blank, the label falls back to the UniqueId.
        var labelParts = new[] { category, typeName, elementName, levelName }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        return new CreateIssueElementMessage
        {
            Uid = element.UniqueId,
            Label = labelParts.Count == 0 ? element.UniqueId : string.Join(" · ", labelParts),
            Category = category,
            Level = levelName
        };
    }

    private static JObject CaptureCamera(UIDocument uidoc, View view, string operationId)
    {
        // The schema starts at v1 and becomes v2 only when a "viewport" key is added, so a reader
        // can tell from the schema whether the frame is present.
        var camera = new JObject
        {
            ["schema"] = "ixnonex.revit.viewpoint.v1",
            ["viewUniqueId"] = view?.UniqueId ?? string.Empty,
            ["viewName"] = view?.Name ?? string.Empty,
            ["viewType"] = view?.ViewType.ToString() ?? string.Empty
        };

        // If reading the 3D orientation throws, control falls through to the generic path, which
        // sets kind to "view". Keys already written before the failure stay in the object.
        if (view is View3D view3D)
        {
            try
            {
                var orientation = view3D.GetOrientation();
                camera["kind"] = view3D.IsPerspective ? "perspective" : "orthographic";
                camera["eye"] = Xyz(orientation.EyePosition);
                camera["forward"] = Xyz(orientation.ForwardDirection);
                camera["up"] = Xyz(orientation.UpDirection);
                camera["scale"] = view3D.Scale;
                if (TryCaptureViewportFrame(uidoc, view3D, operationId, out var viewportFrame))
                {
                    camera["schema"] = "ixnonex.revit.viewpoint.v2";
                    camera["viewport"] = viewportFrame;
                }
                return camera;
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Issue] capture: failed to read 3D view orientation: {ex.Message}");
            }
        }

        camera["kind"] = "view";
        // This path handles non-3D views and 3D views whose orientation could not be read. A null
        // view gets no frame at all.
        if (view is not null && TryCaptureViewportFrame(uidoc, view, operationId, out var planViewportFrame))
        {
            camera["schema"] = "ixnonex.revit.viewpoint.v2";
            camera["viewport"] = planViewportFrame;
        }
        return camera;
    }

    private static bool TryCaptureViewportFrame(UIDocument uidoc, View view, string operationId, out JObject? viewport)
    {
        viewport = null;
        try
        {
            // The frame exists only for a view that is open in a UI window, matched by ViewId.
            var uiView = uidoc.GetOpenUIViews().FirstOrDefault(candidate => candidate.ViewId == view.Id);
            if (uiView is null)
            {
                RevitLogger.Debug($"[Revit.Viewpoint] viewport frame unavailable; operationId={operationId}; viewId={ElementIdValue(view.Id)}; reason=no-open-ui-view.");
                return false;
            }

            // The first two points returned are stored as min and max, and any further points are
            // ignored.
            var corners = uiView.GetZoomCorners();
            if (corners is null || corners.Count < 2)
            {
                RevitLogger.Debug($"[Revit.Viewpoint] viewport frame unavailable; operationId={operationId}; viewId={ElementIdValue(view.Id)}; reason=missing-zoom-corners.");
                return false;
            }

            viewport = new JObject
            {
                ["kind"] = "uiViewZoomCorners",
                ["min"] = Xyz(corners[0]),
                ["max"] = Xyz(corners[1])
            };
            RevitLogger.Debug($"[Revit.Viewpoint] viewport frame captured; operationId={operationId}; viewId={ElementIdValue(view.Id)}; viewType={view.ViewType.ToString()}.");
            return true;
        }
        catch (Exception ex)
        {
            // Failures are reported only at debug level with the exception type name, and the
            // caller then simply omits the frame.
            RevitLogger.Debug($"[Revit.Viewpoint] viewport frame unavailable; operationId={operationId}; viewId={ElementIdValue(view.Id)}; reason={ex.GetType().Name}.");
            return false;
        }
    }

    private static JObject CaptureSectionBox(View view)
    {
        // A section box exists only for 3D views. It is null for other views, for an inactive box,
        // or when reading it fails.
        if (view is not View3D view3D)
        {
            return null!;
        }

        try
        {
            if (!view3D.IsSectionBoxActive)
            {
                return null!;
            }

            var box = view3D.GetSectionBox();
            return new JObject
            {
                ["min"] = Xyz(box.Min),
                ["max"] = Xyz(box.Max),
                ["transform"] = TransformJson(box.Transform)
            };
        }
        catch (Exception ex)
        {
            RevitLogger.Warn($"[Revit.Issue] capture: failed to read section box: {ex.Message}");
            return null!;
        }
    }

    private static string TryCaptureActiveViewportPng(UIDocument uidoc, Document doc, View activeView, string operationId)
    {
        // The screen copy is tried first, and Revit's image export is used only when the screen
        // copy yields no path.
        var screenshot = TryCaptureUiViewPng(uidoc, activeView, operationId);
        if (!string.IsNullOrWhiteSpace(screenshot))
        {
            return screenshot!;
        }

        RevitLogger.Warn($"[Revit.Issue] capture: viewport screen capture unavailable; falling back to Revit ExportImage. operationId={operationId}.");
        return TryExportActiveViewPng(doc, activeView, operationId);
    }

    private static string TryCaptureUiViewPng(UIDocument uidoc, View activeView, string operationId)
    {
        if (activeView is null)
        {
            return null!;
        }

        try
        {
            var uiView = uidoc.GetOpenUIViews().FirstOrDefault(candidate => candidate.ViewId == activeView.Id);
            if (uiView is null)
            {
                RevitLogger.Warn($"[Revit.Issue] capture: active UIView not found for screen capture; operationId={operationId}; viewId={ElementIdValue(activeView.Id)}.");
                return null!;
            }

            // The window rectangle is in screen pixels. For example, Left 100 and Right 1300 give
            // a width of 1200.
            var rectangle = uiView.GetWindowRectangle();
            var width = rectangle.Right - rectangle.Left;
            var height = rectangle.Bottom - rectangle.Top;
            if (width <= 0 || height <= 0)
            {
                RevitLogger.Warn($"[Revit.Issue] capture: active UIView rectangle is invalid; operationId={operationId}; width={width}; height={height}.");
                return null!;
            }

            var outputDir = Path.Combine(Path.GetTempPath(), "Ixnonex", "Revit", "Screenshots");
            Directory.CreateDirectory(outputDir);
            // The name combines a UTC timestamp to the second with a 32-character GUID, so two
            // captures in the same second do not collide.
            var outputPath = Path.Combine(
                outputDir,
                "ixnonex-revit-screen-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".png");

            using (var bitmap = new Bitmap(width, height))
            {
                using var graphics = Graphics.FromImage(bitmap);
                // This copies the screen pixels inside the window rectangle, including anything
                // drawn over the view at that moment. The bitmap and graphics objects are disposed
                // once the PNG is saved.
                graphics.CopyFromScreen(rectangle.Left, rectangle.Top, 0, 0, new Size(width, height), CopyPixelOperation.SourceCopy);
                bitmap.Save(outputPath, ImageFormat.Png);
            }

            RevitLogger.Info($"[Revit.Issue] capture: active viewport screen captured; operationId={operationId}; viewId={ElementIdValue(activeView.Id)}; width={width}; height={height}; captureMode=screen-viewport.");
            return outputPath;
        }
        catch (Exception ex)
        {
            RevitLogger.Warn($"[Revit.Issue] capture: active viewport screen capture failed; operationId={operationId}; reason={ex.GetType().Name}: {ex.Message}");
            return null!;
        }
    }

    private static string TryExportActiveViewPng(Document doc, View activeView, string operationId)
    {
        if (activeView is null)
        {
            return null!;
        }

        try
        {
            var outputDir = Path.Combine(Path.GetTempPath(), "Ixnonex", "Revit", "Screenshots");
            Directory.CreateDirectory(outputDir);
            // ExportImage appends its own suffix and extension to FilePath, so the base name has
            // no extension and the file is found below by prefix.
            var baseName = "ixnonex-revit-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N");
            var basePath = Path.Combine(outputDir, baseName);
            var options = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = basePath,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
                ZoomType = ZoomFitType.Zoom,
                Zoom = 100,
                PixelSize = 1600
            };
            // Only the active view is exported, and both the hidden-line/wireframe and shaded
            // image types are set to PNG.
            options.SetViewsAndSheets(new List<ElementId> { activeView.Id });

            RevitLogger.Debug($"[Revit.Issue] capture: exporting active view screenshot; viewId={ElementIdValue(activeView.Id)}; operationId={operationId}; exportMode=zoom-100; pixelSize=1600.");
            doc.ExportImage(options);
            // The GUID in the prefix makes the match specific to this export. If several files
            // match, the one written last is chosen.
            var path = Directory.GetFiles(outputDir, baseName + "*.png")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(path))
            {
                RevitLogger.Warn("[Revit.Issue] capture: ExportImage completed but no PNG was found.");
                return null!;
            }

            return path;
        }
        catch (Exception ex)
        {
            // A failed export only loses the screenshot, and the issue data is still returned.
            RevitLogger.Warn("[Revit.Issue] capture: screenshot export failed; continuing without screenshot: " + ex.Message);
            return null!;
        }
    }

    private static string SafeCategoryName(Element element)
    {
        // Each Safe helper returns an empty string on any exception, so one unusual element cannot
        // abort building the message.
        try { return element.Category?.Name ?? string.Empty; }
        catch { return string.Empty; }
    }

    private static string SafeElementName(Element element)
    {
        try { return element.Name ?? string.Empty; }
        catch { return string.Empty; }
    }

    private static string SafeElementTypeName(Document doc, Element element)
    {
        try
        {
            var typeId = element.GetTypeId();
            // Elements that have no type return InvalidElementId and get an empty type name.
            if (typeId == ElementId.InvalidElementId)
            {
                return string.Empty;
            }

            return doc.GetElement(typeId)?.Name ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    private static string SafeLevelName(Document doc, Element element)
    {
        try
        {
            var levelId = element.LevelId;
            // Elements that are not associated with a level have an invalid LevelId and get an
            // empty level name.
            if (levelId != ElementId.InvalidElementId)
            {
                return doc.GetElement(levelId)?.Name ?? string.Empty;
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Coordinates are written unconverted, in Revit's internal length unit of feet.
    /// </summary>
    private static JObject Xyz(XYZ value) => new()
    {
        ["x"] = value.X,
        ["y"] = value.Y,
        ["z"] = value.Z
    };

    private static JObject TransformJson(Transform transform) => new()
    {
        ["origin"] = Xyz(transform.Origin),
        ["basisX"] = Xyz(transform.BasisX),
        ["basisY"] = Xyz(transform.BasisY),
        ["basisZ"] = Xyz(transform.BasisZ)
    };

    private static string ShortId(string value)
    {
        // Used only for log output. For example, "  abcdef0123456789 " becomes "abcdef012345", and
        // a blank value becomes "(none)".
        if (string.IsNullOrWhiteSpace(value)) return "(none)";
        var trimmed = value.Trim();
        return trimmed.Substring(0, Math.Min(12, trimmed.Length));
    }

    private static string ElementIdValue(ElementId elementId)
    {
        // The invariant culture keeps the id free of culture-specific digit grouping in log lines.
        return elementId.Value.ToString(CultureInfo.InvariantCulture);
    }
}
