/*
 * Connects the WebView2 page and the Revit session in both directions, and keeps a server-side
 * record of this Revit instance. Each inbound web message must pass the origin check. It is then
 * parsed as JSON and routed by its "type" field to a handler, which validates the payload before
 * handing any Revit API work to the external-event executor. Outbound pushes (current model, deep
 * links, capture progress, captured issues and screenshots) are serialized with WireSettings and
 * posted from the dispatcher thread; a screenshot is first uploaded through a presign-then-PUT
 * exchange. Once both a model and an organization are known, a dispatcher timer drives
 * register/heartbeat calls that carry the WebView's cookies. Each accepted heartbeat polls pending
 * approvals, prompts the user for each, and runs queued remote tool calls on Revit before
 * reporting their results. Per-model overlay state records original graphic overrides and isolated
 * views, so that a later clear can restore them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Ixnonex.Revit.Compatibility;
using Ixnonex.Revit.Configuration;
using Ixnonex.Revit.Core;
using Ixnonex.Revit.Diagnostics;
using Ixnonex.Revit.Model;
using Ixnonex.Revit.RemoteTools;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixnonex.Revit.Bridge
{
    /// <summary>
    /// Web ↔ Revit JSON message bridge backed by a live WebView2 CoreWebView2 instance.
    /// WebViewBridge.Dispose only unsubscribes; the host window owns the WebView2.
    ///
    /// Inbound web→Revit messages are accepted only from the configured origin. Outbound posts
    /// always go through CoreWebView2.PostWebMessageAsJson.
    /// </summary>
    internal sealed class WebViewBridge : IDisposable
    {
        /// <summary>
        /// Bounds the Revit-side tool-call summary so a huge element set cannot flood the log.
        /// </summary>
        private const int MaxToolResultPreviewChars = 1024;

        /// <summary>
        /// The live WebView2 core. It is used for posting messages to the page, for the inbound
        /// message event and for reading cookies that authorize the HTTP calls below.
        /// </summary>
        private readonly CoreWebView2 _core;
        private readonly Dispatcher _dispatcher;
        private readonly RevitExternalEventExecutor _executor;
        private readonly RevitPluginSettings _settings;
        private readonly string _allowedOrigin;
        /// <summary>
        /// Optional ribbon callback. It receives only a validated, non-negative unread count, and
        /// always from the dispatcher thread.
        /// </summary>
        private readonly Action<int>? _unreadCountChanged;
        /// <summary>
        /// Supplies the model Revit currently has open. HandleRequestCurrentModel and
        /// HandleRevitSessionContext ask it for a fresh identity instead of relying on cached
        /// state.
        /// </summary>
        private readonly Func<RevitModelIdentity?>? _currentModelProvider;
        /// <summary>
        /// Overlay bookkeeping keyed by model id with ordinal comparison, so ids differing only in
        /// case get separate states. An entry is created on the first highlight or isolate and
        /// removed entirely by ClearOverlayForModel.
        /// </summary>
        private readonly Dictionary<string, OverlayState> _overlayStates = new Dictionary<string, OverlayState>(StringComparer.Ordinal);
        /// <summary>
        /// A fresh random id for each bridge: the prefix followed by 32 hex digits from the "N"
        /// format. Every instance, approval and tool-invocation endpoint path embeds it, so a new
        /// bridge registers as a new instance.
        /// </summary>
        private readonly string _instanceId = "ct-revit-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Approval ids already handled by this bridge. Entries are added and never removed, so
        /// each approval id reaches PromptAndDecideApprovalAsync at most once per bridge lifetime,
        /// even when its prompt was skipped.
        /// </summary>
        private readonly HashSet<string> _promptedApprovalIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Call ids currently executing. An id is removed again in a finally block, so this set
        /// only blocks overlapping runs of the same call, not later repeats.
        /// </summary>
        private readonly HashSet<string> _runningToolInvocationIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly IxnonexRevitToolExecutor _toolExecutor = new IxnonexRevitToolExecutor();
        /// <summary>
        /// Created lazily by EnsureHeartbeatTimer on the first sync that has both a model and an
        /// organization; stopped in Dispose.
        /// </summary>
        private DispatcherTimer? _heartbeatTimer;
        /// <summary>
        /// Last model pushed through OnCurrentModelChanged. Heartbeats report it, and the
        /// session-context handler falls back to it when the provider returns null.
        /// </summary>
        private RevitModelIdentity? _heartbeatModel;
        /// <summary>
        /// Null until the web sends a non-empty organizationId, and reset to null when that value
        /// arrives empty; while it is null, heartbeats are skipped.
        /// </summary>
        private string? _organizationId;
        /// <summary>
        /// Re-entrancy guard for RegisterOrHeartbeatRevitInstanceAsync. A timer tick or model
        /// change that arrives while a sync, including its approval prompts, is still awaiting is
        /// dropped rather than queued.
        /// </summary>
        private bool _heartbeatInFlight;
        /// <summary>
        /// Stops a second approval poll from starting while one is still prompting or posting
        /// decisions.
        /// </summary>
        private bool _approvalInFlight;
        /// <summary>
        /// Stops a second queued-tool poll from starting while earlier invocations are still
        /// executing or reporting.
        /// </summary>
        private bool _toolInvocationInFlight;
        /// <summary>
        /// Chooses between the register endpoint (false) and the heartbeat endpoint (true). Set
        /// after any accepted call; cleared on a model or organization change, on a 404 from the
        /// server and after a successful disconnect.
        /// </summary>
        private bool _instanceRegistered;
        /// <summary>
        /// Consecutive failed syncs, used only in log lines. Reset to zero by an accepted register
        /// or heartbeat.
        /// </summary>
        private int _heartbeatFailures;
        /// <summary>
        /// Set by Dispose. Dispatched delegates check it so that nothing is posted to the page
        /// after teardown.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Every argument except the three optional ones is required. The bridge starts listening
        /// for page messages immediately; the heartbeat only begins after the page reports an
        /// organization and a model is known.
        /// </summary>
        public WebViewBridge(
            CoreWebView2 core,
            Dispatcher dispatcher,
            RevitExternalEventExecutor executor,
            RevitPluginSettings settings,
            string allowedOrigin,
            Action<int>? unreadCountChanged = null,
            Func<RevitModelIdentity?>? currentModelProvider = null)
        {
            _core = core ?? throw new ArgumentNullException(nameof(core));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // A null origin becomes empty, and IsOriginAllowed then rejects every inbound message.
            _allowedOrigin = allowedOrigin ?? string.Empty;
            _unreadCountChanged = unreadCountChanged;
            _currentModelProvider = currentModelProvider;
            // Dispose detaches this handler again. The bridge never disposes the WebView2 itself.
            _core.WebMessageReceived += OnWebMessageReceived;
            RevitLogger.Info("[Revit.Instance] Live instance initialized; instanceIdPrefix=" + ShortId(_instanceId) + ".");
        }

        /// <summary>
        /// Pushes the 'current-model-id' wire message into the web document.
        /// We re-marshal via the dispatcher to be safe.
        /// </summary>
        public void SendCurrentModel(RevitModelIdentity? identity)
        {
            // A null identity posts nothing and also skips the heartbeat sync below.
            if (identity is null) return;

            var wire = new CurrentModelMessage
            {
                ModelId = identity.ModelId,
                ProjectInfoUniqueId = identity.ProjectInfoUniqueId,
                SourceKind = identity.SourceKind,
                SourceUriHash = identity.SourceUriHash,
                SourceUriDisplay = identity.SourceUriDisplay,
                Title = identity.Title,
                SourcePath = identity.SourcePath,
            };
            // Serialized on the calling thread, so the posted JSON reflects the identity as it was
            // at the time of the call.
            var json = JsonConvert.SerializeObject(wire, WireSettings);

            // The post runs on the dispatcher. A bridge disposed before the delegate runs posts
            // nothing, and a failed post is only logged.
            _dispatcher.InvokeAsync(() =>
            {
                if (_disposed) return;
                try { _core.PostWebMessageAsJson(json); }
                catch (Exception ex)
                {
                    RevitLogger.Warn($"[Bridge] Failed to post currentModelId to web: {ex.Message}");
                }
            });
            // Runs on the calling thread straight away, not inside the dispatched delegate, so the
            // heartbeat model updates even when the post is later skipped or fails.
            OnCurrentModelChanged(identity);
        }

        /// <summary>
        /// Pushes an insert-deep-link message to the web (modelId + elementUniqueId → deep-link URL).
        /// </summary>
        public void SendElementLink(string modelId, string elementUniqueId)
        {
            // Both parts go into the URL path, so a blank value would produce a broken link.
            if (string.IsNullOrWhiteSpace(modelId) || string.IsNullOrWhiteSpace(elementUniqueId))
            {
                RevitLogger.Warn("[Bridge] SendElementLink: empty modelId/elementUniqueId; dropped.");
                return;
            }

            // For example, model "m 1" and element "u/2" give Origin + "/m/m%201/e/u%2F2".
            var wire = new InsertDeepLinkMessage { Url = BuildElementDeepLink(modelId, elementUniqueId) };
            var json = JsonConvert.SerializeObject(wire, WireSettings);

            _dispatcher.InvokeAsync(() =>
            {
                if (_disposed) return;
                try
                {
                    _core.PostWebMessageAsJson(json);
                    RevitLogger.Warn("[Bridge] Posted insert-deep-link to web.");
                }
                catch (Exception ex)
                {
                    RevitLogger.Warn($"[Bridge] Failed to post insert-deep-link to web: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Drops payloads lacking an operation id or phase. When already on the dispatcher thread,
        /// it posts inline, which keeps progress messages ordered with the main payload posted from
        /// the same delegate.
        /// </summary>
        public void SendIssueCaptureProgress(IssueCaptureProgressMessage message)
        {
            if (message is null || string.IsNullOrWhiteSpace(message.OperationId) || string.IsNullOrWhiteSpace(message.Phase))
            {
                RevitLogger.Warn("[Revit.Issue.Progress] empty progress payload dropped.");
                return;
            }

            if (_dispatcher.CheckAccess())
            {
                PostIssueCaptureProgress(message);
                return;
            }

            _dispatcher.InvokeAsync(() => PostIssueCaptureProgress(message));
        }

        /// <summary>
        /// Serialization and posting both sit inside the try block, so any failure becomes a
        /// warning instead of reaching the caller.
        /// </summary>
        private void PostIssueCaptureProgress(IssueCaptureProgressMessage message)
        {
            if (_disposed) return;
            try
            {
                var json = JsonConvert.SerializeObject(message, WireSettings);
                _core.PostWebMessageAsJson(json);
                RevitLogger.Debug($"[Revit.Issue.Progress] posted; operationId={message.OperationId}; mode={message.CaptureMode}; phase={message.Phase}.");
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Issue.Progress] failed to post; operationId={message.OperationId}; phase={message.Phase}: {ex.Message}");
            }
        }

        /// <summary>
        /// Same rules as SendIssueCaptureProgress, but with the screenshot progress message type
        /// and log scope.
        /// </summary>
        public void SendRevitScreenshotProgress(RevitScreenshotProgressMessage message)
        {
            if (message is null || string.IsNullOrWhiteSpace(message.OperationId) || string.IsNullOrWhiteSpace(message.Phase))
            {
                RevitLogger.Warn("[Revit.Screenshot.Progress] empty progress payload dropped.");
                return;
            }

            if (_dispatcher.CheckAccess())
            {
                PostRevitScreenshotProgress(message);
                return;
            }

            _dispatcher.InvokeAsync(() => PostRevitScreenshotProgress(message));
        }

        private void PostRevitScreenshotProgress(RevitScreenshotProgressMessage message)
        {
            if (_disposed) return;
            try
            {
                var json = JsonConvert.SerializeObject(message, WireSettings);
                _core.PostWebMessageAsJson(json);
                RevitLogger.Debug($"[Revit.Screenshot.Progress] posted; operationId={message.OperationId}; mode={message.CaptureMode}; phase={message.Phase}.");
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Screenshot.Progress] failed to post; operationId={message.OperationId}; phase={message.Phase}: {ex.Message}");
            }
        }

        /// <summary>
        /// Pushes a create-issue-from-selection message to the web after selection capture
        /// on the Revit main thread (metadata + optional PNG).
        /// </summary>
        public void SendCreateIssueFromSelection(CapturedRevitIssueMessage captured)
        {
            // A payload without a model id is dropped. Its temp PNG is still deleted, so no file
            // is left behind on this path.
            if (captured is null || string.IsNullOrWhiteSpace(captured.Message.ModelId))
            {
                RevitLogger.Warn("[Revit.Issue] create-issue-from-selection empty payload; dropped.");
                DeleteTempScreenshot(captured?.ScreenshotPath);
                return;
            }

            // The async delegate runs on the dispatcher; ConfigureAwait(true) below keeps every
            // continuation there, which the WebView2 posts require.
            _dispatcher.InvokeAsync(async () =>
            {
                // Disposal between queueing and running still deletes the temp file before
                // returning.
                if (_disposed)
                {
                    DeleteTempScreenshot(captured.ScreenshotPath);
                    return;
                }

                try
                {
                    var operationId = captured.Message.OperationId;
                    var captureMode = captured.Message.CaptureMode;
                    // The helper returns null on every failure, so the issue message is still
                    // posted, just without a screenshot key. It reports the RequestingUploadUrl
                    // and UploadingScreenshot phases through the callback.
                    var objectKey = await TryUploadScreenshotAsync(
                            captured.ScreenshotPath,
                            operationId,
                            captureMode,
                            (phase, text) => SendIssueCaptureProgress(new IssueCaptureProgressMessage
                            {
                                OperationId = captured.Message.OperationId,
                                CaptureMode = captured.Message.CaptureMode,
                                Phase = phase,
                                Message = text,
                            }),
                            "[Revit.Issue]")
                        .ConfigureAwait(true);
                    // ScreenshotObjectKey stays unset on failure; WireSettings then leaves it out
                    // of the JSON.
                    if (!string.IsNullOrWhiteSpace(objectKey))
                    {
                        captured.Message.ScreenshotObjectKey = objectKey;
                    }

                    // The phase order the page sees is the upload phases (when a file exists),
                    // then OpeningComposer, then the payload, then Ready.
                    SendIssueCaptureProgress(new IssueCaptureProgressMessage
                    {
                        OperationId = captured.Message.OperationId,
                        CaptureMode = captured.Message.CaptureMode,
                        Phase = IssueCaptureProgressPhases.OpeningComposer,
                        Message = "Открываю форму замечания...",
                    });

                    // The main create-issue message. It goes out only after the upload attempt has
                    // finished, so it can carry the object key.
                    var json = JsonConvert.SerializeObject(captured.Message, WireSettings);
                    _core.PostWebMessageAsJson(json);
                    // Ready is sent only after PostWebMessageAsJson returned without throwing.
                    SendIssueCaptureProgress(new IssueCaptureProgressMessage
                    {
                        OperationId = captured.Message.OperationId,
                        CaptureMode = captured.Message.CaptureMode,
                        Phase = IssueCaptureProgressPhases.Ready,
                        Message = "Форма замечания готова.",
                    });
                    RevitLogger.Info(
                        $"[Revit.Issue] Posted create-issue-from-selection to web; modelIdPrefix={ShortId(captured.Message.ModelId)}; operationId={captured.Message.OperationId}; mode={captured.Message.CaptureMode}; elements={captured.Message.Elements.Count}; hasScreenshot={!string.IsNullOrWhiteSpace(captured.Message.ScreenshotObjectKey)}.");
                }
                catch (Exception ex)
                {
                    // Any failure in the block above (posting, serializing) reports a Failed phase
                    // whose Reason is only the exception's type name.
                    SendIssueCaptureProgress(new IssueCaptureProgressMessage
                    {
                        OperationId = captured.Message.OperationId,
                        CaptureMode = captured.Message.CaptureMode,
                        Phase = IssueCaptureProgressPhases.Failed,
                        Message = "Не удалось открыть форму замечания.",
                        Severity = "error",
                        Reason = ex.GetType().Name,
                    });
                    RevitLogger.Error(
                        $"[Revit.Issue] Failed to post create-issue-from-selection; modelIdPrefix={ShortId(captured.Message.ModelId)}; operationId={captured.Message.OperationId}; elements={captured.Message.Elements.Count}.",
                        ex);
                }
                finally
                {
                    // Runs after success or failure. The temp PNG never outlives this delegate,
                    // including when the upload was skipped.
                    DeleteTempScreenshot(captured.ScreenshotPath);
                }
            });
        }

        /// <summary>
        /// Mirrors SendCreateIssueFromSelection for standalone screenshots: the same upload helper,
        /// the same temp-file cleanup and the same phase constants, with screenshot-specific
        /// progress messages and a log line that counts Selection instead of Elements.
        /// </summary>
        public void SendRevitScreenshotCaptured(CapturedRevitScreenshotMessage captured)
        {
            if (captured is null || string.IsNullOrWhiteSpace(captured.Message.ModelId))
            {
                RevitLogger.Warn("[Revit.Screenshot] empty payload dropped.");
                DeleteTempScreenshot(captured?.ScreenshotPath);
                return;
            }

            _dispatcher.InvokeAsync(async () =>
            {
                if (_disposed)
                {
                    DeleteTempScreenshot(captured.ScreenshotPath);
                    return;
                }

                try
                {
                    var operationId = captured.Message.OperationId;
                    var captureMode = captured.Message.CaptureMode;
                    // Upload failure is not fatal here either: the screenshot payload is posted
                    // without an object key.
                    var objectKey = await TryUploadScreenshotAsync(
                            captured.ScreenshotPath,
                            operationId,
                            captureMode,
                            (phase, text) => SendRevitScreenshotProgress(new RevitScreenshotProgressMessage
                            {
                                OperationId = captured.Message.OperationId,
                                CaptureMode = captured.Message.CaptureMode,
                                Phase = phase,
                                Message = text,
                            }),
                            "[Revit.Screenshot]")
                        .ConfigureAwait(true);
                    if (!string.IsNullOrWhiteSpace(objectKey))
                    {
                        captured.Message.ScreenshotObjectKey = objectKey;
                    }

                    SendRevitScreenshotProgress(new RevitScreenshotProgressMessage
                    {
                        OperationId = captured.Message.OperationId,
                        CaptureMode = captured.Message.CaptureMode,
                        Phase = IssueCaptureProgressPhases.OpeningComposer,
                        Message = "Открываю форму скриншота...",
                    });

                    // The screenshot payload is posted between the OpeningComposer and Ready
                    // progress messages.
                    var json = JsonConvert.SerializeObject(captured.Message, WireSettings);
                    _core.PostWebMessageAsJson(json);
                    SendRevitScreenshotProgress(new RevitScreenshotProgressMessage
                    {
                        OperationId = captured.Message.OperationId,
                        CaptureMode = captured.Message.CaptureMode,
                        Phase = IssueCaptureProgressPhases.Ready,
                        Message = "Скриншот готов.",
                    });
                    RevitLogger.Info(
                        $"[Revit.Screenshot] Posted screenshot payload to web; modelIdPrefix={ShortId(captured.Message.ModelId)}; operationId={captured.Message.OperationId}; selected={captured.Message.Selection.Count}; hasScreenshot={!string.IsNullOrWhiteSpace(captured.Message.ScreenshotObjectKey)}.");
                }
                catch (Exception ex)
                {
                    SendRevitScreenshotProgress(new RevitScreenshotProgressMessage
                    {
                        OperationId = captured.Message.OperationId,
                        CaptureMode = captured.Message.CaptureMode,
                        Phase = IssueCaptureProgressPhases.Failed,
                        Message = "Не удалось открыть форму скриншота.",
                        Severity = "error",
                        Reason = ex.GetType().Name,
                    });
                    RevitLogger.Error(
                        $"[Revit.Screenshot] Failed to post screenshot payload; modelIdPrefix={ShortId(captured.Message.ModelId)}; operationId={captured.Message.OperationId}.",
                        ex);
                }
                finally
                {
                    DeleteTempScreenshot(captured.ScreenshotPath);
                }
            });
        }

        /// <summary>
        /// Returns the object key of the uploaded PNG, or null when there is nothing to upload or
        /// any step fails. The steps are: check the file exists and is non-empty, read WebView
        /// cookies, ask the API for a presigned upload, then PUT the bytes. Callers treat null as
        /// "no screenshot".
        /// </summary>
        private async System.Threading.Tasks.Task<string?> TryUploadScreenshotAsync(
            string? screenshotPath,
            string operationId,
            string captureMode,
            Action<string, string> progress,
            string logScope)
        {
            // A missing path or file skips the upload silently. The callers delete the path
            // themselves afterwards.
            if (string.IsNullOrWhiteSpace(screenshotPath) || !File.Exists(screenshotPath))
            {
                return null;
            }

            try
            {
                var fileInfo = new FileInfo(screenshotPath);
                // A zero-length file would upload an empty image, so it is skipped with a warning.
                if (fileInfo.Length <= 0)
                {
                    RevitLogger.Warn($"{logScope} screenshot upload skipped: empty PNG.");
                    return null;
                }

                // The API call is authorized only by the page's cookies. Without them there is no
                // point asking for a presigned URL.
                var cookieHeader = await BuildCookieHeaderAsync(logScope).ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(cookieHeader))
                {
                    RevitLogger.Warn($"{logScope} screenshot upload skipped: WebView auth cookies unavailable.");
                    return null;
                }

                // The path is absolute, so it replaces any path on BaseUri: a base with a sub-path
                // still targets the host root.
                var presignUrl = new Uri(_settings.BaseUri, "/api/uploads/presign");
                var presignBody = JsonConvert.SerializeObject(new
                {
                    filename = fileInfo.Name,
                    contentType = "image/png",
                    size = fileInfo.Length,
                });

                using var request = new HttpRequestMessage(HttpMethod.Post, presignUrl);
                // TryAddWithoutValidation passes the joined "name=value; name=value" string
                // through without header-format checks.
                request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                request.Content = new StringContent(presignBody, Encoding.UTF8, "application/json");
                // The progress callback is optional; a null callback simply skips the phase
                // notifications.
                progress?.Invoke(IssueCaptureProgressPhases.RequestingUploadUrl, "Готовлю загрузку скриншота...");

                RevitLogger.Info($"{logScope} Screenshot presign request prepared; cookieCount={CountCookiePairs(cookieHeader)}; size={fileInfo.Length}; apiHost={presignUrl.Host}.");
                RevitLogger.Debug($"{logScope} Requesting screenshot presign; size={fileInfo.Length}; operationId={operationId}; mode={captureMode}; apiHost={presignUrl.Host}.");
                // The shared static HttpClient is used, so cookies reach the API only through the
                // explicit header above.
                using var response = await Http.SendAsync(request).ConfigureAwait(true);
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                    // Only the error or message field of the body is logged, through
                    // SafeHttpError, not the raw response.
                    RevitLogger.Warn($"{logScope} screenshot presign failed; status={(int)response.StatusCode}; response={SafeHttpError(errorBody)}.");
                    return null;
                }

                RevitLogger.Info($"{logScope} Screenshot presign authorized; status={(int)response.StatusCode}.");
                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                // A body that is not a JSON object throws here and is handled by the catch below
                // as a failed upload.
                var parsed = JObject.Parse(raw);
                var uploadUrl = parsed.Value<string>("uploadUrl");
                var objectKey = parsed.Value<string>("objectKey");
                // Both fields are needed: the URL to PUT to, and the key the web needs to find the
                // uploaded file.
                if (string.IsNullOrWhiteSpace(uploadUrl) || string.IsNullOrWhiteSpace(objectKey))
                {
                    RevitLogger.Warn($"{logScope} screenshot presign response missing uploadUrl/objectKey.");
                    return null;
                }

                progress?.Invoke(IssueCaptureProgressPhases.UploadingScreenshot, "Загружаю скриншот...");
                // The PUT goes to the presigned URL as returned and carries no cookie header. A
                // non-success status throws.
                await PutScreenshotAsync(uploadUrl!, screenshotPath!, fileInfo.Length).ConfigureAwait(true);
                RevitLogger.Info($"{logScope} Screenshot uploaded; size={fileInfo.Length}; operationId={operationId}; mode={captureMode}; objectKeySuffix={Suffix(objectKey)}.");
                return objectKey;
            }
            catch (Exception ex)
            {
                // Every exception, including a failed PUT, ends here and yields null, so the
                // caller carries on without a screenshot.
                RevitLogger.Warn($"{logScope} screenshot upload failed; continuing without screenshot: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Streams the file as the request body with an explicit image/png type and the length
        /// measured earlier, so the file is not read into memory first.
        /// </summary>
        private static async System.Threading.Tasks.Task PutScreenshotAsync(string uploadUrl, string screenshotPath, long size)
        {
            using var file = File.OpenRead(screenshotPath);
            using var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl);
            request.Content = new StreamContent(file);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            // The length comes from the earlier FileInfo, not from the stream, so the file must
            // not change between the presign request and this call.
            request.Content.Headers.ContentLength = size;
            using var response = await Http.SendAsync(request).ConfigureAwait(true);
            // A rejected PUT throws, so TryUploadScreenshotAsync will not return an object key for
            // bytes that never arrived.
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException("PUT failed with status " + (int)response.StatusCode);
            }
        }

        /// <summary>
        /// Runs the origin check, then parses the JSON, then dispatches. Handlers that touch the
        /// model only validate the payload here and pass the work to the executor for the Revit API
        /// context.
        /// </summary>
        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Origin allowlist first — never trust a message from a foreign Source.
            if (!IsOriginAllowed(e))
            {
                RevitLogger.Warn("[Bridge] Dropped web message from untrusted origin: " + SafeSource(e));
                return;
            }

            string type;
            JObject payload;
            try
            {
                // JObject.Parse throws for arrays or primitive JSON values, so only object-shaped
                // messages get past this point.
                payload = JObject.Parse(e.WebMessageAsJson);
                // A missing type becomes empty and falls through to the default branch as an
                // unknown type.
                type = payload.Value<string>("type") ?? string.Empty;
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Bridge] Malformed web message dropped: {ex.Message}");
                return;
            }

            // The case labels are the BridgeMessageTypes constants; a string not among them is
            // logged and ignored.
            switch (type)
            {
                case BridgeMessageTypes.ZoomToElement:
                    HandleZoomToElement(payload);
                    break;
                case BridgeMessageTypes.ShowElements:
                    HandleShowElements(payload);
                    break;
                case BridgeMessageTypes.HighlightElements:
                    HandleHighlightElements(payload);
                    break;
                case BridgeMessageTypes.ApplyViewpoint:
                    HandleApplyViewpoint(payload);
                    break;
                case BridgeMessageTypes.CopyLinkToSelected:
                    // No payload fields are read for this message; the link comes from the current
                    // Revit selection.
                    _executor.RunOnRevit(CopyLinkToSelected);
                    break;
                case BridgeMessageTypes.UnreadCountUpdated:
                    HandleUnreadCountUpdated(payload);
                    break;
                case BridgeMessageTypes.RequestCurrentModel:
                    HandleRequestCurrentModel();
                    break;
                case BridgeMessageTypes.RevitSessionContext:
                    HandleRevitSessionContext(payload);
                    break;
                default:
                    RevitLogger.Warn($"[Bridge] Unknown web message type dropped: '{type}'.");
                    break;
            }
        }

        /// <summary>
        /// The web publishes the authenticated organization through this message;
        /// heartbeats wait until it is known.
        /// </summary>
        private void HandleRevitSessionContext(JObject payload)
        {
            // The value is trimmed, so whitespace-only input counts as missing.
            var organizationId = payload.Value<string>("organizationId")?.Trim() ?? string.Empty;
            if (organizationId.Length == 0)
            {
                RevitLogger.Warn("[Revit.Instance] revit-session-context missing organizationId; heartbeat paused.");
                // Clearing the organization makes later timer ticks skip the heartbeat until a
                // valid context arrives; the timer itself keeps running.
                _organizationId = null;
                return;
            }

            // Ordinal comparison, so a change of case counts as a new organization.
            if (!string.Equals(_organizationId, organizationId, StringComparison.Ordinal))
            {
                RevitLogger.Info($"[Revit.Instance] Session organization changed; organizationIdPrefix={ShortId(organizationId)}; instanceIdPrefix={ShortId(_instanceId)}.");
                _organizationId = organizationId;
                // A new organization forces the next sync to POST the register endpoint instead of
                // the heartbeat endpoint.
                _instanceRegistered = false;
            }

            // The provider's fresh model is preferred. With no model at all, nothing is synced
            // yet, and the organization just waits for SendCurrentModel.
            var model = _currentModelProvider?.Invoke() ?? _heartbeatModel;
            if (model is not null)
            {
                OnCurrentModelChanged(model);
            }
        }

        /// <summary>
        /// Records the model the heartbeat reports and triggers an immediate sync. It is called
        /// both when Revit's model changes and when the web re-sends its session context.
        /// </summary>
        private void OnCurrentModelChanged(RevitModelIdentity identity)
        {
            var previous = _heartbeatModel;
            _heartbeatModel = identity;
            // Registration resets only when the ModelId differs. Re-sending the same model keeps
            // the instance registered and acts as an extra heartbeat.
            if (previous is null || !string.Equals(previous.ModelId, identity.ModelId, StringComparison.Ordinal))
            {
                _instanceRegistered = false;
                RevitLogger.Info($"[Revit.Instance] Current model changed; modelIdPrefix={ShortId(identity.ModelId)}; sourceKind={identity.SourceKind}; titleLength={(identity.Title ?? string.Empty).Length}.");
            }

            // The reason string only labels log lines: "model-initial" on the first model,
            // "model-changed" afterwards.
            QueueInstanceSync(previous is null ? "model-initial" : "model-changed");
        }

        /// <summary>
        /// Marshals onto the dispatcher, because the sync touches the WebView2 cookie manager and
        /// unsynchronized flag fields.
        /// </summary>
        private void QueueInstanceSync(string reason)
        {
            if (_disposed) return;
            // On the dispatcher thread the sync starts inline, running until its first await.
            if (_dispatcher.CheckAccess())
            {
                StartInstanceSync(reason);
                return;
            }

            _dispatcher.InvokeAsync(() => StartInstanceSync(reason));
        }

        /// <summary>
        /// An async void entry point, so a sync can be started from synchronous callers;
        /// RegisterOrHeartbeatRevitInstanceAsync catches its own exceptions.
        /// </summary>
        private async void StartInstanceSync(string reason)
        {
            await RegisterOrHeartbeatRevitInstanceAsync(reason).ConfigureAwait(true);
        }

        /// <summary>
        /// Performs one register or heartbeat round trip. On success it polls approvals and then
        /// queued tool calls, in that order, using the same cookie header. Every failure path only
        /// increments the counter and logs, so the next timer tick retries.
        /// </summary>
        private async System.Threading.Tasks.Task RegisterOrHeartbeatRevitInstanceAsync(string reason)
        {
            // Because the in-flight flag stays set through the approval prompts awaited below, a
            // modal approval dialog suppresses all heartbeats until it is answered.
            if (_disposed || _heartbeatInFlight) return;
            var model = _heartbeatModel;
            var organizationId = _organizationId;
            // The model and organization are read once into locals, so the request body stays
            // consistent even if either field changes during the awaits.
            if (model is null)
            {
                RevitLogger.Debug($"[Revit.Instance] Heartbeat skipped: current model is missing; reason={reason}.");
                return;
            }
            // The timer is not created until this check passes, so no ticks happen before an
            // organization is known.
            if (string.IsNullOrWhiteSpace(organizationId))
            {
                RevitLogger.Debug($"[Revit.Instance] Heartbeat skipped: organization context is missing; modelIdPrefix={ShortId(model.ModelId)}; reason={reason}.");
                return;
            }

            // Set only after the early returns. The finally block below clears it on every path
            // that got this far.
            _heartbeatInFlight = true;
            try
            {
                // The first successful precondition check starts the repeating timer; later calls
                // find it already created.
                EnsureHeartbeatTimer();
                var cookieHeader = await BuildCookieHeaderAsync("[Revit.Instance]").ConfigureAwait(true);
                // Missing cookies count as a failure but keep the registered flag unchanged.
                if (string.IsNullOrWhiteSpace(cookieHeader))
                {
                    _heartbeatFailures++;
                    RevitLogger.Warn($"[Revit.Instance] Registration skipped: WebView auth cookies unavailable; organizationIdPrefix={ShortId(organizationId)}; modelIdPrefix={ShortId(model.ModelId)}; failures={_heartbeatFailures}.");
                    return;
                }

                // An unregistered instance POSTs to the collection endpoint; a registered one
                // POSTs to its own heartbeat path. Both send the same body.
                var path = _instanceRegistered
                    ? "/api/revit/instances/" + Uri.EscapeDataString(_instanceId) + "/heartbeat"
                    : "/api/revit/instances";
                var endpoint = new Uri(_settings.BaseUri, path);
                // The full body, including Revit version data and capabilities, is sent on every
                // heartbeat, not just on registration. WireSettings omits null values.
                var body = JsonConvert.SerializeObject(new
                {
                    instanceId = _instanceId,
                    organizationId = organizationId,
                    modelId = model.ModelId,
                    revitVersion = RevitApp.RevitVersion,
                    revitVersionNumber = RevitApp.RevitVersionNumber,
                    revitVersionName = RevitApp.RevitVersionName,
                    revitUpdate = RevitApp.RevitUpdate,
                    revitBuild = RevitApp.RevitBuild,
                    title = model.Title ?? string.Empty,
                    capabilities = BuildInstanceCapabilities(),
                }, WireSettings);

                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                RevitLogger.Debug($"[Revit.Instance] Sending heartbeat; registered={_instanceRegistered}; reason={reason}; organizationIdPrefix={ShortId(organizationId)}; modelIdPrefix={ShortId(model.ModelId)}; instanceIdPrefix={ShortId(_instanceId)}; revitUpdatePresent={!string.IsNullOrWhiteSpace(RevitApp.RevitUpdate)}; revitBuildPresent={!string.IsNullOrWhiteSpace(RevitApp.RevitBuild)}; apiHost={endpoint.Host}.");
                // The shared HttpClient is used; cookies travel only in the explicit header.
                using var response = await Http.SendAsync(request).ConfigureAwait(true);
                // A rejected call returns before the polls, so approvals and tool calls are only
                // fetched after the server accepted this instance.
                if (!response.IsSuccessStatusCode)
                {
                    _heartbeatFailures++;
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        RevitLogger.Warn($"[Revit.Instance] Heartbeat rejected by auth/session; status={(int)response.StatusCode}; organizationIdPrefix={ShortId(organizationId)}; modelIdPrefix={ShortId(model.ModelId)}; failures={_heartbeatFailures}.");
                    }
                    else
                    {
                        RevitLogger.Warn($"[Revit.Instance] Heartbeat rejected; status={(int)response.StatusCode}; organizationIdPrefix={ShortId(organizationId)}; modelIdPrefix={ShortId(model.ModelId)}; failures={_heartbeatFailures}.");
                    }
                    // A 404 is the only status that clears registration, so the next tick
                    // re-registers instead of calling an unknown heartbeat path. A 401 or 403
                    // keeps the flag.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        _instanceRegistered = false;
                    }

                    return;
                }

                // Captured only to choose between the "Registered" and "Heartbeat accepted" log
                // wording.
                var wasRegistered = _instanceRegistered;
                _instanceRegistered = true;
                _heartbeatFailures = 0;
                RevitLogger.Info($"[Revit.Instance] {(wasRegistered ? "Heartbeat accepted" : "Registered")}; organizationIdPrefix={ShortId(organizationId)}; modelIdPrefix={ShortId(model.ModelId)}; instanceIdPrefix={ShortId(_instanceId)}; revitVersion={RevitApp.RevitVersion}; revitUpdatePresent={!string.IsNullOrWhiteSpace(RevitApp.RevitUpdate)}; revitBuildPresent={!string.IsNullOrWhiteSpace(RevitApp.RevitBuild)}.");
                // Approvals are awaited before tool invocations, so a tool call queued in the same
                // round is only polled after every prompt in this batch has been answered.
                await PollPendingApprovalsAsync(cookieHeader, organizationId, model.ModelId).ConfigureAwait(true);
                await PollQueuedToolInvocationsAsync(cookieHeader, organizationId, model.ModelId).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Transport errors and exceptions from the two polls that escape them land here
                // and count as a heartbeat failure.
                _heartbeatFailures++;
                RevitLogger.Warn($"[Revit.Instance] Heartbeat failed; organizationIdPrefix={ShortId(organizationId)}; modelIdPrefix={ShortId(model.ModelId)}; failures={_heartbeatFailures}; reason={ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // Cleared even after exceptions; otherwise every later tick would be dropped by
                // the guard above.
                _heartbeatInFlight = false;
            }
        }

        /// <summary>
        /// Creates the timer once, at Background priority on the bridge's dispatcher, with the
        /// interval from settings. Each tick only queues a sync, so the in-flight guard decides
        /// whether it runs.
        /// </summary>
        private void EnsureHeartbeatTimer()
        {
            if (_heartbeatTimer is not null) return;
            _heartbeatTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = _settings.InstanceHeartbeatInterval,
            };
            // The lambda captures this bridge. The timer keeps firing until Dispose stops it, and
            // QueueInstanceSync ignores ticks after disposal.
            _heartbeatTimer.Tick += (sender, args) => QueueInstanceSync("timer");
            _heartbeatTimer.Start();
            RevitLogger.Info($"[Revit.Instance] Heartbeat timer started; intervalSeconds={(int)_settings.InstanceHeartbeatInterval.TotalSeconds}; instanceIdPrefix={ShortId(_instanceId)}.");
        }

        /// <summary>
        /// Static description advertised in every register and heartbeat body: schema version 1,
        /// live mode, approval required, and the six tool names this plugin accepts.
        /// </summary>
        private static object BuildInstanceCapabilities()
        {
            return new
            {
                version = 1,
                mode = "live_revit",
                approvalRequired = true,
                supportedTools = new[]
                {
                    "get_model_summary",
                    "check_model_health",
                    "get_schedules",
                    "read_schedule_data",
                    "count_elements",
                    "create_document_file",
                },
            };
        }

        /// <summary>
        /// Fetches pending approvals for this instance and organization, then prompts for each
        /// object entry one after another. The flag prevents a second poll from overlapping while a
        /// dialog is open.
        /// </summary>
        private async System.Threading.Tasks.Task PollPendingApprovalsAsync(string cookieHeader, string organizationId, string modelId)
        {
            if (_approvalInFlight) return;
            _approvalInFlight = true;
            try
            {
                // The organization is passed as a query parameter; both path and query values are
                // escaped.
                var path = "/api/revit/instances/" + Uri.EscapeDataString(_instanceId) + "/approvals/pending?organizationId=" + Uri.EscapeDataString(organizationId);
                var endpoint = new Uri(_settings.BaseUri, path);
                using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                using var response = await Http.SendAsync(request).ConfigureAwait(true);
                if (!response.IsSuccessStatusCode)
                {
                    RevitLogger.Warn($"[Revit.Approval] Pending approval poll rejected; status={(int)response.StatusCode}; organizationIdPrefix={ShortId(organizationId)}; instanceIdPrefix={ShortId(_instanceId)}.");
                    return;
                }

                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                // A non-array body throws and is logged by the catch below as a failed poll.
                var approvals = JArray.Parse(raw);
                if (approvals.Count == 0)
                {
                    RevitLogger.Debug($"[Revit.Approval] Pending approval poll completed; count=0; modelIdPrefix={ShortId(modelId)}.");
                    return;
                }

                RevitLogger.Info($"[Revit.Approval] Pending approvals received; count={approvals.Count}; modelIdPrefix={ShortId(modelId)}; instanceIdPrefix={ShortId(_instanceId)}.");
                // Non-object entries are skipped. Each prompt is awaited, so the user sees one
                // dialog at a time.
                foreach (var approval in approvals.OfType<JObject>())
                {
                    await PromptAndDecideApprovalAsync(approval, cookieHeader, organizationId).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Approval] Pending approval poll failed; instanceIdPrefix={ShortId(_instanceId)}; reason={ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // Released in finally, so a failed poll never blocks later polls.
                _approvalInFlight = false;
            }
        }

        /// <summary>
        /// Shows a blocking Yes/No dialog on the dispatcher thread for one approval and posts the
        /// answer. It first re-checks that the approval is still pending, since earlier prompts in
        /// the same batch may have taken a while.
        /// </summary>
        private async System.Threading.Tasks.Task PromptAndDecideApprovalAsync(JObject approval, string cookieHeader, string organizationId)
        {
            var approvalId = approval.Value<string>("id") ?? string.Empty;
            // The id is added before the recheck, so an approval skipped as no longer pending, or
            // one whose decision post failed, is never prompted again by this bridge.
            if (string.IsNullOrWhiteSpace(approvalId) || !_promptedApprovalIds.Add(approvalId)) return;

            var toolName = approval.Value<string>("toolName") ?? string.Empty;
            var jobId = approval.Value<string>("jobId") ?? string.Empty;
            var summary = approval.Value<string>("requestSummary") ?? string.Empty;
            var context = approval["context"] as JObject;
            // Another client may already have decided, or the approval may have expired, while
            // earlier dialogs were open.
            if (!await IsApprovalStillPendingAsync(approvalId, cookieHeader, organizationId, toolName, jobId).ConfigureAwait(true))
            {
                return;
            }

            var promptText = BuildApprovalPromptText(toolName, summary, context);
            RevitLogger.Info($"[Revit.Approval] Prompting user; approvalIdPrefix={ShortId(approvalId)}; jobID={ShortId(jobId)}; toolName={toolName}; summaryLength={summary.Length}.");
            // Modal and defaulting to No. Nothing else runs on the dispatcher thread until the
            // user answers.
            var result = MessageBox.Show(
                promptText,
                "ixnonex @bim",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            // Any result other than Yes is sent as "deny"; the value becomes a path segment of the
            // decision endpoint.
            var decision = result == MessageBoxResult.Yes ? "approve" : "deny";
            await SendApprovalDecisionAsync(approvalId, decision, cookieHeader, organizationId, toolName, jobId).ConfigureAwait(true);
        }

        /// <summary>
        /// Re-fetches the pending list and looks for this exact id with ordinal comparison. An
        /// empty list returns false.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> IsApprovalStillPendingAsync(
            string approvalId,
            string cookieHeader,
            string organizationId,
            string toolName,
            string jobId)
        {
            try
            {
                var path = "/api/revit/instances/" + Uri.EscapeDataString(_instanceId) + "/approvals/pending?organizationId=" + Uri.EscapeDataString(organizationId);
                var endpoint = new Uri(_settings.BaseUri, path);
                using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                using var response = await Http.SendAsync(request).ConfigureAwait(true);
                if (!response.IsSuccessStatusCode)
                {
                    RevitLogger.Warn($"[Revit.Approval] Pending recheck rejected; status={(int)response.StatusCode}; approvalIdPrefix={ShortId(approvalId)}; jobID={ShortId(jobId)}; toolName={toolName}.");
                    // A rejected recheck returns true, so the user is still prompted; only a
                    // successful list without the id suppresses the prompt.
                    return true;
                }

                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                var approvals = JArray.Parse(raw);
                // Matching is on the "id" field only. Entries that are not objects are ignored, as
                // in the poll.
                var stillPending = approvals
                    .OfType<JObject>()
                    .Any(item => string.Equals(item.Value<string>("id"), approvalId, StringComparison.Ordinal));
                if (!stillPending)
                {
                    RevitLogger.Info($"[Revit.Approval] Native prompt skipped; approval already decided or expired. approvalIdPrefix={ShortId(approvalId)}; jobID={ShortId(jobId)}; toolName={toolName}.");
                }

                return stillPending;
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Approval] Pending recheck failed; approvalIdPrefix={ShortId(approvalId)}; jobID={ShortId(jobId)}; reason={ex.GetType().Name}: {ex.Message}");
                // An exception also returns true, for the same reason as a rejected recheck.
                return true;
            }
        }

        /// <summary>
        /// Builds the dialog text from the tool name, the summary and the optional context. Blank
        /// fields are left out instead of printed empty.
        /// </summary>
        private static string BuildApprovalPromptText(string toolName, string summary, JObject? context)
        {
            // The first non-null of display name, username and user id is used, falling back to a
            // fixed label. An empty-string display name is not null, so it is used as is.
            var initiator = context?.Value<string>("initiatorDisplayName")
                ?? context?.Value<string>("initiatorUsername")
                ?? context?.Value<string>("initiatorUserId")
                ?? "Пользователь ixnonex";
            var chatTitle = context?.Value<string>("chatTitle") ?? string.Empty;
            var modelTitle = context?.Value<string>("modelTitle") ?? string.Empty;
            var modelId = context?.Value<string>("modelId") ?? string.Empty;
            var text = new StringBuilder();
            text.AppendLine($"{initiator} запрашивает выполнение BIM-инструмента в вашей открытой модели.");
            text.AppendLine();
            if (!string.IsNullOrWhiteSpace(chatTitle)) text.AppendLine("Чат: " + chatTitle.Trim());
            if (!string.IsNullOrWhiteSpace(modelTitle)) text.AppendLine("Модель: " + modelTitle.Trim());
            else if (!string.IsNullOrWhiteSpace(modelId)) text.AppendLine("Модель ID: " + modelId.Trim());
            // A blank tool name is replaced by a generic label, so the tool line always appears.
            text.AppendLine("Инструмент: " + (string.IsNullOrWhiteSpace(toolName) ? "BIM-анализ" : toolName));
            if (!string.IsNullOrWhiteSpace(summary)) text.AppendLine("Запрос: " + summary.Trim());
            text.AppendLine();
            text.AppendLine("Разрешить выполнение?");
            return text.ToString();
        }

        /// <summary>
        /// Posts "approve" or "deny" for one approval. A rejected or failed post is only logged,
        /// and the approval stays in _promptedApprovalIds either way.
        /// </summary>
        private async System.Threading.Tasks.Task SendApprovalDecisionAsync(
            string approvalId,
            string decision,
            string cookieHeader,
            string organizationId,
            string toolName,
            string jobId)
        {
            try
            {
                // The decision string goes into the path unescaped; the caller only ever passes
                // "approve" or "deny".
                var path = "/api/revit/instances/" + Uri.EscapeDataString(_instanceId) + "/approvals/" + Uri.EscapeDataString(approvalId) + "/" + decision + "?organizationId=" + Uri.EscapeDataString(organizationId);
                var endpoint = new Uri(_settings.BaseUri, path);
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                using var response = await Http.SendAsync(request).ConfigureAwait(true);
                if (!response.IsSuccessStatusCode)
                {
                    RevitLogger.Warn($"[Revit.Approval] Decision rejected; status={(int)response.StatusCode}; decision={decision}; approvalIdPrefix={ShortId(approvalId)}; jobID={ShortId(jobId)}; toolName={toolName}.");
                    return;
                }

                RevitLogger.Info($"[Revit.Approval] Decision sent; decision={decision}; approvalIdPrefix={ShortId(approvalId)}; jobID={ShortId(jobId)}; toolName={toolName}.");
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Approval] Decision failed; approvalIdPrefix={ShortId(approvalId)}; decision={decision}; reason={ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches up to five queued tool invocations for this instance (limit=5) and runs them one
        /// after another, each on the Revit API context. The rest wait for later heartbeats.
        /// </summary>
        private async System.Threading.Tasks.Task PollQueuedToolInvocationsAsync(string cookieHeader, string organizationId, string modelId)
        {
            if (_toolInvocationInFlight) return;
            _toolInvocationInFlight = true;
            try
            {
                var path = "/api/revit/instances/" + Uri.EscapeDataString(_instanceId) + "/tool-invocations/queued?organizationId=" + Uri.EscapeDataString(organizationId) + "&limit=5";
                var endpoint = new Uri(_settings.BaseUri, path);
                using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                using var response = await Http.SendAsync(request).ConfigureAwait(true);
                if (!response.IsSuccessStatusCode)
                {
                    RevitLogger.Warn($"[Revit.Tool] Queued invocation poll rejected; status={(int)response.StatusCode}; organizationIdPrefix={ShortId(organizationId)}; modelIdPrefix={ShortId(modelId)}; instanceIdPrefix={ShortId(_instanceId)}.");
                    return;
                }

                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                // The body is deserialized into request objects; a JSON null yields an empty list
                // instead of a null.
                var invocations = JsonConvert.DeserializeObject<List<RemoteToolInvocationRequest>>(raw, WireSettings)
                    ?? new List<RemoteToolInvocationRequest>();
                if (invocations.Count == 0)
                {
                    RevitLogger.Debug($"[Revit.Tool] Queued invocation poll completed; count=0; modelIdPrefix={ShortId(modelId)}; instanceIdPrefix={ShortId(_instanceId)}.");
                    return;
                }

                RevitLogger.Info($"[Revit.Tool] Queued invocations received; count={invocations.Count}; modelIdPrefix={ShortId(modelId)}; instanceIdPrefix={ShortId(_instanceId)}.");
                // Sequential awaits, so at most one tool call from this bridge runs on Revit at a
                // time.
                foreach (var invocation in invocations)
                {
                    await ExecuteAndReportToolInvocationAsync(invocation, cookieHeader, organizationId).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Tool] Queued invocation poll failed; instanceIdPrefix={ShortId(_instanceId)}; reason={ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                _toolInvocationInFlight = false;
            }
        }

        /// <summary>
        /// Runs one invocation through the tool executor on Revit and posts either the result or a
        /// classified error. Invocations without a call id are skipped, since the completion
        /// endpoints need it.
        /// </summary>
        private async System.Threading.Tasks.Task ExecuteAndReportToolInvocationAsync(RemoteToolInvocationRequest invocation, string cookieHeader, string organizationId)
        {
            var callId = invocation.CallId ?? string.Empty;
            var toolName = invocation.ToolName ?? string.Empty;
            // Add returns false when the id is already running, which skips a duplicate delivered
            // while the first run is still in progress.
            if (string.IsNullOrWhiteSpace(callId) || !_runningToolInvocationIds.Add(callId))
            {
                return;
            }

            try
            {
                RevitLogger.Info($"[Revit.Tool] Starting; callIdPrefix={ShortId(callId)}; jobID={ShortId(invocation.JobId)}; toolName={toolName}; modelIdPrefix={ShortId(invocation.ModelId)}; argumentBytes={(invocation.ArgumentsJson ?? string.Empty).Length}.");
                // ExternalEvent bridges the WebView2 message thread with the Revit API thread.
                var result = await _executor.RunOnRevitAsync(app => _toolExecutor.Execute(app, invocation)).ConfigureAwait(true);
                // The result carries its own CallId and ToolName, and those values drive the
                // result endpoint below, not the request's.
                RevitLogger.Info($"[Revit.Tool] Execution produced result; callIdPrefix={ShortId(result.CallId)}; jobID={ShortId(invocation.JobId)}; toolName={result.ToolName}; resultBytes={(result.ResultJson ?? string.Empty).Length}; resultPreview=" + ToolResultPreview(result.ResultJson) + ".");
                // This call is inside the try block, so a failed result post also falls into the
                // catch and is reported through the error endpoint.
                await SendToolResultAsync(result, cookieHeader, organizationId).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                RevitLogger.Error($"[Revit.Tool] Execution failed; callIdPrefix={ShortId(callId)}; jobID={ShortId(invocation.JobId)}; toolName={toolName}; reason={ex.GetType().Name}: {ex.Message}.", null);
                // Every error is reported as non-retryable with a generic message. Only the code
                // from ClassifyToolError and the exception type name identify the cause.
                await SendToolErrorAsync(new RemoteToolInvocationError
                {
                    CallId = callId,
                    ToolName = toolName,
                    ErrorCode = ClassifyToolError(ex),
                    ErrorType = ex.GetType().Name,
                    Message = "Remote Revit tool execution failed.",
                    IsRetryable = false,
                }, cookieHeader, organizationId).ConfigureAwait(true);
            }
            finally
            {
                // Removed on every path, so the same call id can run again if the server queues it
                // again.
                _runningToolInvocationIds.Remove(callId);
            }
        }

        /// <summary>
        /// Posts the serialized result to the tool invocation's result endpoint. A rejected status
        /// is only logged. Exceptions reach the caller, which then reports an error instead.
        /// </summary>
        private async System.Threading.Tasks.Task SendToolResultAsync(RemoteToolInvocationResult result, string cookieHeader, string organizationId)
        {
            // The path is built from the result's own call id, so the result must echo the
            // request's id to complete the right invocation.
            var endpoint = BuildToolInvocationCompletionEndpoint(result.CallId, "result", organizationId);
            var body = JsonConvert.SerializeObject(result, WireSettings);
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request).ConfigureAwait(true);
            if (!response.IsSuccessStatusCode)
            {
                RevitLogger.Warn($"[Revit.Tool] Result callback rejected; status={(int)response.StatusCode}; callIdPrefix={ShortId(result.CallId)}; toolName={result.ToolName}.");
                return;
            }

            RevitLogger.Info($"[Revit.Tool] Result callback accepted; callIdPrefix={ShortId(result.CallId)}; toolName={result.ToolName}; resultBytes={(result.ResultJson ?? string.Empty).Length}; resultPreview=" + ToolResultPreview(result.ResultJson) + ".");
        }

        /// <summary>
        /// Posts the error to the tool invocation's error endpoint. A rejected status is logged;
        /// exceptions escape to the caller's catch block, which is where this method was called
        /// from, so they are not reported again.
        /// </summary>
        private async System.Threading.Tasks.Task SendToolErrorAsync(RemoteToolInvocationError error, string cookieHeader, string organizationId)
        {
            var endpoint = BuildToolInvocationCompletionEndpoint(error.CallId, "error", organizationId);
            var body = JsonConvert.SerializeObject(error, WireSettings);
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request).ConfigureAwait(true);
            if (!response.IsSuccessStatusCode)
            {
                RevitLogger.Warn($"[Revit.Tool] Error callback rejected; status={(int)response.StatusCode}; callIdPrefix={ShortId(error.CallId)}; toolName={error.ToolName}; errorCode={error.ErrorCode}.");
                return;
            }

            RevitLogger.Info($"[Revit.Tool] Error callback accepted; callIdPrefix={ShortId(error.CallId)}; toolName={error.ToolName}; errorCode={error.ErrorCode}.");
        }

        /// <summary>
        /// Builds the absolute path
        /// "/api/revit/instances/{instance}/tool-invocations/{call}/{suffix}?organizationId=...",
        /// escaping the ids; the suffix is "result" or "error".
        /// </summary>
        private Uri BuildToolInvocationCompletionEndpoint(string callId, string suffix, string organizationId)
        {
            var path = "/api/revit/instances/" + Uri.EscapeDataString(_instanceId)
                + "/tool-invocations/" + Uri.EscapeDataString(callId) + "/" + suffix
                + "?organizationId=" + Uri.EscapeDataString(organizationId);
            return new Uri(_settings.BaseUri, path);
        }

        /// <summary>
        /// Maps an exception to an error code by type and message text. Checks run in order: a
        /// message containing both "Unsupported remote tool" and "model" gives "unsupported_tool",
        /// because the first check wins.
        /// </summary>
        private static string ClassifyToolError(Exception ex)
        {
            // Case-insensitive substring test on the message. For example, "unsupported remote
            // tool: foo" matches here.
            if (ex is InvalidOperationException && ex.Message.IndexOf("Unsupported remote tool", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "unsupported_tool";
            }
            // Any other InvalidOperationException whose message mentions "model" in any case is
            // treated as a model mismatch.
            if (ex is InvalidOperationException && ex.Message.IndexOf("model", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "model_mismatch";
            }
            if (ex is JsonException)
            {
                return "invalid_arguments";
            }
            return "tool_execution_failed";
        }

        /// <summary>
        /// Public entry used by the host and by Dispose. It marshals to the dispatcher like
        /// QueueInstanceSync, but without the disposed check, so it still runs during teardown.
        /// </summary>
        public void DisconnectRevitInstance(string reason)
        {
            if (_dispatcher.CheckAccess())
            {
                StartDisconnectRevitInstance(reason);
                return;
            }

            _dispatcher.InvokeAsync(() => StartDisconnectRevitInstance(reason));
        }

        /// <summary>
        /// An async void starter, so the synchronous caller returns at the first await.
        /// DisconnectRevitInstanceAsync catches its own exceptions.
        /// </summary>
        private async void StartDisconnectRevitInstance(string reason)
        {
            await DisconnectRevitInstanceAsync(reason).ConfigureAwait(true);
        }

        /// <summary>
        /// Tells the server this instance is leaving. It does nothing unless a registration is
        /// active and an organization is known, since the disconnect path needs both.
        /// </summary>
        private async System.Threading.Tasks.Task DisconnectRevitInstanceAsync(string reason)
        {
            var organizationId = _organizationId;
            // The registered flag and organization are read before any await, so a later change
            // does not affect this attempt.
            if (!_instanceRegistered || string.IsNullOrWhiteSpace(organizationId))
            {
                RevitLogger.Debug($"[Revit.Instance] Disconnect skipped; registered={_instanceRegistered}; hasOrganization={!string.IsNullOrWhiteSpace(organizationId)}; reason={reason}.");
                return;
            }

            try
            {
                var cookieHeader = await BuildCookieHeaderAsync("[Revit.Instance]").ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(cookieHeader))
                {
                    RevitLogger.Warn($"[Revit.Instance] Disconnect skipped: WebView auth cookies unavailable; instanceIdPrefix={ShortId(_instanceId)}.");
                    return;
                }

                var path = "/api/revit/instances/" + Uri.EscapeDataString(_instanceId) + "/disconnect?organizationId=" + Uri.EscapeDataString(organizationId);
                var endpoint = new Uri(_settings.BaseUri, path);
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                using var response = await Http.SendAsync(request).ConfigureAwait(true);
                if (!response.IsSuccessStatusCode)
                {
                    RevitLogger.Warn($"[Revit.Instance] Disconnect rejected; status={(int)response.StatusCode}; organizationIdPrefix={ShortId(organizationId)}; instanceIdPrefix={ShortId(_instanceId)}.");
                    return;
                }

                // Cleared only on success; after a failed disconnect the flag stays set, and the
                // next sync would use the heartbeat path.
                _instanceRegistered = false;
                RevitLogger.Info($"[Revit.Instance] Disconnected; organizationIdPrefix={ShortId(organizationId)}; instanceIdPrefix={ShortId(_instanceId)}; reason={reason}.");
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Instance] Disconnect failed; instanceIdPrefix={ShortId(_instanceId)}; reason={ex.Message}");
            }
        }

        /// <summary>
        /// Answers the page's request from the provider only, not from _heartbeatModel. With no
        /// provider or no open model nothing is sent.
        /// </summary>
        private void HandleRequestCurrentModel()
        {
            var identity = _currentModelProvider?.Invoke();
            if (identity is null)
            {
                RevitLogger.Warn("[Bridge] request-current-model ignored: no cached model.");
                return;
            }

            RevitLogger.Debug($"[Bridge] request-current-model accepted; modelIdPrefix={ShortId(identity.ModelId)}.");
            // Reusing SendCurrentModel also triggers a heartbeat sync through
            // OnCurrentModelChanged.
            SendCurrentModel(identity);
        }

        private void HandleZoomToElement(JObject payload)
        {
            // Strict shape check: { type, modelId, elementUniqueId }. Any other shape is
            // refused before it ever reaches a Revit API call.
            var modelId = payload.Value<string>("modelId");
            var elementUniqueId = payload.Value<string>("elementUniqueId");
            // Both ids are required. Whether the element exists and the model matches is checked
            // later, on Revit, in ZoomToElement.
            if (string.IsNullOrWhiteSpace(modelId) || string.IsNullOrWhiteSpace(elementUniqueId))
            {
                RevitLogger.Warn("[Bridge] zoom-to-element missing modelId/elementUniqueId; dropped.");
                return;
            }

            // The lambda captures the validated strings; the Revit API work runs when the executor
            // invokes it.
            _executor.RunOnRevit(app => ZoomToElement(app, modelId, elementUniqueId));
        }

        /// <summary>
        /// Validates a highlight, isolate or clear request before queueing it. Clear is the only
        /// mode allowed an empty element list.
        /// </summary>
        private void HandleHighlightElements(JObject payload)
        {
            var modelId = payload.Value<string>("modelId");
            var mode = payload.Value<string>("mode");
            if (string.IsNullOrWhiteSpace(modelId) || string.IsNullOrWhiteSpace(mode))
            {
                RevitLogger.Warn("[Revit.Overlay] highlight-elements missing modelId/mode; dropped.");
                return;
            }

            // Unknown modes are rejected here, so ApplyElementOverlay only ever sees the three
            // known constants.
            if (!IsKnownHighlightMode(mode))
            {
                RevitLogger.Warn($"[Revit.Overlay] highlight-elements unsupported mode dropped; modelIdPrefix={ShortId(modelId)}; mode={mode}.");
                return;
            }

            // Duplicates and blank entries are removed; a missing or non-array "elements" field
            // yields an empty list.
            var elementUniqueIds = ParseElementUniqueIds(payload["elements"]);
            // For example, mode clear with no elements passes, while mode highlight with an empty
            // list is dropped.
            if (mode != HighlightElementModes.Clear && elementUniqueIds.Count == 0)
            {
                RevitLogger.Warn($"[Revit.Overlay] highlight-elements has no elements; modelIdPrefix={ShortId(modelId)}; mode={mode}.");
                return;
            }

            RevitLogger.Debug($"[Revit.Overlay] Received highlight-elements; modelIdPrefix={ShortId(modelId)}; mode={mode}; count={elementUniqueIds.Count}.");
            _executor.RunOnRevit(app => ApplyElementOverlay(app, modelId, elementUniqueIds, mode));
        }

        /// <summary>
        /// Validates a show-elements request, which needs a model id and at least one usable
        /// element unique id, and queues the selection on Revit.
        /// </summary>
        private void HandleShowElements(JObject payload)
        {
            var modelId = payload.Value<string>("modelId");
            if (string.IsNullOrWhiteSpace(modelId))
            {
                RevitLogger.Warn("[Revit.ShowElements] show-elements missing modelId; dropped.");
                return;
            }

            var elementUniqueIds = ParseElementUniqueIds(payload["elements"]);
            if (elementUniqueIds.Count == 0)
            {
                RevitLogger.Warn($"[Revit.ShowElements] show-elements has no elements; modelIdPrefix={ShortId(modelId)}.");
                return;
            }

            RevitLogger.Debug($"[Revit.ShowElements] Received show-elements; modelIdPrefix={ShortId(modelId)}; count={elementUniqueIds.Count}.");
            _executor.RunOnRevit(app => ShowElements(app, modelId, elementUniqueIds));
        }

        /// <summary>
        /// Validates an apply-viewpoint request. Camera data is required; selection and section box
        /// are optional and passed through unvalidated until ApplyViewpoint reads them.
        /// </summary>
        private void HandleApplyViewpoint(JObject payload)
        {
            var modelId = payload.Value<string>("modelId");
            // Either field name is accepted, but the value must be a JSON object. A camera sent as
            // a JSON string fails the cast and the message is dropped.
            var camera = (payload["camera"] ?? payload["cameraJson"]) as JObject;
            if (string.IsNullOrWhiteSpace(modelId) || camera is null)
            {
                RevitLogger.Warn("[Revit.Viewpoint] apply-viewpoint missing modelId/camera; dropped.");
                return;
            }

            var selection = ParseElementUniqueIds(payload["selection"]);
            // Kept as a raw token. TryBuildSectionBox later ignores anything that is not an object
            // with min and max points.
            var sectionBox = payload["sectionBox"] ?? payload["sectionBoxJson"];
            RevitLogger.Debug($"[Revit.Viewpoint] Received apply-viewpoint; modelIdPrefix={ShortId(modelId)}; selection={selection.Count}; hasSectionBox={sectionBox is not null && sectionBox.Type == JTokenType.Object}.");
            _executor.RunOnRevit(app => ApplyViewpoint(app, modelId, camera, sectionBox, selection));
        }

        /// <summary>
        /// Validates the count and forwards it to the ribbon callback on the dispatcher thread.
        /// </summary>
        private void HandleUnreadCountUpdated(JObject payload)
        {
            // Contract is glanceable count only: { type, count }. No title/notification bodies.
            var countToken = payload["count"];
            // Floats and numeric strings are rejected; only a JSON integer token passes.
            if (countToken is null || countToken.Type != JTokenType.Integer)
            {
                RevitLogger.Warn("[Revit.Unread] unread-count-updated missing integer count; dropped.");
                return;
            }

            int count;
            try
            {
                // A JSON integer outside the int range throws during conversion, for example
                // 3000000000, and the message is dropped by the catch.
                count = countToken.Value<int>();
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Unread] unread-count-updated invalid count; dropped: {ex.Message}");
                return;
            }

            // Zero is allowed and means no unread items; only negative values are dropped.
            if (count < 0)
            {
                RevitLogger.Warn("[Revit.Unread] unread-count-updated negative count; dropped.");
                return;
            }

            // The count is copied into the closure, so the callback receives exactly the validated
            // value.
            _dispatcher.InvokeAsync(() =>
            {
                if (_disposed) return;
                try
                {
                    RevitLogger.Debug("[Revit.Unread] Received unread count from web: " + count + ".");
                    _unreadCountChanged?.Invoke(count);
                }
                catch (Exception ex)
                {
                    RevitLogger.Error("[Revit.Unread] Ribbon unread callback failed.", ex);
                }
            });
        }

        /// <summary>
        /// Selects one element and asks Revit to show it, but only when the active document's model
        /// id equals the link's model id.
        /// </summary>
        private static void ZoomToElement(global::Autodesk.Revit.UI.UIApplication app, string modelId, string elementUniqueId)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc is null)
            {
                RevitLogger.Warn("[Bridge] zoom-to-element: no active UIDocument.");
                return;
            }

            var doc = uidoc.Document;
            // The comparison is ordinal on the derived model id, so a link for another model never
            // selects anything in the current one.
            var activeIdentity = RevitModelIdentity.From(doc);
            if (activeIdentity is null || !string.Equals(activeIdentity.ModelId, modelId, System.StringComparison.Ordinal))
            {
                RevitLogger.Warn($"[Bridge] zoom-to-element: active model does not match link. linkModelId={modelId}; activeModelId={activeIdentity?.ModelId ?? "(none)"}.");
                return;
            }

            Element? element;
            try
            {
                // GetElement(string) looks the element up by unique id. Any exception from the
                // lookup is logged and ends the request.
                element = doc.GetElement(elementUniqueId);
            }
            catch (Exception ex)
            {
                RevitLogger.Error("[Bridge] zoom-to-element: GetElement(UniqueId) failed.", ex);
                return;
            }

            // An element whose id is invalid is treated the same as a missing one.
            if (element is null || element.Id == ElementId.InvalidElementId)
            {
                RevitLogger.Warn($"[Bridge] zoom-to-element: element not found for UniqueId {elementUniqueId}.");
                return;
            }

            try
            {
                // Selection is set before ShowElements, so the element is both highlighted in the
                // selection and brought into view.
                var ids = new System.Collections.Generic.List<ElementId> { element.Id };
                uidoc.Selection.SetElementIds(ids);
                uidoc.ShowElements(element.Id);
            }
            catch (Exception ex)
            {
                RevitLogger.Error("[Bridge] zoom-to-element: select/show failed.", ex);
            }
        }

        /// <summary>
        /// Selects and shows a set of elements by unique id in the active model. Unresolvable ids
        /// are skipped, and the call only fails when none resolve.
        /// </summary>
        private static void ShowElements(global::Autodesk.Revit.UI.UIApplication app, string modelId, System.Collections.Generic.IReadOnlyList<string> elementUniqueIds)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc is null)
            {
                RevitLogger.Warn("[Revit.ShowElements] show-elements: no active UIDocument.");
                return;
            }

            var doc = uidoc.Document;
            var activeIdentity = RevitModelIdentity.From(doc);
            if (activeIdentity is null || !string.Equals(activeIdentity.ModelId, modelId, StringComparison.Ordinal))
            {
                RevitLogger.Warn($"[Revit.ShowElements] show-elements: inactive model mismatch; requestedModelIdPrefix={ShortId(modelId)}; activeModelIdPrefix={ShortId(activeIdentity?.ModelId)}.");
                return;
            }

            // Missing elements are counted and logged inside ResolveElementIds, so a partial match
            // still proceeds with the ids it found.
            var ids = ResolveElementIds(doc, elementUniqueIds);
            if (ids.Count == 0)
            {
                RevitLogger.Warn($"[Revit.ShowElements] show-elements: no elements resolved; modelIdPrefix={ShortId(modelId)}; requested={elementUniqueIds.Count}.");
                return;
            }

            try
            {
                uidoc.Selection.SetElementIds(ids);
                // One ShowElements call covers all resolved ids together.
                uidoc.ShowElements(ids);
                RevitLogger.Info($"[Revit.ShowElements] ShowElements applied; modelIdPrefix={ShortId(modelId)}; resolved={ids.Count}; requested={elementUniqueIds.Count}.");
            }
            catch (Exception ex)
            {
                RevitLogger.Error($"[Revit.ShowElements] show-elements: select/show failed; modelIdPrefix={ShortId(modelId)}; resolved={ids.Count}.", ex);
            }
        }

        /// <summary>
        /// An instance method because the link uses the bridge's settings. It copies a deep link
        /// for the first selected element to the Windows clipboard and sends nothing to the page.
        /// </summary>
        private void CopyLinkToSelected(global::Autodesk.Revit.UI.UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc is null)
            {
                RevitLogger.Warn("[Bridge] copy-link-to-selected: no active UIDocument.");
                return;
            }

            var doc = uidoc.Document;
            var identity = RevitModelIdentity.From(doc);
            if (identity is null)
            {
                RevitLogger.Warn("[Bridge] copy-link-to-selected: active model has no identity.");
                return;
            }

            var selectedIds = uidoc.Selection.GetElementIds();
            if (selectedIds is null || selectedIds.Count == 0)
            {
                RevitLogger.Warn("[Bridge] copy-link-to-selected: nothing selected.");
                return;
            }

            // Deterministic first selected id.
            ElementId? firstId = null;
            // Only the first id produced by the selection's enumeration is used; any other
            // selected elements are ignored.
            foreach (var id in selectedIds) { firstId = id; break; }

            var element = firstId != null ? doc.GetElement(firstId) : null;
            if (element is null)
            {
                RevitLogger.Warn("[Bridge] copy-link-to-selected: selected element could not be resolved.");
                return;
            }

            // Same format as SendElementLink: Origin, then "/m/", the escaped model id, "/e/" and
            // the escaped unique id.
            var link = BuildElementDeepLink(identity.ModelId, element.UniqueId);
            try
            {
                // Clipboard access can fail when another process holds the clipboard; that failure
                // is logged only.
                global::System.Windows.Clipboard.SetText(link);
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Bridge] copy-link-to-selected: clipboard write failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Restores a captured viewpoint. It may switch to the captured view, set the 3D camera and
        /// an optional section box in one transaction, zoom to a saved viewport rectangle, and
        /// reselect elements. ShowElements is used only when nothing else positioned the view. The
        /// outer catch turns any API failure into one error log.
        /// </summary>
        private static void ApplyViewpoint(global::Autodesk.Revit.UI.UIApplication app, string requestedModelId, JObject camera, JToken? sectionBox, System.Collections.Generic.IReadOnlyList<string> selection)
        {
            try
            {
                var uidoc = app.ActiveUIDocument;
                if (uidoc is null)
                {
                    RevitLogger.Warn("[Revit.Viewpoint] apply-viewpoint: no active UIDocument.");
                    return;
                }

                var doc = uidoc.Document;
                var identity = RevitModelIdentity.From(doc);
                if (identity is null || !string.Equals(identity.ModelId, requestedModelId, StringComparison.Ordinal))
                {
                    RevitLogger.Warn($"[Revit.Viewpoint] apply-viewpoint: inactive model mismatch; requestedModelIdPrefix={ShortId(requestedModelId)}; activeModelIdPrefix={ShortId(identity?.ModelId)}.");
                    return;
                }

                // Resolved before any view changes, so missing elements are logged even if the
                // camera part fails later.
                var ids = ResolveElementIds(doc, selection);
                var appliedCamera = false;
                var appliedView = false;
                var appliedViewport = false;
                var appliedSectionBox = false;
                // Succeeds only when the camera names a view unique id that is already active or
                // could be activated.
                var capturedView = TryActivateCapturedView(uidoc, doc, camera, out var restoredView);
                // The null-forgiving operator relies on TryActivateCapturedView setting the view
                // whenever it returns true.
                var targetView = capturedView ? restoredView! : doc.ActiveView;
                // A camera needs eye, up and forward vectors to count as a 3D orientation;
                // otherwise the branches below decide what happens.
                if (TryBuildViewOrientation(camera, out var orientation))
                {
                    // A captured or active non-3D view is replaced by the 3D view that
                    // EnsureViewpoint3DView activates or creates.
                    var view = targetView as View3D ?? EnsureViewpoint3DView(uidoc, doc);
                    if (view is not null)
                    {
                        // Model changes need an open transaction: SetOrientation and the section
                        // box edits are committed together, or rolled back when an exception
                        // leaves the using block.
                        using (var tx = new Transaction(doc, "ixnonex apply issue viewpoint"))
                        {
                            tx.Start();
                            view.SetOrientation(orientation!);
                            appliedCamera = true;
                            // A section box is applied only together with a camera; with no valid
                            // box the view's existing section box is left as it was.
                            if (TryBuildSectionBox(sectionBox, out var box))
                            {
                                view.SetSectionBox(box);
                                // Setting the box alone does not turn it on, so it is activated
                                // explicitly.
                                view.IsSectionBoxActive = true;
                                appliedSectionBox = true;
                            }
                            tx.Commit();
                        }

                        // Later steps (viewport zoom and selection) act on the view that actually
                        // received the camera.
                        targetView = view;
                    }
                    else
                    {
                        RevitLogger.Warn("[Revit.Viewpoint] apply-viewpoint: no usable 3D view; camera restore skipped.");
                    }
                }
                else if (capturedView)
                {
                        // This branch is reached only when the camera lacks a usable eye, up or
                        // forward but names a view that was found and activated. In that case the
                        // view itself is treated as the restored viewpoint.
                        appliedView = true;
                        // Logs the view type and numeric id of the restored non-3D view.
                        RevitLogger.Info($"[Revit.Viewpoint] apply-viewpoint: restored captured non-3D view; viewType={targetView.ViewType}; viewId={ElementIdValue(targetView.Id)}.");
                }
                else
                {
                    RevitLogger.Warn("[Revit.Viewpoint] apply-viewpoint: camera blob is not compatible with this host.");
                }

                // The viewport rectangle is applied only after a camera or captured view was
                // applied, so it never zooms an unrelated view.
                if (targetView is not null && (appliedCamera || appliedView))
                {
                    appliedViewport = TryApplyViewportFrame(uidoc, targetView, camera);
                }

                // Selection is restored whenever any ids resolved, even when the camera could not
                // be applied.
                if (ids.Count > 0)
                {
                    uidoc.Selection.SetElementIds(ids);
                    // ShowElements would move the view again, so it is used only as a fallback
                    // when no camera, view or viewport was restored.
                    if (!appliedCamera && !appliedView && !appliedViewport)
                    {
                        uidoc.ShowElements(ids);
                    }
                }

                RevitLogger.Info($"[Revit.Viewpoint] Applied viewpoint; modelIdPrefix={ShortId(requestedModelId)}; appliedCamera={appliedCamera}; appliedView={appliedView}; appliedViewport={appliedViewport}; appliedSectionBox={appliedSectionBox}; selected={ids.Count}.");
            }
            catch (Exception ex)
            {
                RevitLogger.Error($"[Revit.Viewpoint] Revit API failure while applying viewpoint; modelIdPrefix={ShortId(requestedModelId)}; selection={selection.Count}.", ex);
            }
        }

        /// <summary>
        /// Looks for "viewUniqueId" in the camera object. It reuses the active view when it already
        /// matches, otherwise activates the named non-template view. Any lookup or activation
        /// failure returns false with the out view left null.
        /// </summary>
        private static bool TryActivateCapturedView(UIDocument uidoc, Document doc, JObject camera, out View? view)
        {
            view = null;
            var viewUniqueId = (camera.Value<string>("viewUniqueId") ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(viewUniqueId)) return false;

            var active = doc.ActiveView;
            // Matching the active view avoids a needless view switch.
            if (active is not null && string.Equals(active.UniqueId, viewUniqueId, StringComparison.Ordinal))
            {
                view = active;
                return true;
            }

            View? candidate = null;
            try { candidate = doc.GetElement(viewUniqueId) as View; }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Viewpoint] apply-viewpoint: captured view lookup failed; viewUniqueIdPrefix={ShortId(viewUniqueId)}; reason={ex.GetType().Name}.");
                return false;
            }

            // Templates cannot be opened as views, so they are rejected like a missing view.
            if (candidate is null || candidate.IsTemplate)
            {
                RevitLogger.Warn($"[Revit.Viewpoint] apply-viewpoint: captured view not found or template; viewUniqueIdPrefix={ShortId(viewUniqueId)}.");
                return false;
            }

            try
            {
                // Assigning ActiveView can throw, for example while Revit cannot change views;
                // that is caught below.
                uidoc.ActiveView = candidate;
                view = candidate;
                RevitLogger.Info($"[Revit.Viewpoint] Switched to captured view for viewpoint restore; from={active?.ViewType.ToString() ?? "(none)"}; to={candidate.ViewType}; viewId={ElementIdValue(candidate.Id)}.");
                return true;
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Viewpoint] apply-viewpoint: failed to switch to captured view; viewUniqueIdPrefix={ShortId(viewUniqueId)}; reason={ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns a 3D view that is active afterwards, or null. It may create and name a new
        /// isometric view in its own transaction.
        /// </summary>
        private static View3D? EnsureViewpoint3DView(UIDocument uidoc, Document doc)
        {
            // The active view is used only if it is a real 3D view. Otherwise an existing view
            // named "ixnonex viewpoints" is preferred, then any non-template 3D view, and a new
            // one is created only when none exist.
            if (doc.ActiveView is View3D active && !active.IsTemplate)
            {
                return active;
            }

            // Reuse a previous viewpoint view when one exists; this avoids repeatedly
            // creating anonymous 3D views during issue QA.
            var existing = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .FirstOrDefault(view => !view.IsTemplate && view.Name == "ixnonex viewpoints")
                ?? new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .FirstOrDefault(view => !view.IsTemplate);
            // The search finds the named view first and falls back to any non-template 3D view, so
            // the named view is created only in a document with no usable 3D view at all.
            if (existing is not null)
            {
                try
                {
                    uidoc.ActiveView = existing;
                    RevitLogger.Info($"[Revit.Viewpoint] Switched active view for viewpoint restore; from={doc.ActiveView?.ViewType.ToString() ?? "(none)"}; to={existing.Name}.");
                }
                catch (Exception ex)
                {
                    RevitLogger.Warn($"[Revit.Viewpoint] Failed to switch to existing 3D view: {ex.Message}");
                    return null;
                }

                return existing;
            }

            // The first 3D view family type found is used for the new view.
            var type = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(type => type.ViewFamily == ViewFamily.ThreeDimensional);
            if (type is null)
            {
                RevitLogger.Warn("[Revit.Viewpoint] No 3D ViewFamilyType found.");
                return null;
            }

            try
            {
                // The transaction covers only creation and naming; the view is activated after
                // commit.
                using (var tx = new Transaction(doc, "ixnonex create viewpoint view"))
                {
                    tx.Start();
                    var view = View3D.CreateIsometric(doc, type.Id);
                    // Naming it lets later calls find and reuse it in the search above. Renaming
                    // fails if a view with that name exists, but the search above would have
                    // returned such a view first.
                    view.Name = "ixnonex viewpoints";
                    tx.Commit();
                    uidoc.ActiveView = view;
                    RevitLogger.Info($"[Revit.Viewpoint] Created 3D view for viewpoint restore: {view.Name}.");
                    return view;
                }
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Viewpoint] Failed to create 3D view for viewpoint restore: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Applies one overlay mode to the active view of the matching model. Every request first
        /// restores any previous overlay for that model, inside the same transaction, so overlays
        /// replace each other instead of stacking.
        /// </summary>
        private void ApplyElementOverlay(global::Autodesk.Revit.UI.UIApplication app, string requestedModelId, System.Collections.Generic.IReadOnlyList<string> elementUniqueIds, string mode)
        {
            try
            {
                var uidoc = app.ActiveUIDocument;
                if (uidoc is null)
                {
                    RevitLogger.Warn($"[Revit.Overlay] {mode}: no active UIDocument.");
                    return;
                }

                var doc = uidoc.Document;
                var view = doc.ActiveView;
                if (view is null)
                {
                    RevitLogger.Warn($"[Revit.Overlay] {mode}: no active view.");
                    return;
                }

                var identity = RevitModelIdentity.From(doc);
                if (identity is null || !string.Equals(identity.ModelId, requestedModelId, StringComparison.Ordinal))
                {
                    RevitLogger.Warn($"[Revit.Overlay] {mode}: inactive model mismatch; requestedModelIdPrefix={ShortId(requestedModelId)}; activeModelIdPrefix={ShortId(identity?.ModelId)}.");
                    return;
                }

                ResolvedOverlayElements? resolved = null;
                // Clear skips element resolution and the capability checks, so it also works in
                // views that support neither overrides nor isolation.
                if (mode != HighlightElementModes.Clear)
                {
                    resolved = ResolveElements(doc, elementUniqueIds);
                    if (resolved.Elements.Count == 0)
                    {
                        RevitLogger.Warn($"[Revit.Overlay] {mode}: no requested elements were found; modelIdPrefix={ShortId(requestedModelId)}; missing={resolved.MissingCount}.");
                        return;
                    }

                    // Capability checks run before the transaction starts, so an unsupported view
                    // changes nothing, not even the previous overlay.
                    if (mode == HighlightElementModes.Highlight && !CanApplyGraphicOverrides(view))
                    {
                        RevitLogger.Warn($"[Revit.Overlay] highlight: active view does not support graphic overrides; modelIdPrefix={ShortId(requestedModelId)}; viewId={ElementIdValue(view.Id)}.");
                        return;
                    }

                    if (mode == HighlightElementModes.Isolate && !CanTemporaryIsolate(view))
                    {
                        RevitLogger.Warn($"[Revit.Overlay] isolate: active view does not support temporary isolation; modelIdPrefix={ShortId(requestedModelId)}; viewId={ElementIdValue(view.Id)}.");
                        return;
                    }
                }

                // The transaction name includes the mode, so Revit's undo list shows which overlay
                // action was taken.
                using (var tx = new Transaction(doc, "ixnonex " + mode + " issue elements"))
                {
                    tx.Start();
                    // Runs for every mode. Restoring first means the overrides saved by
                    // HighlightResolvedElements below are the originals, not an earlier highlight.
                    var cleared = ClearOverlayForModel(doc, requestedModelId);
                    if (mode == HighlightElementModes.Clear)
                    {
                        tx.Commit();
                        RevitLogger.Info($"[Revit.Overlay] Cleared overlay; modelIdPrefix={ShortId(requestedModelId)}; restoredOverrides={cleared.RestoredOverrides}; clearedTemporaryViews={cleared.ClearedTemporaryViews}.");
                        return;
                    }

                    if (mode == HighlightElementModes.Highlight)
                    {
                        // Resolved is non-null here, since every non-clear mode set it above.
                        var highlightedCount = HighlightResolvedElements(doc, view, requestedModelId, resolved!.Elements);
                        tx.Commit();
                        RevitLogger.Info($"[Revit.Overlay] Highlight applied; modelIdPrefix={ShortId(requestedModelId)}; applied={highlightedCount}; missing={resolved.MissingCount}; restoredOverrides={cleared.RestoredOverrides}.");
                        return;
                    }

                    if (mode == HighlightElementModes.Isolate)
                    {
                        var ids = resolved!.Elements.Select(element => element.Id).ToList();
                        // Temporary isolation hides everything else in this view without changing
                        // element visibility settings.
                        view.IsolateElementsTemporary(ids);
                        // The view id is recorded so a later clear or a new overlay can turn the
                        // isolation off again.
                        GetOverlayState(requestedModelId).TemporarilyIsolatedViewIds.Add(view.Id);
                        tx.Commit();
                        RevitLogger.Info($"[Revit.Overlay] Isolate applied; modelIdPrefix={ShortId(requestedModelId)}; isolated={ids.Count}; missing={resolved.MissingCount}; clearedTemporaryViews={cleared.ClearedTemporaryViews}.");
                    }
                }
            }
            catch (Exception ex)
            {
                RevitLogger.Error($"[Revit.Overlay] Revit API failure; mode={mode}; modelIdPrefix={ShortId(requestedModelId)}; requestedCount={elementUniqueIds.Count}.", ex);
            }
        }

        /// <summary>
        /// Saves each element's current overrides in this view, then applies the shared orange
        /// highlight settings. Returns how many elements were overridden.
        /// </summary>
        private int HighlightResolvedElements(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View view, string modelId, System.Collections.Generic.IReadOnlyList<Autodesk.Revit.DB.Element> elements)
        {
            var state = GetOverlayState(modelId);
            var viewState = state.GetViewState(view.Id);
            var settings = CreateHighlightOverrideSettings(doc);
            var applied = 0;
            foreach (var element in elements)
            {
                // Only the first saved value per element and view is kept, so highlighting the
                // same element twice still restores its true original later.
                if (!viewState.PreviousOverrides.ContainsKey(element.Id))
                {
                    viewState.PreviousOverrides[element.Id] = view.GetElementOverrides(element.Id);
                }

                // All elements share one settings object, built once per call by
                // CreateHighlightOverrideSettings.
                view.SetElementOverrides(element.Id, settings);
                applied++;
            }

            return applied;
        }

        /// <summary>
        /// Undoes everything recorded for one model: restores saved overrides and turns off
        /// temporary isolation. The state is then removed. It must run inside an open transaction,
        /// because it edits views.
        /// </summary>
        private OverlayClearResult ClearOverlayForModel(Autodesk.Revit.DB.Document doc, string modelId)
        {
            // A model never overlaid returns zero counts without touching the document.
            if (!_overlayStates.TryGetValue(modelId, out var state))
            {
                return OverlayClearResult.Empty;
            }

            var restored = 0;
            foreach (var view in state.Views)
            {
                // Views deleted since the overlay was applied are skipped, as are elements deleted
                // since then.
                if (doc.GetElement(view.Key) is not Autodesk.Revit.DB.View viewElement) continue;
                foreach (var previous in view.Value.PreviousOverrides)
                {
                    if (doc.GetElement(previous.Key) is null) continue;
                    viewElement.SetElementOverrides(previous.Key, previous.Value);
                    restored++;
                }
            }

            var cleared = 0;
            // Only views that still have temporary hide/isolate active are counted as cleared.
            foreach (var viewId in state.TemporarilyIsolatedViewIds)
            {
                if (doc.GetElement(viewId) is not Autodesk.Revit.DB.View viewElement) continue;
                try
                {
                    // The user may already have reset isolation by hand; that view is then skipped
                    // without error.
                    if (viewElement.IsTemporaryHideIsolateActive())
                    {
                        viewElement.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                        cleared++;
                    }
                }
                catch (Exception ex)
                {
                    RevitLogger.Warn($"[Revit.Overlay] clear: failed to disable temporary isolation for viewId={ElementIdValue(viewId)}: {ex.Message}");
                }
            }

            // The state is dropped even when some restores were skipped, so each clear is
            // one-shot.
            _overlayStates.Remove(modelId);
            return new OverlayClearResult(restored, cleared);
        }

        /// <summary>
        /// Resolves unique ids to live elements and counts the ones that are missing or whose
        /// lookup threw. For example, three ids with one deleted element give two elements and a
        /// missing count of 1.
        /// </summary>
        private static ResolvedOverlayElements ResolveElements(Autodesk.Revit.DB.Document doc, System.Collections.Generic.IReadOnlyList<string> elementUniqueIds)
        {
            var resolved = new List<Autodesk.Revit.DB.Element>();
            var missing = 0;
            foreach (var uniqueId in elementUniqueIds)
            {
                try
                {
                    var element = doc.GetElement(uniqueId);
                    if (element is null || element.Id == ElementId.InvalidElementId)
                    {
                        missing++;
                        continue;
                    }

                    resolved.Add(element);
                }
                catch (Exception ex)
                {
                    missing++;
                    RevitLogger.Warn($"[Revit.Overlay] Element lookup failed; elementIdPrefix={ShortId(uniqueId)}: {ex.Message}");
                }
            }

            if (missing > 0)
            {
                RevitLogger.Warn($"[Revit.Overlay] Missing elements during overlay apply; missing={missing}.");
            }

            return new ResolvedOverlayElements(resolved, missing);
        }

        /// <summary>
        /// The same resolution as ResolveElements, but returning element ids for selection calls,
        /// logged under the viewpoint scope and without returning the missing count.
        /// </summary>
        private static System.Collections.Generic.List<ElementId> ResolveElementIds(Autodesk.Revit.DB.Document doc, System.Collections.Generic.IReadOnlyList<string> elementUniqueIds)
        {
            var resolved = new System.Collections.Generic.List<ElementId>();
            var missing = 0;
            foreach (var uniqueId in elementUniqueIds)
            {
                try
                {
                    var element = doc.GetElement(uniqueId);
                    if (element is null || element.Id == ElementId.InvalidElementId)
                    {
                        missing++;
                        continue;
                    }

                    resolved.Add(element.Id);
                }
                catch (Exception ex)
                {
                    missing++;
                    RevitLogger.Warn($"[Revit.Viewpoint] selection element lookup failed; elementIdPrefix={ShortId(uniqueId)}: {ex.Message}");
                }
            }

            if (missing > 0)
            {
                RevitLogger.Warn($"[Revit.Viewpoint] selection restore skipped missing elements; missing={missing}.");
            }

            return resolved;
        }

        /// <summary>
        /// Builds a Cookie header from the WebView's cookies for BaseUri, so API calls use the
        /// page's login session. Cookies named a and b with values 1 and 2 give "a=1; b=2".
        /// </summary>
        private async System.Threading.Tasks.Task<string?> BuildCookieHeaderAsync(string logScope)
        {
            try
            {
                // The cookie manager belongs to the WebView2 core, so this must run on the
                // dispatcher thread; the callers' ConfigureAwait(true) keeps them there.
                var cookies = await _core.CookieManager.GetCookiesAsync(_settings.BaseUri.AbsoluteUri).ConfigureAwait(true);
                var parts = new List<string>();
                foreach (var cookie in cookies)
                {
                    if (string.IsNullOrWhiteSpace(cookie.Name)) continue;
                    parts.Add(cookie.Name + "=" + cookie.Value);
                }

                RevitLogger.Debug($"{logScope} Resolved WebView cookies for API request; count={parts.Count}.");
                // No cookies give an empty string, which every caller treats the same as a
                // failure.
                return string.Join("; ", parts);
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"{logScope} Failed to read WebView cookies: {ex.Message}");
                // Errors also return an empty string, not null.
                return string.Empty;
            }
        }

        /// <summary>
        /// Counts the "; "-separated pairs for logging only, without logging the values. For
        /// example, "a=1; b=2" gives 2.
        /// </summary>
        private static int CountCookiePairs(string? header)
        {
            return string.IsNullOrWhiteSpace(header) ? 0 : header.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>
        /// Reduces an error body to a short label for logs: the "error" field, else "message", else
        /// a fixed marker. A JSON array or plain text yields "non-json-error".
        /// </summary>
        private static string SafeHttpError(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return "empty";
            try
            {
                var obj = JObject.Parse(body);
                return obj.Value<string>("error") ?? obj.Value<string>("message") ?? "json-error";
            }
            catch
            {
                return "non-json-error";
            }
        }

        /// <summary>
        /// A camera missing any of eye, up or forward fails, and ApplyViewpoint then falls back to
        /// view activation or element showing.
        /// </summary>
        private static bool TryBuildViewOrientation(JObject camera, out ViewOrientation3D? orientation)
        {
            orientation = null;
            if (!TryReadXyz(camera["eye"], out var eye) ||
                !TryReadXyz(camera["up"], out var up) ||
                !TryReadXyz(camera["forward"], out var forward))
            {
                return false;
            }

            orientation = new ViewOrientation3D(eye, up, forward);
            return true;
        }

        /// <summary>
        /// Zooms the open UI view of the target view to the saved corner rectangle. Returns false
        /// when the frame is absent, the view is not open or the zoom throws.
        /// </summary>
        private static bool TryApplyViewportFrame(UIDocument uidoc, View view, JObject camera)
        {
            if (!TryBuildViewportFrame(camera["viewport"], out var min, out var max))
            {
                RevitLogger.Debug("[Revit.Viewpoint] apply-viewpoint: viewport frame missing; using orientation-only restore.");
                return false;
            }

            try
            {
                // The view has to be open in the UI; it is found among the document's open UI
                // views by view id.
                var uiView = uidoc.GetOpenUIViews().FirstOrDefault(candidate => candidate.ViewId == view.Id);
                if (uiView is null)
                {
                    RevitLogger.Warn("[Revit.Viewpoint] apply-viewpoint: viewport restore skipped; active UIView not found.");
                    return false;
                }

                uiView.ZoomAndCenterRectangle(min, max);
                return true;
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Viewpoint] apply-viewpoint: viewport restore failed; reason={ex.GetType().Name}.");
                return false;
            }
        }

        /// <summary>
        /// Accepts only an object whose kind is "uiViewZoomCorners" and which has min and max
        /// points. On failure both points may be partly set, but callers ignore them when false is
        /// returned.
        /// </summary>
        private static bool TryBuildViewportFrame(JToken? token, out XYZ min, out XYZ max)
        {
            min = XYZ.Zero;
            max = XYZ.Zero;
            // Evaluation stops at the first failing test, so min and max are read only when the
            // kind matches.
            if (token is not JObject obj ||
                !string.Equals(obj.Value<string>("kind"), "uiViewZoomCorners", StringComparison.Ordinal) ||
                !TryReadXyz(obj["min"], out min) ||
                !TryReadXyz(obj["max"], out max))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Needs min and max points; a transform is optional and is applied only when all four of
        /// its vectors parse.
        /// </summary>
        private static bool TryBuildSectionBox(JToken? token, out BoundingBoxXYZ? box)
        {
            box = null;
            if (token is not JObject obj ||
                !TryReadXyz(obj["min"], out var min) ||
                !TryReadXyz(obj["max"], out var max))
            {
                return false;
            }

            box = new BoundingBoxXYZ
            {
                Min = min,
                Max = max,
            };

            // A malformed transform is ignored, not fatal, so the box keeps its default transform.
            if (obj["transform"] is JObject transformObj && TryBuildTransform(transformObj, out var transform))
            {
                box.Transform = transform;
            }

            return true;
        }

        /// <summary>
        /// Builds a transform from origin and three basis vectors. All four must parse; the values
        /// are assigned as given, without checking that the basis is orthonormal.
        /// </summary>
        private static bool TryBuildTransform(JObject token, out Transform transform)
        {
            transform = Transform.Identity;
            if (!TryReadXyz(token["origin"], out var origin) ||
                !TryReadXyz(token["basisX"], out var basisX) ||
                !TryReadXyz(token["basisY"], out var basisY) ||
                !TryReadXyz(token["basisZ"], out var basisZ))
            {
                return false;
            }

            transform = Transform.Identity;
            transform.Origin = origin;
            transform.BasisX = basisX;
            transform.BasisY = basisY;
            transform.BasisZ = basisZ;
            return true;
        }

        /// <summary>
        /// Reads an {x, y, z} object. Any missing component fails, and the out value is then
        /// XYZ.Zero.
        /// </summary>
        private static bool TryReadXyz(JToken? token, out XYZ xyz)
        {
            xyz = XYZ.Zero;
            if (token is not JObject obj) return false;
            var x = obj.Value<double?>("x");
            var y = obj.Value<double?>("y");
            var z = obj.Value<double?>("z");
            // JSON null or an absent property both count as missing, so {x:1, y:2} fails while
            // {x:1, y:2, z:0} succeeds.
            if (!x.HasValue || !y.HasValue || !z.HasValue) return false;
            xyz = new XYZ(x.Value, y.Value, z.Value);
            return true;
        }

        /// <summary>
        /// Builds the override used for every highlighted element: orange (RGB 255, 106, 0) lines
        /// at weight 8 for projection and cut, orange foreground patterns, and 30% surface
        /// transparency.
        /// </summary>
        private static OverrideGraphicSettings CreateHighlightOverrideSettings(Autodesk.Revit.DB.Document doc)
        {
            var orange = new Autodesk.Revit.DB.Color(255, 106, 0);
            var settings = new OverrideGraphicSettings();
            settings.SetProjectionLineColor(orange);
            settings.SetProjectionLineWeight(8);
            settings.SetCutLineColor(orange);
            settings.SetCutLineWeight(8);
            settings.SetSurfaceForegroundPatternColor(orange);
            settings.SetCutForegroundPatternColor(orange);
            settings.SetSurfaceTransparency(30);

            // Without a solid fill pattern, the pattern colors are set but no fill pattern id is,
            // so only the lines show the highlight.
            var solidFillPattern = FindSolidFillPattern(doc);
            if (solidFillPattern is not null)
            {
                settings.SetSurfaceForegroundPatternId(solidFillPattern.Id);
                settings.SetCutForegroundPatternId(solidFillPattern.Id);
            }

            return settings;
        }

        /// <summary>
        /// Returns the first fill pattern element whose pattern is solid, in collector order, or
        /// null when none is found or the scan throws.
        /// </summary>
        private static FillPatternElement? FindSolidFillPattern(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                foreach (var element in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
                {
                    var pattern = element.GetFillPattern();
                    if (pattern is not null && pattern.IsSolidFill)
                    {
                        return element;
                    }
                }
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Overlay] Failed to resolve solid fill pattern: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Gets or creates the overlay state for a model. Creation happens only when a highlight or
        /// isolate records something.
        /// </summary>
        private OverlayState GetOverlayState(string modelId)
        {
            if (!_overlayStates.TryGetValue(modelId, out var state))
            {
                state = new OverlayState();
                _overlayStates[modelId] = state;
            }

            return state;
        }

        /// <summary>
        /// An exception during the check counts as "not allowed", so the highlight request is
        /// dropped instead of failing inside the transaction.
        /// </summary>
        private static bool CanApplyGraphicOverrides(Autodesk.Revit.DB.View view)
        {
            try
            {
                return view.AreGraphicsOverridesAllowed();
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Overlay] View override capability check failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// As with overrides, a failing capability check means isolation is refused.
        /// </summary>
        private static bool CanTemporaryIsolate(Autodesk.Revit.DB.View view)
        {
            try
            {
                return view.CanUseTemporaryVisibilityModes();
            }
            catch (Exception ex)
            {
                RevitLogger.Warn($"[Revit.Overlay] View temporary isolation capability check failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the three mode constants.
        /// </summary>
        private static bool IsKnownHighlightMode(string mode)
        {
            return mode == HighlightElementModes.Highlight || mode == HighlightElementModes.Isolate || mode == HighlightElementModes.Clear;
        }

        /// <summary>
        /// Keeps string items only, trims them and drops blanks and duplicates while keeping
        /// first-seen order. For example, ["a", " a ", 5, "", "b"] gives ["a", "b"].
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> ParseElementUniqueIds(JToken? token)
        {
            var result = new System.Collections.Generic.List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (token is null || token.Type != JTokenType.Array)
            {
                return result;
            }

            foreach (var item in token)
            {
                var value = item.Type == JTokenType.String ? item.Value<string>() : null;
                if (string.IsNullOrWhiteSpace(value)) continue;
                var trimmed = value.Trim();
                if (!seen.Add(trimmed)) continue;
                result.Add(trimmed);
            }

            return result;
        }

        /// <summary>
        /// Trimmed first 12 characters for logs, or "(none)" when blank. For example,
        /// "abcdef0123456789" gives "abcdef012345".
        /// </summary>
        private static string ShortId(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "(none)";
            var trimmed = value.Trim();
            return trimmed.Substring(0, Math.Min(12, trimmed.Length));
        }

        /// <summary>
        /// Keeps log lines bounded: results longer than the limit are cut to 1024 characters plus a
        /// marker; shorter results appear whole after trimming.
        /// </summary>
        private static string ToolResultPreview(string? value)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length <= MaxToolResultPreviewChars) return normalized;
            return normalized.Substring(0, MaxToolResultPreviewChars) + "...(truncated)";
        }

        /// <summary>
        /// The last 16 characters after trimming, or the whole value when it is shorter. A
        /// 20-character key logs characters 5 to 20.
        /// </summary>
        private static string Suffix(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "(none)";
            var trimmed = value.Trim();
            return trimmed.Substring(Math.Max(0, trimmed.Length - Math.Min(16, trimmed.Length)));
        }

        /// <summary>
        /// Best-effort delete of a capture's temp file; errors are logged, never thrown, so cleanup
        /// in finally blocks cannot mask the real outcome.
        /// </summary>
        private static void DeleteTempScreenshot(string? screenshotPath)
        {
            if (string.IsNullOrWhiteSpace(screenshotPath)) return;
            try
            {
                if (File.Exists(screenshotPath)) File.Delete(screenshotPath);
            }
            catch (Exception ex)
            {
                RevitLogger.Warn("[Revit.Issue] Failed to delete temp screenshot: " + ex.Message);
            }
        }

        /// <summary>
        /// Formats the numeric element id with the invariant culture, so log output does not depend
        /// on the machine's locale.
        /// </summary>
        private static string ElementIdValue(Autodesk.Revit.DB.ElementId elementId)
        {
            return elementId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Both ids are escaped, so characters such as spaces or slashes cannot break out of their
        /// path segments.
        /// </summary>
        private string BuildElementDeepLink(string modelId, string elementUniqueId)
        {
            return _settings.Origin + "/m/" + Uri.EscapeDataString(modelId) + "/e/" + Uri.EscapeDataString(elementUniqueId);
        }

        /// <summary>
        /// Reduces the message source to scheme, host and optional port, then compares it with the
        /// configured origin, ignoring case. Any parse failure rejects the message.
        /// </summary>
        private bool IsOriginAllowed(CoreWebView2WebMessageReceivedEventArgs e)
        {
            // No configured origin means no page can drive Revit through this bridge.
            if (string.IsNullOrEmpty(_allowedOrigin)) return false;
            try
            {
                var source = e.Source;
                if (string.IsNullOrWhiteSpace(source)) return false;
                if (!Uri.TryCreate(source, UriKind.Absolute, out var src)) return false;
                // Default ports are dropped and other ports are kept after a colon; paths and
                // queries are never part of the comparison. So the configured origin must also
                // omit a default port to match.
                var normalized = src.IsDefaultPort
                    ? $"{src.Scheme}://{src.Host}"
                    : $"{src.Scheme}://{src.Host}:{src.Port}";
                return string.Equals(normalized, _allowedOrigin, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the source for logging alone; reading it may throw during WebView2 teardown, so
        /// that case returns a placeholder.
        /// </summary>
        private static string SafeSource(CoreWebView2WebMessageReceivedEventArgs e)
        {
            try { return e.Source ?? "(null)"; }
            catch { return "(unavailable)"; }
        }

        /// <summary>
        /// Safe to call twice. The disconnect is started before _disposed is set, and
        /// DisconnectRevitInstanceAsync does not check that flag, so the server still gets the
        /// disconnect request.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // Only the disconnect request is started here; a caller on the dispatcher thread
            // returns at its first await, without waiting for the server.
            DisconnectRevitInstance("dispose");
            try { _heartbeatTimer?.Stop(); }
            catch
            {
                // ignore — Dispose must not throw during Revit unload.
            }
            // Set after the timer stops, so queued posts and syncs see the flag and exit early.
            _disposed = true;
            try { _core.WebMessageReceived -= OnWebMessageReceived; }
            catch
            {
                // ignore — host window may already be tearing WebView2 down.
            }
        }

        /// <summary>
        /// Shared by every outbound JSON: null properties are left out of the output instead of
        /// written as null.
        /// </summary>
        private static readonly JsonSerializerSettings WireSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
        };

        /// <summary>
        /// One HttpClient shared by all bridges and all calls. No request sets a timeout of its
        /// own, and authorization travels only in per-request Cookie headers.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Overlay bookkeeping for one model: original overrides per view, and the views that have
        /// temporary isolation turned on.
        /// </summary>
        private sealed class OverlayState
        {
            /// <summary>
            /// Keyed by view element id; each entry holds the pre-highlight overrides of the
            /// elements in that view.
            /// </summary>
            public Dictionary<ElementId, OverlayViewState> Views { get; } = new Dictionary<ElementId, OverlayViewState>();
            /// <summary>
            /// A set, so isolating the same view twice records it only once.
            /// </summary>
            public HashSet<ElementId> TemporarilyIsolatedViewIds { get; } = new HashSet<ElementId>();

            /// <summary>
            /// Gets or creates the state for one view, so the first highlight in a view starts with
            /// an empty record.
            /// </summary>
            public OverlayViewState GetViewState(ElementId viewId)
            {
                if (!Views.TryGetValue(viewId, out var state))
                {
                    state = new OverlayViewState();
                    Views[viewId] = state;
                }

                return state;
            }
        }

        /// <summary>
        /// Maps each element to the override settings it had before its first highlight in this
        /// view.
        /// </summary>
        private sealed class OverlayViewState
        {
            public Dictionary<ElementId, OverrideGraphicSettings> PreviousOverrides { get; } = new Dictionary<ElementId, OverrideGraphicSettings>();
        }

        /// <summary>
        /// Immutable result of ResolveElements: the elements that were found and the count of ids
        /// that were not.
        /// </summary>
        private sealed class ResolvedOverlayElements
        {
            public ResolvedOverlayElements(System.Collections.Generic.IReadOnlyList<Autodesk.Revit.DB.Element> elements, int missingCount)
            {
                Elements = elements;
                MissingCount = missingCount;
            }

            public System.Collections.Generic.IReadOnlyList<Autodesk.Revit.DB.Element> Elements { get; }
            public int MissingCount { get; }
        }

        /// <summary>
        /// Counts returned by ClearOverlayForModel, used only in log lines.
        /// </summary>
        private sealed class OverlayClearResult
        {
            public OverlayClearResult(int restoredOverrides, int clearedTemporaryViews)
            {
                RestoredOverrides = restoredOverrides;
                ClearedTemporaryViews = clearedTemporaryViews;
            }

            public int RestoredOverrides { get; }
            public int ClearedTemporaryViews { get; }

            /// <summary>
            /// Shared result for a model with nothing to clear.
            /// </summary>
            public static readonly OverlayClearResult Empty = new OverlayClearResult(0, 0);
        }
    }
}
