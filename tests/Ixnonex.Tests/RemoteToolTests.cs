/*
 * Drives IxnonexRevitToolExecutor directly against TestModel and asserts on the JSON each tool
 * returns. Successful calls go through Run, which sends the model's own id and parses the result.
 * Failures go through ErrorCodeFor, which lets the executor throw and then asks the bridge's
 * private classifier which error code it would report. Every expected count and name follows from
 * the model contents built in TestSupport.
 */
using System.Reflection;
using Ixnonex.Revit.Bridge;
using Ixnonex.Revit.Model;
using Ixnonex.Revit.RemoteTools;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixnonex.Tests;

public class IxnonexRevitToolExecutorTests
{
    private readonly TestModel _model = new();

    /// <summary>
    /// Each invocation uses a new executor and the current model id, so a model mismatch cannot
    /// occur here; CallId and ToolName must be echoed back unchanged.
    /// </summary>
    private JObject Run(string toolName, string? argumentsJson = null)
    {
        var result = new IxnonexRevitToolExecutor().Execute(_model.App, new RemoteToolInvocationRequest
        {
            CallId = "call-1",
            ToolName = toolName,
            ModelId = RevitModelIdentity.From(_model.Document)!.ModelId,
            ArgumentsJson = argumentsJson,
        });
        Assert.Equal("call-1", result.CallId);
        Assert.Equal(toolName, result.ToolName);
        return JObject.Parse(result.ResultJson);
    }

    /// <summary>The error code the bridge reports for the exception the executor throws.</summary>
    private string ErrorCodeFor(RemoteToolInvocationRequest invocation)
    {
        var error = Assert.ThrowsAny<Exception>(() => new IxnonexRevitToolExecutor().Execute(_model.App, invocation));
        // Reflection reaches a private static method. If that method is renamed or its signature
        // changes, GetMethod returns null and this helper fails with a NullReferenceException
        // rather than a clear assertion.
        var classify = typeof(WebViewBridge).GetMethod("ClassifyToolError", BindingFlags.NonPublic | BindingFlags.Static)!;
        return (string)classify.Invoke(null, new object[] { error })!;
    }

    [Fact]
    public void Model_summary_counts_placed_model_elements_per_category_and_lists_levels()
    {
        var summary = Run("get_model_summary");
        Assert.Equal("Office", (string?)summary["title"]);
        Assert.Equal(RevitModelIdentity.From(_model.Document)!.ModelId, (string?)summary["modelId"]);
        Assert.False((bool)summary["isWorkshared"]!);
        // Three counts the two walls and the door; levels, types, schedules and the view are left
        // out.
        Assert.Equal(3, (int)summary["elementCount"]!);
        Assert.Equal(JObject.Parse("{\"Doors\":1,\"Walls\":2}"), summary["categories"]);
        Assert.Equal(new[] { "Level 1", "Level 2" }, summary["levels"]!.Values<string>());
    }

    [Fact]
    public void Model_health_lists_the_warnings_with_the_elements_they_name()
    {
        var health = Run("check_model_health");
        // The single warning is the overlap that TestModel posts, and it names the first wall.
        Assert.Equal(1, (int)health["warningCount"]!);
        Assert.Equal("Walls overlap.", (string?)health["warnings"]![0]!["text"]);
        Assert.Equal(new[] { _model.Wall.UniqueId }, health["warnings"]![0]!["elementUniqueIds"]!.Values<string>());
    }

