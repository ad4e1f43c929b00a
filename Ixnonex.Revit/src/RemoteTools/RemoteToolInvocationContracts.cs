/*
 * Holds the JSON shapes for remote tool calls, mapped by Newtonsoft.Json to camelCase keys: a
 * request for one queued invocation and the success payload that answers it. Each shape starts
 * with the protocol version RemoteToolProtocol.CurrentVersion unless the JSON gives one. The
 * result's CallId and ToolName name the request it answers.
 */
using Newtonsoft.Json;

namespace Ixnonex.Revit.RemoteTools;

/// <summary>
/// One queued invocation as the server lists it.
/// </summary>
internal sealed class RemoteToolInvocationRequest
{
    [JsonProperty("protocolVersion")]
    public int ProtocolVersion { get; set; } = RemoteToolProtocol.CurrentVersion;

    [JsonProperty("callId")]
    public string? CallId { get; set; }

    [JsonProperty("jobId")]
    public string? JobId { get; set; }

    [JsonProperty("toolName")]
    public string? ToolName { get; set; }

    [JsonProperty("modelId")]
    public string? ModelId { get; set; }

    /// <summary>
    /// The arguments travel as one JSON string inside the JSON, not as a nested object.
    /// </summary>
    [JsonProperty("argumentsJson")]
    public string? ArgumentsJson { get; set; }
}

/// <summary>
/// ExecResult success payload, beside <see cref="RemoteToolInvocationError"/>.
/// </summary>
internal sealed class RemoteToolInvocationResult
{
    [JsonProperty("protocolVersion")]
    public int ProtocolVersion { get; set; } = RemoteToolProtocol.CurrentVersion;

    /// <summary>
    /// These default to empty strings rather than null, unlike the request's fields.
    /// </summary>
    [JsonProperty("callId")]
    public string CallId { get; set; } = string.Empty;

    [JsonProperty("toolName")]
    public string ToolName { get; set; } = string.Empty;

    [JsonProperty("resultJson")]
    public string ResultJson { get; set; } = string.Empty;
}
