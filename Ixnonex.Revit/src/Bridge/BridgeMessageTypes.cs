/*
 * Defines the string constants that name bridge message types, along with the values some of those
 * messages carry: issue capture modes, capture progress phases and element highlight modes. Each
 * class holds only const strings, so the behavior lives in whatever code compares against them.
 * Every value is kebab-case except CurrentModelId, which is camelCase.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace Ixnonex.Revit.Bridge;

internal static class BridgeMessageTypes
{
    /// <summary>
    /// This is the only camelCase name in the list, so renaming it to match the others would change
    /// the string itself.
    /// </summary>
    public const string CurrentModelId = "currentModelId";
    public const string InsertDeepLink = "insert-deep-link";
    public const string CreateIssueFromSelection = "create-issue-from-selection";
    public const string IssueCaptureProgress = "issue-capture-progress";
    public const string RevitScreenshotCaptured = "revit-screenshot-captured";
    public const string RevitScreenshotProgress = "revit-screenshot-progress";
    public const string ZoomToElement = "zoom-to-element";
    public const string ShowElements = "show-elements";
    public const string HighlightElements = "highlight-elements";
    public const string ApplyViewpoint = "apply-viewpoint";
    public const string CopyLinkToSelected = "copy-link-to-selected";
    public const string UnreadCountUpdated = "unread-count-updated";
    public const string RequestCurrentModel = "request-current-model";
    public const string RevitSessionContext = "revit-session-context";
}

internal static class IssueCaptureModes
{
    public const string Selection = "selection";
    public const string View = "view";
}

internal static class IssueCaptureProgressPhases
{
    public const string Started = "started";
    public const string CapturingView = "capturing-view";
    public const string ExportingScreenshot = "exporting-screenshot";
    public const string RequestingUploadUrl = "requesting-upload-url";
    public const string UploadingScreenshot = "uploading-screenshot";
    public const string OpeningComposer = "opening-composer";
    public const string Ready = "ready";
    public const string Failed = "failed";
}

/// <summary>
/// Clear is a mode value alongside Highlight and Isolate, not a separate message type.
/// </summary>
internal static class HighlightElementModes
{
    public const string Highlight = "highlight";
    public const string Isolate = "isolate";
    public const string Clear = "clear";
}
