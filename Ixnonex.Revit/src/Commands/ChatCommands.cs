/*
 * Holds the commands that open the chat and push data from the active model into it, plus the
 * checks that decide when those commands can run. Every command first gets the pane control from
 * IxnonexPaneProvider.ActivateForUser. The three capture commands share
 * CaptureToChatCommand.Execute. It creates an operation id, reports a started phase, and calls the
 * subclass's CaptureAndSend with a progress callback bound to that id. If the capture yields
 * nothing, it reports a failed phase. Subclasses supply the mode string and choose the control
 * messages: the issue commands use issue progress, and the screenshot command uses screenshot
 * progress.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Ixnonex.Revit.Bridge;
using Ixnonex.Revit.Core;
using Ixnonex.Revit.Diagnostics;
using Ixnonex.Revit.Model;
using Ixnonex.Revit.UI;

namespace Ixnonex.Revit.Commands;

/// <summary>
/// The ribbon button: opens the chat (the pane, or the modeless window on Revit 2021–2022).
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class OpenChatCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        IxnonexPaneProvider.ActivateForUser(commandData.Application);
        return Result.Succeeded;
    }
}

/// <summary>
/// Sends a link to the first selected element of the active model to the chat.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class SendElementLinkToChatCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var app = commandData.Application;
        var uidoc = app.ActiveUIDocument;
        // With no active document, or an empty selection, firstId is null. With several elements
        // selected, only the first id returned is used.
        var firstId = uidoc?.Selection.GetElementIds().FirstOrDefault();
        var element = firstId is null ? null : uidoc!.Document.GetElement(firstId);
        var identity = RevitModelIdentity.From(uidoc?.Document);
        // If either the element or the model identity is missing, nothing reaches the chat. The
        // user message is set, a warning is logged, and the command ends as Cancelled.
        if (element is null || identity is null)
        {
            message = "Выберите элемент в открытой модели.";
            RevitLogger.Warn("[Revit.Command] send-element-link: no selected element or model identity.");
            return Result.Cancelled;
        }

        // The link is built from the model id and the element's UniqueId, not from its ElementId.
        IxnonexPaneProvider.ActivateForUser(app).SendElementLink(identity.ModelId, element.UniqueId);
        return Result.Succeeded;
    }
}

/// <summary>
/// The path the three capture commands share: a new operation id, the started progress, the
/// capture with its progress phases, then the payload or the failed progress.
/// </summary>
public abstract class CaptureToChatCommand : IExternalCommand
{
    private protected abstract string CaptureMode { get; }

    private protected abstract void SendProgress(IxnonexPaneControl control, string operationId, string phase, string text, string severity);

    /// <summary>Captures and hands the payload to the chat; false when nothing was captured.</summary>
    private protected abstract bool CaptureAndSend(UIApplication app, IxnonexPaneControl control, string operationId, Action<string, string> progress);

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var app = commandData.Application;
        var control = IxnonexPaneProvider.ActivateForUser(app);
        // The "N" format gives 32 hex digits without hyphens. The same id tags the started, phase
        // and failed messages of one run.
        var operationId = Guid.NewGuid().ToString("N");
        SendProgress(control, operationId, IssueCaptureProgressPhases.Started, "Начинаю захват...", "info");
        // The callback fixes both the operation id and the "info" severity, so capture code only
        // reports a phase and a text. An exception thrown by CaptureAndSend is not caught here.
        if (CaptureAndSend(app, control, operationId, (phase, text) => SendProgress(control, operationId, phase, text, "info")))
        {
            return Result.Succeeded;
        }

        // The failed progress reuses the same text as the returned message, with "error" severity.
        message = "Не удалось собрать данные из активной модели.";
        SendProgress(control, operationId, IssueCaptureProgressPhases.Failed, message, "error");
        return Result.Failed;
    }
}

public abstract class CreateIssueCommand : CaptureToChatCommand
{
    private protected override void SendProgress(IxnonexPaneControl control, string operationId, string phase, string text, string severity)
        => control.SendIssueCaptureProgress(operationId, CaptureMode, phase, text, severity);

    private protected override bool CaptureAndSend(UIApplication app, IxnonexPaneControl control, string operationId, Action<string, string> progress)
    {
        // Any mode string other than the view mode is treated as a selection capture.
        var mode = CaptureMode == IssueCaptureModes.View ? RevitIssueCapture.CaptureMode.View : RevitIssueCapture.CaptureMode.Selection;
        var captured = RevitIssueCapture.Capture(app, mode, operationId, progress);
        if (captured is null)
        {
            return false;
        }

        // Both selection and view captures are handed over through the same
        // SendCreateIssueFromSelection call.
        control.SendCreateIssueFromSelection(captured);
        return true;
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class CreateIssueFromSelectionCommand : CreateIssueCommand
{
    private protected override string CaptureMode => IssueCaptureModes.Selection;
}

[Transaction(TransactionMode.Manual)]
public sealed class CreateIssueFromViewCommand : CreateIssueCommand
{
    private protected override string CaptureMode => IssueCaptureModes.View;
}

[Transaction(TransactionMode.Manual)]
public sealed class CreateScreenshotCommand : CaptureToChatCommand
{
    /// <summary>
    /// CaptureScreenshot takes no mode, so this value only tags the screenshot progress messages.
    /// </summary>
    private protected override string CaptureMode => IssueCaptureModes.View;

    private protected override void SendProgress(IxnonexPaneControl control, string operationId, string phase, string text, string severity)
        => control.SendRevitScreenshotProgress(operationId, CaptureMode, phase, text, severity);

    private protected override bool CaptureAndSend(UIApplication app, IxnonexPaneControl control, string operationId, Action<string, string> progress)
    {
        var captured = RevitIssueCapture.CaptureScreenshot(app, operationId, progress);
        if (captured is null)
        {
            return false;
        }

        control.SendRevitScreenshotCaptured(captured);
        return true;
    }
}

/// <summary>
/// The selection items: an active document with something selected.
/// </summary>
public sealed class SelectionAvailability : IExternalCommandAvailability
{
    /// <summary>
    /// With no active document the left side is a null int?, and null &gt; 0 evaluates to false, so
    /// the command is unavailable.
    /// </summary>
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        => applicationData.ActiveUIDocument?.Selection.GetElementIds().Count > 0;
}

/// <summary>
/// The view and screenshot items: an active document.
/// </summary>
public sealed class ActiveDocumentAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        => applicationData.ActiveUIDocument?.Document is not null;
}
