    /*
     * Carries a failed tool call's error as a JSON object whose property names are fixed by the
     * JsonProperty attributes, so renaming a C# property leaves the wire format unchanged.
     */
    using Newtonsoft.Json;
    
    namespace Ixnonex.Revit.RemoteTools;
    
    /// <summary>
    /// ExecResult error payload.
    /// </summary>
    internal sealed class RemoteToolInvocationError
    {
        /// <summary>
        /// Starts at RemoteToolProtocol.CurrentVersion unless the caller overrides it.
        /// </summary>
        [JsonProperty("protocolVersion")]
        public int ProtocolVersion { get; set; } = RemoteToolProtocol.CurrentVersion;
    
        [JsonProperty("callId")]
        public string CallId { get; set; } = string.Empty;
    
        [JsonProperty("toolName")]
        public string ToolName { get; set; } = string.Empty;
    
        /// <summary>
        /// Stays "tool_execution_failed" when the caller sets no more specific code.
        /// </summary>
        [JsonProperty("errorCode")]
        public string ErrorCode { get; set; } = "tool_execution_failed";
    
        [JsonProperty("message")]
        public string Message { get; set; } = string.Empty;
    
        /// <summary>
        /// Nullable, and Newtonsoft's default settings write it as JSON null when unset.
        /// </summary>
        [JsonProperty("errorType")]
        public string? ErrorType { get; set; }
    
        /// <summary>
        /// Defaults to false.
        /// </summary>
        [JsonProperty("isRetryable")]
        public bool IsRetryable { get; set; }
    }
