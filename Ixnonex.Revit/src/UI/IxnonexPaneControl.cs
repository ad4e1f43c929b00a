/*
 * Hosts a web chat page in a WebView2 control inside Revit, either in a dockable pane or, when
 * RevitApp.RequiresModelessWindowChat is set, in a Revit-owned modeless window. IxnonexPaneControl
 * creates the WebView2 environment on its first Loaded event, limits navigation to one configured
 * origin, and builds a WebViewBridge for outbound messages: model identity, element links, issue
 * and screenshot payloads and their progress updates. Each message goes straight to the bridge
 * once the tracked navigation has completed; otherwise it waits in a pending field or list, which
 * is flushed when navigation completes and again by a one-shot 1200 ms timer. IxnonexPaneProvider
 * keeps one shared control instance and decides where it is hosted, and LegacyIxnonexWindow owns
 * the modeless window, whose Closed handler shuts down and releases that control.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Ixnonex.Revit.Bridge;
using Ixnonex.Revit.Configuration;
using Ixnonex.Revit.Diagnostics;
using Ixnonex.Revit.Model;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Ixnonex.Revit.UI
{
    /// <summary>
    /// The single ribbon command surface: the chat pane hosting the shared React
    /// product inside WebView2.
    /// UI work (environment creation, WebView2 init, UI updates) happens on the
    /// control's own dispatcher; Revit API work is delegated to
    /// RevitExternalEventExecutor, which runs on the Revit main thread.
    /// </summary>
    public partial class IxnonexPaneControl : System.Windows.Controls.UserControl, IComponentConnector
    {
        /// <summary>
        /// Created in InitializeWebViewAsync; Shutdown sets it to null before disposing the
        /// control.
        /// </summary>
        private WebView2 _webView;
        /// <summary>
        /// Null until ConfigureInitializedWebView runs, and it stays null if RevitApp.Executor is
        /// null; every send path checks it together with _navigationReady.
        /// </summary>
        private WebViewBridge _bridge;
        private string _allowedOrigin = string.Empty;
        /// <summary>
        /// Loaded can fire more than once in WPF; this flag limits WebView creation to the first
        /// one.
        /// </summary>
        private bool _initStarted;
        /// <summary>
        /// True only between a successful completion of the tracked navigation and the next allowed
        /// navigation start or Shutdown.
        /// </summary>
        private bool _navigationReady;
        /// <summary>
        /// Id of the latest allowed navigation; 0 means nothing is tracked yet, and
        /// OnNavigationCompleted then accepts any completion.
        /// </summary>
        private UInt64 _currentNavigationId;
        /// <summary>
        /// Latest model identity; it is not cleared after sending, because it is resent after each
        /// completed navigation and read by the bridge through a getter.
        /// </summary>
        private RevitModelIdentity _pendingModel;
        /// <summary>
        /// The element link is held in a single slot, so a newer queued link replaces an older one.
        /// </summary>
        private string _pendingElementModelId;
        private string _pendingElementUniqueId;
        /// <summary>
        /// Single slot: only the latest queued issue capture is kept, and flushing clears it.
        /// </summary>
        private CapturedRevitIssueMessage _pendingIssue;
        /// <summary>
        /// Unlike the single-slot payloads, every queued progress message is kept in arrival order.
        /// </summary>
        private readonly List<IssueCaptureProgressMessage> _pendingIssueProgress = new();
        /// <summary>
        /// Single slot, same rule as _pendingIssue.
        /// </summary>
        private CapturedRevitScreenshotMessage _pendingScreenshot;
        private readonly List<RevitScreenshotProgressMessage> _pendingScreenshotProgress = new();

        /// <summary>
        /// The WebView is not created here; it is built on the first Loaded event.
        /// </summary>
        public IxnonexPaneControl()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// An async void handler has no caller to observe exceptions, so failures are caught,
        /// logged and shown in the host error overlay.
        /// </summary>
        private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (_initStarted)
                {
                    return;
                }

                // Set before the await, so a second Loaded that arrives while initialization is
                // still awaiting returns early.
                _initStarted = true;
                // ConfigureAwait(true) keeps the continuation on the control's dispatcher, which
                // the WPF and WebView2 calls after the await need.
                await InitializeWebViewAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                RevitLogger.Error(
                    "[Revit.Pane] Loaded handler failed.",
                    ex);
                ShowHostError(
                    "WebView2 не инициализирован. Установите WebView2 Runtime (Evergreen)." +
                    Environment.NewLine + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Send a link to a Revit element to the chat. The link is queued until
        /// the WebView is ready.
        /// </summary>
        internal void SendElementLink(string modelId, string elementUniqueId)
        {
            // Both ids are required; a link missing either is logged and discarded rather than
            // queued.
            if (string.IsNullOrWhiteSpace(modelId) ||
                string.IsNullOrWhiteSpace(elementUniqueId))
            {
                RevitLogger.Warn("[Revit.Pane] SendElementLink: empty modelId/elementUniqueId; dropped.");
                return;
            }

            if (_bridge == null || !_navigationReady)
            {
                // Overwrites any link already queued, so only the last request before readiness
                // reaches the page.
                QueuePendingElementLink(modelId, elementUniqueId);
                RevitLogger.Warn(
                    "[Revit.Pane] SendElementLink queued until WebView is ready. bridgeReady=" +
                    (_bridge != null) + "; navigationReady=" + _navigationReady + ".");
                return;
            }

            RevitLogger.Warn("[Revit.Pane] SendElementLink: posting insert-deep-link to web.");
            _bridge.SendElementLink(modelId, elementUniqueId);
        }

        /// <summary>
        /// Streams visible UI feedback for an in-flight Issue capture. Safe before
        /// the current navigation is ready; early progress is flushed in order.
        /// </summary>
        internal void SendIssueCaptureProgress(
            string operationId,
            string captureMode,
            string phase,
            string text,
            string severity = "info",
            string reason = null)
        {
            // Only operationId and phase are required; captureMode, text and reason may be null
            // and are passed on as given.
            if (string.IsNullOrWhiteSpace(operationId) || string.IsNullOrWhiteSpace(phase))
            {
                RevitLogger.Warn("[Revit.Issue.Progress] empty progress request dropped.");
                return;
            }

            var progress = new IssueCaptureProgressMessage
            {
                OperationId = operationId,
                CaptureMode = captureMode,
                Phase = phase,
                Message = text,
                Severity = severity,
                Reason = reason
            };

            // Progress queued here is replayed in order by FlushPendingIssueProgress before any
            // queued issue payload is sent.
            if (_bridge == null || !_navigationReady)
            {
                _pendingIssueProgress.Add(progress);
                RevitLogger.Debug(
                    "[Revit.Issue.Progress] queued until WebView is ready; operationId=" +
                    operationId + "; mode=" + captureMode + "; phase=" + phase +
                    "; pending=" + _pendingIssueProgress.Count + ".");
                return;
            }

            _bridge.SendIssueCaptureProgress(progress);
        }

        /// <summary>
        /// Deliver the captured Revit selection and screenshot to the current chat.
        /// The pending payload is re-sent on React bridge/navigation readiness.
        /// </summary>
        internal void SendCreateIssueFromSelection(CapturedRevitIssueMessage captured)
        {
            // A null capture or a blank ModelId is logged and discarded; nothing is queued for it.
            if (captured == null || string.IsNullOrWhiteSpace(captured.Message.ModelId))
            {
                RevitLogger.Warn("[Revit.Issue] SendCreateIssueFromSelection: empty payload; dropped.");
                return;
            }

            if (_bridge == null || !_navigationReady)
            {
                // Replaces any earlier pending capture, so only the most recent issue is delivered
                // after readiness.
                _pendingIssue = captured;
                RevitLogger.Warn(
                    "[Revit.Issue] create-issue-from-selection queued until WebView is ready. bridgeReady=" +
                    (_bridge != null) + "; navigationReady=" + _navigationReady + ".");
                return;
            }

            // Math.Min keeps Substring in range: an 8-character id is logged whole, a 40-character
            // id as its first 12 characters.
            RevitLogger.Info(
                "[Revit.Issue] Posting create-issue-from-selection to web; modelIdPrefix=" +
                captured.Message.ModelId.Substring(
                    0,
                    Math.Min(12, captured.Message.ModelId.Length)) +
                "; elements=" + captured.Message.Elements.Count + ".");
            _bridge.SendCreateIssueFromSelection(captured);
        }

        /// <summary>
        /// Same validation and queueing as SendIssueCaptureProgress, but with its own list, so
        /// screenshot and issue progress flush independently.
        /// </summary>
        internal void SendRevitScreenshotProgress(
            string operationId,
            string captureMode,
            string phase,
            string text,
            string severity = "info",
            string reason = null)
        {
            if (string.IsNullOrWhiteSpace(operationId) || string.IsNullOrWhiteSpace(phase))
            {
                RevitLogger.Warn("[Revit.Screenshot.Progress] empty progress request dropped.");
                return;
            }

            var progress = new RevitScreenshotProgressMessage
            {
                OperationId = operationId,
                CaptureMode = captureMode,
                Phase = phase,
                Message = text,
                Severity = severity,
                Reason = reason
            };

            if (_bridge == null || !_navigationReady)
            {
                // Flushed by FlushPendingScreenshotProgress before any queued screenshot payload.
                _pendingScreenshotProgress.Add(progress);
                RevitLogger.Debug(
                    "[Revit.Screenshot.Progress] queued until WebView is ready; operationId=" +
                    operationId + "; mode=" + captureMode + "; phase=" + phase +
                    "; pending=" + _pendingScreenshotProgress.Count + ".");
                return;
            }

            _bridge.SendRevitScreenshotProgress(progress);
        }

        /// <summary>
        /// Same single-slot rules as SendCreateIssueFromSelection, applied to screenshot payloads.
        /// </summary>
        internal void SendRevitScreenshotCaptured(CapturedRevitScreenshotMessage captured)
        {
            if (captured == null || string.IsNullOrWhiteSpace(captured.Message.ModelId))
            {
                RevitLogger.Warn("[Revit.Screenshot] SendRevitScreenshotCaptured: empty payload; dropped.");
                return;
            }

            if (_bridge == null || !_navigationReady)
            {
                // Replaces any screenshot payload still waiting.
                _pendingScreenshot = captured;
                RevitLogger.Warn(
                    "[Revit.Screenshot] screenshot payload queued until WebView is ready. bridgeReady=" +
                    (_bridge != null) + "; navigationReady=" + _navigationReady + ".");
                return;
            }

            // Logs the count of Selection rather than Elements, with the id shortened to at most
            // 12 characters as above.
            RevitLogger.Info(
                "[Revit.Screenshot] Posting screenshot payload to web; modelIdPrefix=" +
                captured.Message.ModelId.Substring(
                    0,
                    Math.Min(12, captured.Message.ModelId.Length)) +
                "; selected=" + captured.Message.Selection.Count + ".");
            _bridge.SendRevitScreenshotCaptured(captured);
        }

        /// <summary>
        /// Announce the active Revit document. Safe before WebView creation; the
        /// updated identity is sent when navigation becomes ready.
        /// </summary>
        internal void PublishCurrentModel(RevitModelIdentity identity)
        {
            // A null identity is ignored, so the previously stored identity stays in effect.
            if (identity == null)
            {
                return;
            }

            // Stored even when it is sent right away, so later navigations and the bridge's getter
            // see the latest model.
            _pendingModel = identity;
            // Before readiness the identity is only stored; OnNavigationCompleted sends it once
            // the page has loaded.
            if (_navigationReady)
            {
                _bridge?.SendCurrentModel(identity);
            }
        }

        /// <summary>
        /// Does nothing when the bridge was never built.
        /// </summary>
        internal void DisconnectRevitInstance(string reason)
        {
            _bridge?.DisconnectRevitInstance(reason);
        }

        /// <summary>
        /// Tears down in order: navigation handlers, bridge, host child, WebView; each step has its
        /// own try block, so a failure in one does not skip the rest.
        /// </summary>
        internal void Shutdown()
        {
            Loaded -= OnLoaded;
            // Cleared first, so any send arriving during or after shutdown goes into the pending
            // queues instead of to the bridge.
            _navigationReady = false;
            var webView = _webView;
            _webView = null;

            RevitLogger.Info(
                "[Revit.Pane] Shutdown started; hasWebView=" + (webView != null) +
                "; isAttached=" + (webView != null && ReferenceEquals(WebViewHost.Child, webView)) + ".");

            try
            {
                // CoreWebView2 is null when initialization never completed, and then no handlers
                // were attached.
                if (webView?.CoreWebView2 != null)
                {
                    webView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                    webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                }
            }
            catch (Exception ex)
            {
                RevitLogger.Error("[Revit.Pane] WebView event detach failed.", ex);
            }

            try
            {
                _bridge?.Dispose();
            }
            catch (Exception ex)
            {
                RevitLogger.Error("[Revit.Pane] Bridge disposal failed.", ex);
            }

            // Cleared even when Dispose threw.
            _bridge = null;

            try
            {
                // Only detaches the host's child if it is still this WebView, leaving any other
                // content in WebViewHost untouched.
                if (webView != null && ReferenceEquals(WebViewHost.Child, webView))
                {
                    WebViewHost.Child = null;
                }
                webView?.Dispose();
                RevitLogger.Info("[Revit.Pane] WebView detached and disposed.");
            }
            catch (Exception ex)
            {
                RevitLogger.Error("[Revit.Pane] WebView shutdown failed.", ex);
            }
        }

        /// <summary>
        /// Builds the control, creates the environment, initializes the core, configures it and
        /// navigates, in that order; any failure stops the sequence and shows the host error
        /// overlay.
        /// </summary>
        private async Task InitializeWebViewAsync()
        {
            try
            {
                // Logs version and file location of both WebView2 assemblies actually loaded into
                // the process.
                RevitLogger.Info(
                    "[Revit.Pane] WebView2 assembly audit; coreVersion=" +
                    typeof(CoreWebView2).Assembly.GetName().Version +
                    "; corePath=" + typeof(CoreWebView2).Assembly.Location +
                    "; wpfVersion=" +
                    typeof(WebView2).Assembly.GetName().Version +
                    "; wpfPath=" + typeof(WebView2).Assembly.Location + ".");
                // Falls back to loading settings when RevitApp.Settings is null.
                var settings = RevitApp.Settings ?? RevitPluginSettings.Load();
                _allowedOrigin = settings.Origin;

                _webView = new WebView2();
                // The control is attached to the visual tree before its core is initialized.
                WebViewHost.Child = _webView;
                RevitLogger.Info("[Revit.Pane] WebView2 control constructed.");

                // The user data folder is resolved for the current process and passed to
                // environment creation.
                var userDataFolder = RevitWebViewProfile.ResolveCurrentProcessUserDataFolder();
                RevitLogger.Info(
                    "[Revit.Pane] WebView2 environment creation started.");
                var environment = await CoreWebView2Environment.CreateAsync(
                    userDataFolder: userDataFolder).ConfigureAwait(true);
                RevitLogger.Info(
                    "[Revit.Pane] WebView2 environment creation completed.");
                await _webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
                RevitLogger.Info(
                    "[Revit.Pane] WebView2 controller initialization completed.");

                // Handlers and the bridge are set up before Navigate, so the first
                // NavigationStarting and NavigationCompleted already reach this class.
                ConfigureInitializedWebView(settings);

                // The first page is the chat path built from BaseUri; IsNavigationAllowed still
                // has to accept its origin.
                _webView.CoreWebView2.Navigate(BuildChatUri(settings).AbsoluteUri);
            }
            catch (Exception ex)
            {
                RevitLogger.Error("[Revit.Pane] WebView2 initialization failed.", ex);
                ShowHostError(
                    "WebView2 не инициализирован. Установите WebView2 Runtime (Evergreen)." +
                    Environment.NewLine + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Throws when CoreWebView2 is missing; InitializeWebViewAsync catches that and shows the
        /// host error overlay.
        /// </summary>
        private void ConfigureInitializedWebView(RevitPluginSettings settings)
        {
            var coreWebView = _webView?.CoreWebView2 ??
                throw new InvalidOperationException(
                    "WebView2 initialization completed without CoreWebView2.");

            // Web messaging is turned on for the page, and DevTools are left enabled.
            coreWebView.Settings.IsWebMessageEnabled = true;
            coreWebView.Settings.AreDevToolsEnabled = true;

            coreWebView.NavigationStarting += OnNavigationStarting;
            coreWebView.NavigationCompleted += OnNavigationCompleted;

            var executor = RevitApp.Executor;
            // Without an executor no bridge is created, so the Send methods only ever fill their
            // pending queues.
            if (executor == null)
            {
                RevitLogger.Error("[Revit.Pane] Executor unavailable; bridge verbs will not work.", null);
            }
            else
            {
                // The last argument lets the bridge read the current _pendingModel whenever it
                // needs it, instead of receiving a copy.
                _bridge = new WebViewBridge(
                    coreWebView,
                    Dispatcher,
                    executor,
                    settings,
                    _allowedOrigin,
                    RevitApp.UpdateUnreadCount,
                    () => _pendingModel);
            }
        }

        private static Uri BuildChatUri(RevitPluginSettings settings)
        {
            var builder = new UriBuilder(settings.BaseUri)
            {
                Path = "/chats",
                Query = "host=revit"
            };
            return builder.Uri;
        }

        /// <summary>
        /// An allowed navigation becomes the tracked one and marks the page not ready; a blocked
        /// one is cancelled and leaves the tracked id and readiness as they were.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (IsNavigationAllowed(e.Uri))
            {
                _currentNavigationId = e.NavigationId;
                _navigationReady = false;
            }
            else
            {
                e.Cancel = true;
                RevitLogger.Warn("[Revit.Pane] Blocked untrusted navigation: " + e.Uri);
            }
        }

        /// <summary>
        /// Completions are matched to the tracked navigation id so a superseded navigation cannot
        /// mark the page ready.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // When no id is tracked yet (0), any completion is accepted.
            if (_currentNavigationId != 0 && e.NavigationId != _currentNavigationId)
            {
                RevitLogger.Info(
                    "[Revit.Pane] Ignored superseded navigation completion; navigationId=" +
                    e.NavigationId + "; currentNavigationId=" + _currentNavigationId + ".");
                return;
            }

            // A failed load leaves _navigationReady false, so queued messages keep waiting for a
            // later successful navigation.
            if (!e.IsSuccess)
            {
                RevitLogger.Error("[Revit.Pane] Navigation failed; webErrorStatus=" + e.WebErrorStatus + ".", null);
                ShowHostError(
                    "Не удалось загрузить ixnonex. Проверьте сеть и доступность backend." +
                    Environment.NewLine + Environment.NewLine +
                    "WebErrorStatus: " + e.WebErrorStatus);
                return;
            }

            _navigationReady = true;
            // Hides any error overlay left from an earlier failed load.
            HostError.Visibility = System.Windows.Visibility.Collapsed;
            RevitLogger.Info(
                "[Revit.Pane] Current navigation completed; navigationId=" +
                e.NavigationId + "; staleErrorCleared=true.");

            // The React bridge may attach after the document is technically
            // complete, so resend and then settle with one delayed retry.
            if (_pendingModel != null)
            {
                _bridge?.SendCurrentModel(_pendingModel);
                ScheduleModelResend();
            }
            // Progress messages are flushed before their payloads, so the page sees phases in
            // order before the result.
            FlushPendingElementLink();
            FlushPendingIssueProgress();
            FlushPendingIssue();
            FlushPendingScreenshotProgress();
            FlushPendingScreenshot();
        }

        /// <summary>
        /// One-shot timer on the control's dispatcher at Background priority; stopping it in Tick
        /// limits it to a single run, and each completed navigation with a model schedules a new
        /// one.
        /// </summary>
        private void ScheduleModelResend()
        {
            var timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(1200)
            };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                if (_pendingModel != null)
                {
                    _bridge?.SendCurrentModel(_pendingModel);
                }
                // The flushes run again here; with nothing pending each returns early.
                FlushPendingElementLink();
                FlushPendingIssueProgress();
                FlushPendingIssue();
                FlushPendingScreenshotProgress();
                FlushPendingScreenshot();
            };
            timer.Start();
        }

        /// <summary>
        /// Both parts are overwritten together, so the queued link always pairs a model id with its
        /// own element.
        /// </summary>
        private void QueuePendingElementLink(string modelId, string elementUniqueId)
        {
            _pendingElementModelId = modelId;
            _pendingElementUniqueId = elementUniqueId;
        }

        private void FlushPendingElementLink()
        {
            // Same readiness check as the direct send path, so calls from the timer after shutdown
            // do nothing.
            if (_bridge == null || !_navigationReady)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(_pendingElementModelId) ||
                string.IsNullOrWhiteSpace(_pendingElementUniqueId))
            {
                return;
            }

            var modelId = _pendingElementModelId;
            var elementUniqueId = _pendingElementUniqueId;
            // Cleared before sending, so the same link is not sent again by the delayed retry.
            _pendingElementModelId = null;
            _pendingElementUniqueId = null;

            RevitLogger.Warn("[Revit.Pane] Flushing queued insert-deep-link to web.");
            _bridge.SendElementLink(modelId, elementUniqueId);
        }

        private void FlushPendingIssueProgress()
        {
            if (_bridge == null || !_navigationReady || _pendingIssueProgress.Count == 0)
            {
                return;
            }

            // A snapshot is taken and the list cleared before sending; messages queued later start
            // a fresh list.
            var queued = _pendingIssueProgress.ToArray();
            _pendingIssueProgress.Clear();
            RevitLogger.Debug(
                "[Revit.Issue.Progress] flushing queued progress; count=" +
                queued.Length + ".");

            foreach (var progress in queued)
            {
                _bridge.SendIssueCaptureProgress(progress);
            }
        }

        private void FlushPendingIssue()
        {
            if (_bridge == null || !_navigationReady || _pendingIssue == null)
            {
                return;
            }

            // Taken and cleared before sending, so the delayed retry does not deliver the same
            // issue twice.
            var pending = _pendingIssue;
            _pendingIssue = null;
            RevitLogger.Info(
                "[Revit.Issue] Flushing queued create-issue-from-selection; modelIdPrefix=" +
                pending.Message.ModelId.Substring(
                    0,
                    Math.Min(12, pending.Message.ModelId.Length)) +
                "; elements=" + pending.Message.Elements.Count + ".");
            _bridge.SendCreateIssueFromSelection(pending);
        }

        private void FlushPendingScreenshotProgress()
        {
            if (_bridge == null || !_navigationReady || _pendingScreenshotProgress.Count == 0)
            {
                return;
            }

            // Same snapshot-then-clear rule as FlushPendingIssueProgress.
            var queued = _pendingScreenshotProgress.ToArray();
            _pendingScreenshotProgress.Clear();
            RevitLogger.Debug(
                "[Revit.Screenshot.Progress] flushing queued progress; count=" + queued.Length + ".");

            foreach (var progress in queued)
            {
                _bridge.SendRevitScreenshotProgress(progress);
            }
        }

        private void FlushPendingScreenshot()
        {
            if (_bridge == null || !_navigationReady || _pendingScreenshot == null)
            {
                return;
            }

            // Taken and cleared before sending, as in FlushPendingIssue.
            var pending = _pendingScreenshot;
            _pendingScreenshot = null;
            RevitLogger.Info(
                "[Revit.Screenshot] Flushing queued screenshot payload; modelIdPrefix=" +
                pending.Message.ModelId.Substring(
                    0,
                    Math.Min(12, pending.Message.ModelId.Length)) +
                "; selected=" + pending.Message.Selection.Count + ".");
            _bridge.SendRevitScreenshotCaptured(pending);
        }

        private bool IsNavigationAllowed(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                return false;
            }

            // about: and devtools: pages pass regardless of origin.
            if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
                uri.StartsWith("devtools:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Anything that does not parse as an absolute URI is blocked.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var target))
            {
                return false;
            }

            // Origin (not just host): a different port on the same host must not
            // inherit the allowlist.
            var origin = target.IsDefaultPort
                ? target.Scheme + "://" + target.Host
                : target.Scheme + "://" + target.Host + ":" + target.Port;
            // Scheme, host and non-default port must all match, ignoring case.
            return string.Equals(origin, _allowedOrigin, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows the overlay text; OnNavigationCompleted hides it again after the next successful
        /// load.
        /// </summary>
        private void ShowHostError(string text)
        {
            HostErrorText.Text = text;
            HostError.Visibility = System.Windows.Visibility.Visible;
        }
    }

    /// <summary>
    /// Revit dockable-pane provider that also routes activation to the modeless window path.
    /// </summary>
    public sealed class IxnonexPaneProvider : IDockablePaneProvider
    {
        public const string PaneTitle = "ixnonex";
        /// <summary>
        /// Fixed id used both when Revit registers the pane and in GetDockablePane.
        /// </summary>
        public static readonly DockablePaneId PaneId = new(
            new Guid("c1a7e2b4-3f5d-4a91-9c8e-6d2b0f7a4e33"));

        /// <summary>
        /// The one shared chat control, used by both the dockable pane and the modeless window.
        /// </summary>
        private static IxnonexPaneControl _control;
        /// <summary>
        /// Set by SetupDockablePane; null until Revit calls it.
        /// </summary>
        private static ContentControl _host;

        /// <summary>
        /// Created lazily; after ReleaseControl or Shutdown the next access builds a new control.
        /// </summary>
        public static IxnonexPaneControl Control =>
            _control ?? (_control = new IxnonexPaneControl());

        /// <summary>
        /// Starts deferred runtime work first, then either opens the modeless window or shows the
        /// dockable pane, and in both cases publishes the active model.
        /// </summary>
        internal static IxnonexPaneControl ActivateForUser(UIApplication application)
        {
            RevitApp.EnsureDeferredRuntimeStarted();
            if (RevitApp.RequiresModelessWindowChat)
            {
                // Never embed WebView2 into the stable Dockable Pane on Revit
                // 2021-2022. Preserve the pane only as an inert registration.
                if (_host != null)
                {
                    // Replaces whatever the dock host held with placeholder text, so no WebView
                    // ends up inside the pane on this path.
                    _host.Content = new TextBlock
                    {
                        Margin = new Thickness(16),
                        Text = "В Revit 2021–2022 ixnonex открывается в отдельном окне Revit для совместимости WebView2.",
                        TextWrapping = TextWrapping.Wrap
                    };
                }

                RevitLogger.Info(
                    "[Revit.Pane] Dockable WebView2 bypassed; revitYear=" +
                    RevitApp.RevitVersionNumber +
                    "; uiHost=modeless-window.");
                // Returns the control hosted in the modeless window so the caller can send to it.
                var legacyControl = LegacyIxnonexWindow.ShowOrRestore();
                PublishActiveModel(application, legacyControl);
                return legacyControl;
            }

            var control = Control;
            // Puts the control into the host when SetupDockablePane left a placeholder or the
            // control was released and recreated.
            if (_host != null && !ReferenceEquals(_host.Content, control))
            {
                _host.Content = control;
            }
            application.GetDockablePane(PaneId).Show();
            PublishActiveModel(application, control);
            return control;
        }

        private static void PublishActiveModel(UIApplication application, IxnonexPaneControl control)
        {
            // With no active document, nothing is published and any earlier identity stays in
            // place.
            var document = application.ActiveUIDocument?.Document;
            if (document != null)
            {
                control.PublishCurrentModel(RevitModelIdentity.From(document));
            }
        }

        /// <summary>
        /// Unlike Control, this does not create the control when none exists.
        /// </summary>
        internal static void PublishCurrentModelIfCreated(RevitModelIdentity identity)
        {
            _control?.PublishCurrentModel(identity);
        }

        internal static void ReleaseControl(IxnonexPaneControl control)
        {
            // Clears only when the same instance is passed, so closing an old window cannot drop a
            // newer control.
            if (ReferenceEquals(_control, control))
            {
                _control = null;
            }
        }

        internal static void Shutdown(string reason)
        {
            // Closing the window raises its Closed handler, which shuts down and releases the
            // control, so _control may already be null below.
            LegacyIxnonexWindow.CloseForShutdown();
            var control = _control;
            if (control == null)
            {
                return;
            }

            // Disconnect runs before Shutdown because Shutdown disposes the bridge that sends it.
            control.DisconnectRevitInstance(reason);
            control.Shutdown();
            _control = null;
        }

        /// <summary>
        /// Called by Revit at registration; builds the host ContentControl that ActivateForUser
        /// later fills.
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            _host = new ContentControl();
            // When explicit activation is required, no IxnonexPaneControl is built at
            // registration. ActivateForUser creates it and puts it in _host later.
            if (RevitApp.RequiresExplicitPaneActivation)
            {
                _host.Content = new TextBlock
                {
                    Margin = new Thickness(16),
                    Text = "ixnonex запустится после нажатия кнопки на ленте.",
                    TextWrapping = TextWrapping.Wrap
                };
                RevitLogger.Info("[Revit.Pane] Lightweight pane shell registered; IxnonexPaneControl not created.");
            }
            else
            {
                // Creates the control eagerly; its WebView is still only built when the pane's
                // content loads.
                _host.Content = Control;
            }
            data.FrameworkElement = _host;
            // The pane opens as a tab behind the Project Browser.
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Tabbed,
                TabBehind = Autodesk.Revit.UI.DockablePanes.BuiltInDockablePanes.ProjectBrowser
            };
        }
    }

    /// <summary>
    /// Owns the single modeless chat window and the control placed in it.
    /// </summary>
    internal static class LegacyIxnonexWindow
    {
        private static Window _window;
        private static IxnonexPaneControl _control;
        /// <summary>
        /// True while a restore is queued on the dispatcher, so repeated activations do not stack
        /// restores.
        /// </summary>
        private static bool _restoreQueued;

        internal static IxnonexPaneControl ShowOrRestore()
        {
            // An existing window is restored instead of creating a second one.
            if (_window != null && _control != null)
            {
                RestoreIfNeeded();
                return _control;
            }

            RevitLogger.Info(
                "[Revit.Pane] Creating Revit-owned modeless WebView2 window; revitYear=" +
                RevitApp.RevitVersionNumber + ".");
            // Uses the provider's shared control, so PublishCurrentModelIfCreated reaches the one
            // shown in this window.
            var control = IxnonexPaneProvider.Control;
            var window = new Window
            {
                Title = "ixnonex",
                Content = control,
                Width = 460,
                Height = 780,
                MinWidth = 360,
                MinHeight = 480,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // Link ownership to Revit; do not merely center over the screen.
            var revitHandle = Process.GetCurrentProcess().MainWindowHandle;
            // Owner is set only when the process has a main window handle; otherwise the window is
            // shown without an owner.
            if (revitHandle != IntPtr.Zero)
            {
                new WindowInteropHelper(window).Owner = revitHandle;
            }

            // Closing the window disposes the control's WebView and bridge and releases it from
            // the provider.
            window.Closed += (_, _) =>
            {
                control.Shutdown();
                IxnonexPaneProvider.ReleaseControl(control);
                // Statics are cleared only if this window is still the current one.
                if (ReferenceEquals(_window, window))
                {
                    _window = null;
                    _control = null;
                    _restoreQueued = false;
                }

                RevitLogger.Info(
                    "[Revit.Pane] Modeless chat window closed and WebView2 disposed.");
            };

            _window = window;
            _control = control;
            // Shown modeless, so Revit stays usable while the chat is open.
            window.Show();
            RevitLogger.Info(
                "[Revit.Pane] Modeless chat window shown; host=different-WPF-window; dockablePane=false.");
            return control;
        }

        private static void RestoreIfNeeded()
        {
            var window = _window;
            if (window == null)
            {
                return;
            }

            // A visible, non-minimized window needs no action.
            if (window.IsVisible && window.WindowState != WindowState.Minimized)
            {
                RevitLogger.Info(
                    "[Revit.Pane] Existing modeless chat window already visible; action=no-op.");
                return;
            }

            if (_restoreQueued)
            {
                return;
            }

            _restoreQueued = true;
            // The restore is deferred to ApplicationIdle priority and only un-minimizes or shows
            // the window, without calling Activate.
            window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                try
                {
                    // Skips the restore when the window was closed or replaced while it waited.
                    if (!ReferenceEquals(_window, window))
                    {
                        return;
                    }
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    if (!window.IsVisible)
                    {
                        window.Show();
                    }
                    RevitLogger.Info(
                        "[Revit.Pane] Deferred modeless window restoration completed; activateCalled=false.");
                }
                catch (Exception ex)
                {
                    RevitLogger.Error(
                        "[Revit.Pane] Deferred restoration failed.",
                        ex);
                }
                finally
                {
                    // Reset in finally so a failed restore does not block later attempts.
                    _restoreQueued = false;
                }
            }));
        }

        /// <summary>
        /// Close triggers the Closed handler in ShowOrRestore, which disposes the control and
        /// clears this class's fields.
        /// </summary>
        internal static void CloseForShutdown()
        {
            var window = _window;
            if (window == null)
            {
                return;
            }

            try
            {
                window.Close();
            }
            catch (Exception ex)
            {
                RevitLogger.Error(
                    "[Revit.Pane] Shutdown close failed.",
                    ex);
            }
        }
    }
}
