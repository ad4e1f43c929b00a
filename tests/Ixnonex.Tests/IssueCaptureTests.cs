/*
 * Checks RevitIssueCapture on the shared TestModel. A capture reads the active view, the selection
 * and the model identity into a message, writes a screenshot file and returns its path, and
 * reports progress phases through an optional callback. Captures that cannot proceed return null
 * rather than throwing. The last test covers the two availability classes that gate the
 * context-menu commands on an open document and on a selection.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Ixnonex.Revit.Commands;
using Ixnonex.Revit.Core;
using Ixnonex.Revit.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixnonex.Tests;

public class IssueCaptureTests
{
    [Fact]
    public void Selection_capture_labels_the_elements_and_takes_the_camera_section_box_and_exported_screenshot()
    {
        var model = new TestModel();
        model.View.IsSectionBoxActive = true;
        // The section box spans 0 to 10, 0 to 20 and 0 to 30; its max z of 30 is checked in the
        // captured message.
        model.View.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(10, 20, 30) });
        model.Select(model.Wall, model.Door);
        var phases = new List<string>();

        // The callback receives each phase name as that phase starts; only the names are recorded
        // here.
        var captured = RevitIssueCapture.Capture(model.App, RevitIssueCapture.CaptureMode.Selection, "op-1", (phase, _) => phases.Add(phase));

        var message = captured.Message;
        Assert.Equal("op-1", message.OperationId);
        Assert.Equal("selection", message.CaptureMode);
        Assert.Equal(RevitModelIdentity.From(model.Document)!.ModelId, message.ModelId);
        // Blank parts and repeats are dropped: the wall's name repeats its type.
        Assert.Equal(new[] { "Walls · Generic · Level 1", "Doors · 900x2100 · Door" }, message.Elements.Select(element => element.Label));
        // The door was created without a level, so its level comes back as an empty string rather
        // than being left out.
        Assert.Equal(new[] { "Level 1", "" }, message.Elements.Select(element => element.Level));
        // The selection is carried by UniqueId, in selection order.
        Assert.Equal(new[] { model.Wall.UniqueId, model.Door.UniqueId }, message.Viewpoint.Selection);

        var camera = (JObject)message.Viewpoint.Camera;
        Assert.Equal("orthographic", (string?)camera["kind"]);
        Assert.Equal(model.View.UniqueId, (string?)camera["viewUniqueId"]);
        // The camera is sent as a JObject tagged with a schema string and the view's UniqueId.
        Assert.Equal("ixnonex.revit.viewpoint.v2", (string?)camera["schema"]);
        Assert.Equal(50.0, (double)camera["viewport"]!["max"]!["x"]!);
        Assert.Equal(-10.0, (double)camera["eye"]!["x"]!);
        Assert.Equal(30.0, (double)((JObject)message.Viewpoint.SectionBox!)["max"]!["z"]!);

        // Screen capture has no display here, so the screenshot comes from ExportImage.
        Assert.StartsWith("ixnonex-revit-2", Path.GetFileName(captured.ScreenshotPath));
        Assert.True(File.Exists(captured.ScreenshotPath));
        // Exactly these two phases are reported, in this order.
        Assert.Equal(new[] { "capturing-view", "exporting-screenshot" }, phases);
        // The capture leaves the PNG on disk, so each test deletes it.
        File.Delete(captured.ScreenshotPath!);
    }

    [Fact]
    public void View_capture_goes_on_without_a_selection_and_selection_capture_does_not()
    {
        var model = new TestModel();

        // Called without a progress callback. View mode accepts an empty selection and reports no
        // section box, because none is active.
        var view = RevitIssueCapture.Capture(model.App, RevitIssueCapture.CaptureMode.View, "op-2");
        Assert.Equal("view", view.Message.CaptureMode);
        Assert.Empty(view.Message.Elements);
        Assert.Null(view.Message.Viewpoint.SectionBox);
        File.Delete(view.ScreenshotPath!);

        // Selection mode with nothing selected yields null. So does a capture on an application
        // with no open document.
        Assert.Null(RevitIssueCapture.Capture(model.App, RevitIssueCapture.CaptureMode.Selection, "op-3"));
        Assert.Null(RevitIssueCapture.Capture(new UIApplication(), RevitIssueCapture.CaptureMode.View, "op-4"));
    }

    [Fact]
    public void Screenshot_capture_carries_the_view_the_selection_and_the_png()
    {
        var model = new TestModel();
        model.Select(model.Door);

        // CaptureScreenshot reports the capture mode as view but still carries the current
        // selection ids.
        var screenshot = RevitIssueCapture.CaptureScreenshot(model.App, "op-5")!;

        Assert.Equal("op-5", screenshot.Message.OperationId);
        Assert.Equal("view", screenshot.Message.CaptureMode);
        Assert.Equal(new[] { model.Door.UniqueId }, screenshot.Message.Selection);
        Assert.True(File.Exists(screenshot.ScreenshotPath));
        File.Delete(screenshot.ScreenshotPath!);
    }

    [Fact]
    public void Context_menu_items_are_available_only_with_a_document_and_for_the_selection_items_a_selection()
    {
        var noDocument = new UIApplication();
        var model = new TestModel();
        var selection = new SelectionAvailability();
        var document = new ActiveDocumentAvailability();

        // Selection availability needs both an open document and a non-empty selection; document
        // availability needs only the document.
        Assert.False(selection.IsCommandAvailable(noDocument, new CategorySet()));
        Assert.False(document.IsCommandAvailable(noDocument, new CategorySet()));
        Assert.False(selection.IsCommandAvailable(model.App, new CategorySet()));
        Assert.True(document.IsCommandAvailable(model.App, new CategorySet()));
        model.Select(model.Wall);
        Assert.True(selection.IsCommandAvailable(model.App, new CategorySet()));
    }
}
