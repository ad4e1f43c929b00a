/*
 * Defines the JSON payloads sent over the bridge as plain Newtonsoft.Json data classes, where each
 * JsonProperty name fixes the camelCase key written on the wire. Top-level messages expose a
 * get-only Type that returns a BridgeMessageTypes constant, so serializing writes that
 * discriminator but deserializing cannot set it. The element and viewpoint classes have no type
 * key and appear only nested inside the create-issue and screenshot-captured messages. The two
 * Captured wrappers pair one of those messages with a screenshot file path held beside it rather
 * than among its JSON fields.
 */
namespace Ixnonex.Revit.Bridge;

using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Reports progress of a screenshot operation; its fields match IssueCaptureProgressMessage
/// exactly, so a receiver tells the two apart only by the type key.
/// </summary>
internal sealed class RevitScreenshotProgressMessage
{
    [JsonProperty("type")]
    public string Type => BridgeMessageTypes.RevitScreenshotProgress;

    /// <summary>
    /// Reason is nullable, while the other strings start empty so a message built without them
    /// still carries non-null values.
    /// </summary>
    [JsonProperty("reason")]
    public string? Reason { get; set; }

    [JsonProperty("operationId")]
    public string OperationId { get; set; } = string.Empty;

    [JsonProperty("phase")]
    public string Phase { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the view capture mode, whereas CreateIssueFromSelectionMessage defaults to the
    /// selection mode.
    /// </summary>
    [JsonProperty("captureMode")]
    public string CaptureMode { get; set; } = IssueCaptureModes.View;

    [JsonProperty("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Severity is info unless the sender sets another value.
    /// </summary>
    [JsonProperty("severity")]
    public string Severity { get; set; } = "info";
}

/// <summary>
/// Same shape and defaults as RevitScreenshotProgressMessage, sent under the issue-capture progress
/// type.
/// </summary>
internal sealed class IssueCaptureProgressMessage
{
    [JsonProperty("type")]
    public string Type => BridgeMessageTypes.IssueCaptureProgress;

    [JsonProperty("reason")]
    public string? Reason { get; set; }

    [JsonProperty("operationId")]
    public string OperationId { get; set; } = string.Empty;

    [JsonProperty("phase")]
    public string Phase { get; set; } = string.Empty;

    [JsonProperty("captureMode")]
    public string CaptureMode { get; set; } = IssueCaptureModes.View;

    [JsonProperty("message")]
    public string Message { get; set; } = string.Empty;

    [JsonProperty("severity")]
    public string Severity { get; set; } = "info";
}

/// <summary>
/// Identifies the open model by several keys at once: model id, project info unique id, source
/// kind, a hash and a display form of the source URI, title and path, each defaulting to empty.
/// </summary>
internal sealed class CurrentModelMessage
{
    [JsonProperty("type")]
    public string Type => BridgeMessageTypes.CurrentModelId;

    [JsonProperty("modelId")]
    public string ModelId { get; set; } = string.Empty;

    [JsonProperty("projectInfoUniqueId")]
    public string ProjectInfoUniqueId { get; set; } = string.Empty;

    [JsonProperty("sourceKind")]
    public string SourceKind { get; set; } = string.Empty;

    [JsonProperty("sourceUriHash")]
    public string SourceUriHash { get; set; } = string.Empty;

    [JsonProperty("sourceUriDisplay")]
    public string SourceUriDisplay { get; set; } = string.Empty;

    [JsonProperty("title")]
    public string Title { get; set; } = string.Empty;

    [JsonProperty("sourcePath")]
    public string SourcePath { get; set; } = string.Empty;
}

internal sealed class InsertDeepLinkMessage
{
    [JsonProperty("type")]
    public string Type => BridgeMessageTypes.InsertDeepLink;

    [JsonProperty("url")]
    public string Url { get; set; } = string.Empty;
}

internal sealed class RevitSessionContextMessage
{
    [JsonProperty("type")]
    public string Type => BridgeMessageTypes.RevitSessionContext;

    [JsonProperty("organizationId")]
    public string OrganizationId { get; set; } = string.Empty;
}

/// <summary>
/// One selected element, nested in CreateIssueFromSelectionMessage.Elements; it has no type key of
/// its own.
/// </summary>
internal sealed class CreateIssueElementMessage
{
    [JsonProperty("uid")]
    public string Uid { get; set; } = string.Empty;

    [JsonProperty("label")]
    public string Label { get; set; } = string.Empty;

    [JsonProperty("category")]
    public string Category { get; set; } = string.Empty;

    [JsonProperty("level")]
    public string Level { get; set; } = string.Empty;
}

/// <summary>
/// SectionBox and Camera are typed object, so any shape is serialized as given; Camera starts as a
/// bare object, written as an empty JSON object, and SectionBox may stay null.
/// </summary>
internal sealed class CreateIssueViewpointMessage
{
    [JsonProperty("sectionBox")]
    public object? SectionBox { get; set; }

    [JsonProperty("camera")]
    public object Camera { get; set; } = new object();

    /// <summary>
    /// Starts as a shared empty array, written as [].
    /// </summary>
    [JsonProperty("selection")]
    public IReadOnlyList<string> Selection { get; set; } = Array.Empty<string>();
}

internal sealed class CreateIssueFromSelectionMessage
{
    [JsonProperty("type")]
    public string Type => BridgeMessageTypes.CreateIssueFromSelection;

    [JsonProperty("operationId")]
    public string OperationId { get; set; } = string.Empty;

    [JsonProperty("captureMode")]
    public string CaptureMode { get; set; } = IssueCaptureModes.Selection;

    [JsonProperty("modelId")]
    public string ModelId { get; set; } = string.Empty;

    [JsonProperty("elements")]
    public IReadOnlyList<CreateIssueElementMessage> Elements { get; set; } = Array.Empty<CreateIssueElementMessage>();

    [JsonProperty("viewpoint")]
    public CreateIssueViewpointMessage Viewpoint { get; set; } = new();

    /// <summary>
    /// Nullable, so a create-issue message can be built with no screenshot object key set.
    /// </summary>
    [JsonProperty("screenshotObjectKey")]
    public string? ScreenshotObjectKey { get; set; }
}

/// <summary>
/// Holds a create-issue message plus a screenshot path kept next to it, so the path is not one of
/// the message's own JSON fields; neither property has a JsonProperty name.
/// </summary>
internal sealed class CapturedRevitIssueMessage
{
    public CreateIssueFromSelectionMessage Message { get; set; } = new();

    public string? ScreenshotPath { get; set; }
}

internal sealed class RevitScreenshotCapturedMessage
{
    [JsonProperty("type")]
    public string Type => BridgeMessageTypes.RevitScreenshotCaptured;

    [JsonProperty("operationId")]
    public string OperationId { get; set; } = string.Empty;

    [JsonProperty("captureMode")]
    public string CaptureMode { get; set; } = IssueCaptureModes.View;

    [JsonProperty("modelId")]
    public string ModelId { get; set; } = string.Empty;

    [JsonProperty("viewpoint")]
    public CreateIssueViewpointMessage Viewpoint { get; set; } = new();

    /// <summary>
    /// This top-level Selection is a separate list from Viewpoint.Selection, and nothing in this
    /// class keeps the two equal.
    /// </summary>
    [JsonProperty("selection")]
    public IReadOnlyList<string> Selection { get; set; } = Array.Empty<string>();

    [JsonProperty("screenshotObjectKey")]
    public string? ScreenshotObjectKey { get; set; }
}

/// <summary>
/// Same pairing as CapturedRevitIssueMessage, applied to the screenshot-captured message.
/// </summary>
internal sealed class CapturedRevitScreenshotMessage
{
    public RevitScreenshotCapturedMessage Message { get; set; } = new();

    public string? ScreenshotPath { get; set; }
}
