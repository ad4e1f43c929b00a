// Plays Revit's part, and no more, on the Revit stand-in (stubs/RevitAPI): loads the built add-in and
// creates the class its manifest names, as Revit does, starts it as Revit 2025, opens a small model,
// makes a view active, lets Revit go idle, prints what the add-in registered, and shuts it down.
// Usage: RevitHostExample <path to Ixnonex.Revit.dll>
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var addinPath = Path.GetFullPath(args[0]);
var addin = (IExternalApplication)Assembly.LoadFrom(addinPath).CreateInstance("Ixnonex.Revit.RevitApp")!;
var uiApplication = new UIApplication();
var revit = new UIControlledApplication(
    new ControlledApplication("2025", "Autodesk Revit 2025", "25.0.2.419", "2025.2"),
    uiApplication);
Console.WriteLine("OnStartup: " + addin.OnStartup(revit));

var model = new Document("Office", Path.Combine(Path.GetTempPath(), "Office.rvt"));
model.Add(new ProjectInfo());
var level = model.Add(new Level("Level 1"));
var walls = new Category("Walls");
var wallType = model.Add(new ElementType("Generic - 200mm", walls));
model.Add(new Element("Wall 1", walls) { LevelId = level.Id, TypeId = wallType.Id });
model.Add(new Element("Wall 2", walls) { LevelId = level.Id, TypeId = wallType.Id });
var view = model.Add(new View3D("{3D}"));
uiApplication.OpenAndActivateDocument(model).ActiveView = view;
Console.WriteLine("Idle: " + uiApplication.RunIdle() + " external event(s) ran.");

foreach (var panel in revit.RibbonPanels)
{
    foreach (var item in panel.GetItems())
    {
        Console.WriteLine($"Ribbon button: {panel.Name} / {item.ItemText} -> {((PushButton)item).ClassName}");
    }
}

foreach (var pane in revit.DockablePanes)
{
    Console.WriteLine($"Dockable pane: {pane.Title} {pane.Id.Guid} -> {pane.Provider.GetType().FullName}");
}

foreach (var creator in revit.ContextMenus)
{
    var menu = new ContextMenu();
    creator.Value.BuildContextMenu(menu);
    foreach (var item in menu.Items.Cast<CommandMenuItem>())
    {
        Console.WriteLine($"Context menu: {item.Name} -> {item.CommandClassName} (available: {item.AvailabilityClassName})");
    }
}

Console.WriteLine("Log: " + Path.Combine(Path.GetDirectoryName(addinPath)!, "logs.txt"));
Console.WriteLine("OnShutdown: " + addin.OnShutdown(revit));
