/*
 * Supplies shared fixtures. TestHome gives each caller a fresh user profile by repointing HOME.
 * TestModel builds a small fixed Revit model and opens it as the active document. LocalHttpServer
 * answers loopback HTTP requests with scripted replies while recording them. HOME and RevitApp's
 * statics are process-wide, so the assembly attribute turns off parallel test runs to keep one
 * test's profile from leaking into another.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixnonex.Tests;

internal static class TestHome
{
    /// <summary>
    /// Points HOME at a fresh profile, so LocalApplicationData, ApplicationData and Documents land
    /// there (they exist in every Windows profile), and returns LocalApplicationData.
    /// </summary>
    internal static string Fresh()
    {
        // A new GUID per call means no two calls share a profile.
        var home = Path.Combine(Path.GetTempPath(), "ixnonex-tests", Guid.NewGuid().ToString("N"));
        foreach (var folder in new[] { ".local/share", ".config", "Documents" })
        {
            // GetFolderPath with default options returns an empty string for a folder that does
            // not exist. So the folders that LocalApplicationData, ApplicationData and MyDocuments
            // map to under HOME are created first.
            Directory.CreateDirectory(Path.Combine(home, folder));
        }

        Environment.SetEnvironmentVariable("HOME", home);
        // Clearing the XDG overrides makes the folder lookups fall back to their defaults under
        // HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", null);
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    internal static string WriteSettings(string json)
    {
        // Fresh runs first, so each call discards any earlier profile and its settings.
        var path = Path.Combine(Fresh(), "Ixnonex", "Revit", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
        return path;
    }
}

/// <summary>
/// A small model on the Revit stand-in: two levels, two walls and a door, a schedule, a warning
/// and an open 3D view.
/// </summary>
internal sealed class TestModel
{
    internal TestModel(string pathName = "/models/Office.rvt")
    {
        // The default path makes the document a saved local file; ProjectInfo is needed for the
        // document to have a model identity.
        Document = new Document("Office", pathName);
        Document.Add(new ProjectInfo());
        // Level 1 is kept because both walls reference it; Level 2 only adds to the level list.
        Level1 = Document.Add(new Level("Level 1"));
        Document.Add(new Level("Level 2"));
        var walls = new Category("Walls");
        var wallType = Document.Add(new ElementType("Generic", walls));
        // The first wall's name equals its type name, which capture de-duplicates in labels.
        Wall = Document.Add(new Element("Generic", walls) { LevelId = Level1.Id, TypeId = wallType.Id });
        Document.Add(new Element("Exterior", walls) { LevelId = Level1.Id, TypeId = wallType.Id });
        var doorType = Document.Add(new ElementType("900x2100", new Category("Doors")));
        // The door has a type but no level, which capture reports as an empty level.
        Door = Document.Add(new Element("Door", new Category("Doors")) { TypeId = doorType.Id });
        Schedule = Document.Add(new ViewSchedule("Door Schedule", new[] { new[] { "Mark", "Type" }, new[] { "D1", "900x2100" } }));
        // A template schedule, so that listing and reading can be shown to skip templates.
        Document.Add(new ViewSchedule("Template Schedule", Array.Empty<string[]>()) { IsTemplate = true });
        // Posts the model's single warning, which names the first wall.
        Document.PostFailure(new FailureMessage("Walls overlap.").SetFailingElements(new List<ElementId> { Wall.Id }));
        View = Document.Add(new View3D("{3D}"));
        App = new UIApplication();
        UIDocument = App.OpenAndActivateDocument(Document);
        // The 3D view becomes the active view that captures read.
        UIDocument.ActiveView = View;
    }

    internal Document Document { get; }
    internal Level Level1 { get; }
    internal Element Wall { get; }
    internal Element Door { get; }
    internal ViewSchedule Schedule { get; }
    internal View3D View { get; }
    internal UIApplication App { get; }
    internal UIDocument UIDocument { get; }

    /// <summary>
    /// Replaces the selection with the given elements, in argument order.
    /// </summary>
    internal void Select(params Element[] elements) => UIDocument.Selection.SetElementIds(elements.Select(element => element.Id).ToList());
}

internal sealed record RecordedRequest(string Method, string PathAndQuery, NameValueCollection Headers, byte[] Body);

/// <summary>
/// An HTTP server on 127.0.0.1 that records each request and answers with the status and body
/// the test gives for it.
/// </summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<RecordedRequest, (int Status, string Body)> _respond;

    internal LocalHttpServer(Func<RecordedRequest, (int Status, string Body)> respond)
    {
        _respond = respond;
        // The port is picked up front so that Origin is known before any request arrives.
        Origin = "http://127.0.0.1:" + FreePort();
        _listener.Prefixes.Add(Origin + "/");
        _listener.Start();
        // The serve loop runs on the thread pool for the server's lifetime. Its task is discarded,
        // and the loop ends when the listener closes.
        _ = Task.Run(ServeAsync);
    }

    internal string Origin { get; }

    internal List<RecordedRequest> Requests { get; } = new();

    internal static int FreePort()
    {
        // Binding port 0 lets the OS choose a free loopback port; the probe then releases it so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            using var body = new MemoryStream();
            // The body is read in full before replying, so the record holds the whole request.
            await context.Request.InputStream.CopyToAsync(body);
            var request = new RecordedRequest(context.Request.HttpMethod, context.Request.Url!.PathAndQuery, context.Request.Headers, body.ToArray());
            // Locked because the list is appended from the serve loop's thread while tests read
            // it.
            lock (Requests) Requests.Add(request);
            // Requests are handled one at a time: the next context is not awaited until this reply
            // is closed.
            var (status, text) = _respond(request);
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(bytes);
            // Closing the response sends it and releases the request.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
