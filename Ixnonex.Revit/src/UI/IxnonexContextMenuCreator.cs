/*
 * Adds four ixnonex entries to Revit's context menu. Each entry names its command class by full
 * type name together with this assembly's path, so Revit can load and run that command. Each entry
 * also names an availability class, which Revit consults to decide whether the entry is enabled.
 * The send-link and issue-from-selection entries use the selection check; the issue-from-view and
 * screenshot entries use the active-document check.
 */
using Autodesk.Revit.UI;
using System.Reflection;
using Ixnonex.Revit.Commands;
using Ixnonex.Revit.Diagnostics;

namespace Ixnonex.Revit.UI;

public sealed class IxnonexContextMenuCreator : IContextMenuCreator
{
    public void BuildContextMenu(Autodesk.Revit.UI.ContextMenu menu)
    {
        // The same executing-assembly path is given to every item, so each command type named
        // below is looked up in this assembly.
        var assemblyPath = Assembly.GetExecutingAssembly().Location;
        RevitLogger.Debug("[Revit.ContextMenu] Building ixnonex context menu.");

        var sendLink = new CommandMenuItem(
            "Отправить ссылку в ixnonex",
            typeof(SendElementLinkToChatCommand).FullName!,
            assemblyPath);
        sendLink.SetAvailabilityClassName(typeof(SelectionAvailability).FullName!);
        // Entries appear in the order they are added: link, issue from selection, issue from view,
        // screenshot.
        menu.AddItem(sendLink);

        var createIssue = new CommandMenuItem(
            "ixnonex: Создать замечание",
            typeof(CreateIssueFromSelectionCommand).FullName!,
            assemblyPath);
        createIssue.SetAvailabilityClassName(typeof(SelectionAvailability).FullName!);
        menu.AddItem(createIssue);

        var createIssueFromView = new CommandMenuItem(
            "ixnonex: Создать замечание по виду",
            typeof(CreateIssueFromViewCommand).FullName!,
            assemblyPath);
        createIssueFromView.SetAvailabilityClassName(typeof(ActiveDocumentAvailability).FullName!);
        menu.AddItem(createIssueFromView);

        var createScreenshot = new CommandMenuItem(
            "ixnonex: Сделать скриншот",
            typeof(CreateScreenshotCommand).FullName!,
            assemblyPath);
        createScreenshot.SetAvailabilityClassName(typeof(ActiveDocumentAvailability).FullName!);
        menu.AddItem(createScreenshot);
    }
}
