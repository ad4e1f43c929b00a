using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Ixnonex.Revit.Commands;
using Ixnonex.Revit.Configuration;
using Ixnonex.Revit.Core;
using Ixnonex.Revit.Diagnostics;
using Ixnonex.Revit.Model;
using Ixnonex.Revit.UI;
using Ixnonex.Revit.Updates;

namespace Ixnonex.Revit;

/// <summary>
/// The add-in's entry point, named by the manifest the installer writes. Startup loads the
/// settings, creates the UI-thread executor in Revit's API context, reads Revit's version, and
/// registers the ribbon button, the chat pane and the context menu.
/// </summary>
public sealed class RevitApp : IExternalApplication
{
    private const string ButtonText = "ixnonex";
    private static PushButton? _chatButton;
    private static bool _deferredRuntimeStarted;

    internal static RevitPluginSettings? Settings { get; private set; }

    internal static RevitExternalEventExecutor? Executor { get; private set; }

    /// <summary>The Revit year as a number, such as 2025; 0 when Revit reports none.</summary>
    internal static int RevitVersion => int.TryParse(RevitVersionNumber, out var year) ? year : 0;

    internal static string RevitVersionNumber { get; private set; } = string.Empty;

    internal static string RevitVersionName { get; private set; } = string.Empty;

    internal static string RevitUpdate { get; private set; } = string.Empty;

    internal static string RevitBuild { get; private set; } = string.Empty;

    /// <summary>
    /// Revit 2021–2022 host the chat in a modeless window instead of the dockable pane.
    /// </summary>
    internal static bool RequiresModelessWindowChat => RevitVersion is 2021 or 2022;

    /// <summary>
    /// On the same versions the pane starts empty, and the chat starts with the ribbon click.
    /// </summary>
    internal static bool RequiresExplicitPaneActivation => RequiresModelessWindowChat;

    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            Settings = RevitPluginSettings.Load();
            var revit = application.ControlledApplication;
            RevitVersionNumber = revit.VersionNumber ?? string.Empty;
            RevitVersionName = revit.VersionName ?? string.Empty;
            RevitUpdate = revit.SubVersionNumber ?? string.Empty;
            RevitBuild = revit.VersionBuild ?? string.Empty;
            RevitLogger.Info($"[Revit.App] Startup; revitVersion={RevitVersion}; revitBuild={RevitBuild}; log={RevitLogger.FilePath}.");

            Executor = new RevitExternalEventExecutor();

            var panel = application.CreateRibbonPanel(ButtonText);
            _chatButton = panel.AddItem(new PushButtonData(
                "IxnonexOpenChat",
                ButtonText,
                Assembly.GetExecutingAssembly().Location,
                typeof(OpenChatCommand).FullName!)) as PushButton;

            application.RegisterDockablePane(IxnonexPaneProvider.PaneId, IxnonexPaneProvider.PaneTitle, new IxnonexPaneProvider());
            application.RegisterContextMenu(ButtonText, new IxnonexContextMenuCreator());
            application.ViewActivated += OnViewActivated;

            if (!RequiresExplicitPaneActivation)
            {
                EnsureDeferredRuntimeStarted();
            }

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            RevitLogger.Error("[Revit.App] Startup failed.", ex);
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        application.ViewActivated -= OnViewActivated;
        try
        {
            IxnonexPaneProvider.Shutdown("revit-shutdown");
        }
        catch (Exception ex)
        {
            RevitLogger.Error("[Revit.App] Pane shutdown failed.", ex);
        }

        Executor?.Dispose();
        Executor = null;
        RevitLogger.Info("[Revit.App] Shutdown complete.");
        return Result.Succeeded;
    }

    /// <summary>
    /// Starts, once, what startup defers on Revit 2021–2022 until the ribbon click: the update
    /// check, whose outcome the checker logs and records in its state file.
    /// </summary>
    internal static void EnsureDeferredRuntimeStarted()
    {
        if (_deferredRuntimeStarted)
        {
            return;
        }

        _deferredRuntimeStarted = true;
        var checker = new RevitUpdateChecker(Settings ?? RevitPluginSettings.Load());
        Task.Run(() => checker.CheckAsync(force: false));
    }

    /// <summary>
    /// Shows the web's unread count on the ribbon button; 0 clears it.
    /// </summary>
    internal static void UpdateUnreadCount(int count)
    {
        if (_chatButton is not null)
        {
            _chatButton.ItemText = count > 0 ? $"{ButtonText} ({count})" : ButtonText;
        }
    }

    private static void OnViewActivated(object? sender, ViewActivatedEventArgs e)
    {
        try
        {
            IxnonexPaneProvider.PublishCurrentModelIfCreated(RevitModelIdentity.From(e.Document));
        }
        catch (Exception ex)
        {
            RevitLogger.Error("[Revit.App] Active model hand-over to the pane failed.", ex);
        }
    }
}