    [Fact]
    public void Schedules_are_listed_without_templates_and_read_by_id_or_name()
    {
        // The template schedule is excluded, leaving only Door Schedule.
        var schedule = Assert.Single(Run("get_schedules")["schedules"]!);
        Assert.Equal(_model.Schedule.UniqueId, (string?)schedule["uniqueId"]);
        Assert.Equal("Door Schedule", (string?)schedule["name"]);

        // The header row comes first, followed by the data rows.
        var byId = Run("read_schedule_data", "{\"scheduleId\":\"" + _model.Schedule.UniqueId + "\"}");
        Assert.Equal("Door Schedule", (string?)byId["name"]);
        Assert.Equal(JArray.Parse("[[\"Mark\",\"Type\"],[\"D1\",\"900x2100\"]]"), byId["rows"]);
        Assert.Equal(byId["rows"], Run("read_schedule_data", "{\"name\":\"Door Schedule\"}")["rows"]);
        // A template cannot be read even by its exact name: the lookup fails and the bridge
        // reports tool_execution_failed.
        Assert.Equal("tool_execution_failed", ErrorCodeFor(new RemoteToolInvocationRequest
        {
            ToolName = "read_schedule_data",
            ModelId = RevitModelIdentity.From(_model.Document)!.ModelId,
            ArgumentsJson = "{\"name\":\"Template Schedule\"}",
        }));
    }

    [Fact]
    public void Elements_are_counted_in_the_named_category_or_per_category()
    {
        // Category matching is case-insensitive: walls finds the two Walls elements.
        Assert.Equal(2, (int)Run("count_elements", "{\"category\":\"walls\"}")["count"]!);
        // Empty arguments mean no category, which gives a total plus a count per category.
        var all = Run("count_elements", "");
        Assert.Equal(3, (int)all["total"]!);
        Assert.Equal(1, (int)all["categories"]!["Doors"]!);
    }

    [Fact]
    public void A_document_file_is_written_under_documents_by_its_file_name_alone()
    {
        TestHome.Fresh();
        // Directory parts are stripped from fileName, so ../../notes/report.txt is written as
        // report.txt inside Documents/ixnonex.
        var file = Run("create_document_file", "{\"fileName\":\"../../notes/report.txt\",\"content\":\"Отчёт\"}");

        var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ixnonex", "report.txt");
        Assert.Equal(expected, (string?)file["path"]);
        Assert.Equal("Отчёт", File.ReadAllText(expected));
        // 10 is the UTF-8 byte length of the content: five Cyrillic letters at two bytes each.
        Assert.Equal(10, (long)file["size"]!);
        // A missing fileName fails the tool instead of falling back to a default name.
        Assert.Equal("tool_execution_failed", ErrorCodeFor(new RemoteToolInvocationRequest
        {
            ToolName = "create_document_file",
            ModelId = RevitModelIdentity.From(_model.Document)!.ModelId,
            ArgumentsJson = "{\"content\":\"x\"}",
        }));
    }

    [Fact]
    public void Refusals_give_the_bridge_its_error_codes()
    {
        var modelId = RevitModelIdentity.From(_model.Document)!.ModelId;
        // An unknown tool, a foreign model id, malformed JSON, and a JSON array in place of an
        // object each map to their own code.
        Assert.Equal("unsupported_tool", ErrorCodeFor(new RemoteToolInvocationRequest { ToolName = "delete_everything", ModelId = modelId }));
        Assert.Equal("model_mismatch", ErrorCodeFor(new RemoteToolInvocationRequest { ToolName = "get_model_summary", ModelId = "another-model" }));
        Assert.Equal("invalid_arguments", ErrorCodeFor(new RemoteToolInvocationRequest { ToolName = "count_elements", ModelId = modelId, ArgumentsJson = "{ not json" }));
        Assert.Equal("invalid_arguments", ErrorCodeFor(new RemoteToolInvocationRequest { ToolName = "count_elements", ModelId = modelId, ArgumentsJson = "[1]" }));

        // With no open document, the executor throws InvalidOperationException directly, and its
        // message mentions the model.
        var noModel = Assert.Throws<InvalidOperationException>(() => new IxnonexRevitToolExecutor().Execute(
            new Autodesk.Revit.UI.UIApplication(), new RemoteToolInvocationRequest { ToolName = "get_schedules", ModelId = modelId }));
        Assert.Contains("model", noModel.Message);
    }
}
