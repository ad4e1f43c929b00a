/*
 * Dispatches a named tool call to a static handler that reads the active document and builds a
 * JSON object. Execute first looks the name up, then checks that the active model's identity
 * matches the requested ModelId. It then parses the arguments, runs the handler, and serializes
 * the handler's result onto a single line. The handlers share three helpers: ModelElements for
 * placed model elements, CountPerCategory for counts sorted by name, and Schedules for schedules
 * that are not templates. Every handler only reads the model except create_document_file, which
 * writes a text file under the user's Documents folder.
 */
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Ixnonex.Revit.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixnonex.Revit.RemoteTools;

/// <summary>
/// Runs one remote tool against the active model, on Revit's thread. Refusals throw what
/// WebViewBridge.ClassifyToolError sorts: an unknown tool, no active model or another model, and
/// arguments that are not a JSON object.
/// </summary>
internal sealed class IxnonexRevitToolExecutor
{
    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "Count_Elements" is rejected as an unsupported
    /// tool.
    /// </summary>
    private static readonly Dictionary<string, Func<Document, RevitModelIdentity, JObject, JObject>> Tools =
        new(StringComparer.Ordinal)
        {
            ["get_model_summary"] = GetModelSummary,
            ["check_model_health"] = CheckModelHealth,
            ["get_schedules"] = GetSchedules,
            ["read_schedule_data"] = ReadScheduleData,
            ["count_elements"] = CountElements,
            ["create_document_file"] = CreateDocumentFile,
        };

    internal RemoteToolInvocationResult Execute(UIApplication app, RemoteToolInvocationRequest invocation)
    {
        // A null tool name becomes "", which is not in the table, so the error names the tool as
        // ''.
        var toolName = invocation.ToolName ?? string.Empty;
        if (!Tools.TryGetValue(toolName, out var tool))
        {
            throw new InvalidOperationException($"Unsupported remote tool '{toolName}'.");
        }

        var document = app.ActiveUIDocument?.Document
            ?? throw new InvalidOperationException("No active Revit model is open.");
        var identity = RevitModelIdentity.From(document);
        // The request is refused when the identity cannot be derived as well as when its ModelId
        // differs; the comparison is ordinal.
        if (identity is null || !string.Equals(identity.ModelId, invocation.ModelId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"The active model '{document.Title}' is not the requested model.");
        }

        // JObject.Parse throws JsonReaderException, a JsonException, for text that is not an object.
        var arguments = string.IsNullOrWhiteSpace(invocation.ArgumentsJson)
            ? new JObject()
            : JObject.Parse(invocation.ArgumentsJson);
        // A null CallId is echoed back as "". Formatting.None keeps the result JSON on one line.
        return new RemoteToolInvocationResult
        {
            CallId = invocation.CallId ?? string.Empty,
            ToolName = toolName,
            ResultJson = tool(document, identity, arguments).ToString(Formatting.None),
        };
    }

    private static JObject GetModelSummary(Document document, RevitModelIdentity identity, JObject arguments)
    {
        // elementCount covers only placed model elements. Levels are not in that set, so they are
        // gathered separately by class.
        var elements = ModelElements(document);
        return new JObject
        {
            ["title"] = document.Title,
            ["modelId"] = identity.ModelId,
            ["isWorkshared"] = document.IsWorkshared,
            ["elementCount"] = elements.Count,
            ["categories"] = CountPerCategory(elements),
            ["levels"] = new JArray(new FilteredElementCollector(document).OfClass(typeof(Level)).Select(level => level.Name)),
        };
    }

    private static JObject CheckModelHealth(Document document, RevitModelIdentity identity, JObject arguments)
    {
        var warnings = document.GetWarnings();
        // A failing element id that no longer resolves to an element, or whose UniqueId is empty,
        // is left out of elementUniqueIds.
        return new JObject
        {
            ["warningCount"] = warnings.Count,
            ["warnings"] = new JArray(warnings.Select(warning => new JObject
            {
                ["text"] = warning.GetDescriptionText(),
                ["elementUniqueIds"] = new JArray(warning.GetFailingElements()
                    .Select(id => document.GetElement(id)?.UniqueId)
                    .Where(uniqueId => !string.IsNullOrEmpty(uniqueId))),
            })),
        };
    }

    private static JObject GetSchedules(Document document, RevitModelIdentity identity, JObject arguments)
    {
        return new JObject
        {
            ["schedules"] = new JArray(Schedules(document).Select(schedule => new JObject
            {
                ["uniqueId"] = schedule.UniqueId,
                ["name"] = schedule.Name,
            })),
        };
    }

    private static JObject ReadScheduleData(Document document, RevitModelIdentity identity, JObject arguments)
    {
        // A non-blank scheduleId takes precedence, and name is used only when scheduleId is blank.
        // For example, scheduleId "abc" with name "Doors" matches only the UniqueId "abc". The
        // name match is exact and case-sensitive, and the first match wins.
        var scheduleId = arguments.Value<string>("scheduleId");
        var name = arguments.Value<string>("name");
        var schedule = Schedules(document).FirstOrDefault(candidate =>
                (!string.IsNullOrWhiteSpace(scheduleId) && candidate.UniqueId == scheduleId)
                || (string.IsNullOrWhiteSpace(scheduleId) && !string.IsNullOrWhiteSpace(name) && candidate.Name == name))
            ?? throw new ArgumentException("Schedule not found; give scheduleId or name of an existing schedule.");

        // Only the body section is read, so header and title rows are not returned. Each row
        // becomes an array of cell display text.
        var body = schedule.GetTableData().GetSectionData(SectionType.Body);
        var rows = new JArray();
        for (var row = 0; row < body.NumberOfRows; row++)
        {
            var cells = new JArray();
            for (var column = 0; column < body.NumberOfColumns; column++)
            {
                cells.Add(body.GetCellText(row, column));
            }

            rows.Add(cells);
        }

        return new JObject
        {
            ["uniqueId"] = schedule.UniqueId,
            ["name"] = schedule.Name,
            ["rows"] = rows,
        };
    }

    private static JObject CountElements(Document document, RevitModelIdentity identity, JObject arguments)
    {
        var elements = ModelElements(document);
        // Value<string> returns null for a missing key, which falls into the totals branch below.
        var category = arguments.Value<string>("category");
        if (string.IsNullOrWhiteSpace(category))
        {
            return new JObject
            {
                ["total"] = elements.Count,
                ["categories"] = CountPerCategory(elements),
            };
        }

        // The match is trimmed and case-insensitive, but the reply echoes the input as given. For
        // example, " walls " counts Walls elements and reports " walls ". Category is never null
        // here, because ModelElements keeps only elements whose category is a model category.
        var wanted = category!.Trim();
        return new JObject
        {
            ["category"] = category,
            ["count"] = elements.Count(element => string.Equals(element.Category!.Name, wanted, StringComparison.OrdinalIgnoreCase)),
        };
    }

    private static JObject CreateDocumentFile(Document document, RevitModelIdentity identity, JObject arguments)
    {
        // GetFileName strips any directory part: "..\\x\\report.txt" becomes "report.txt", so the
        // file lands directly in the ixnonex folder.
        var fileName = Path.GetFileName(arguments.Value<string>("fileName") ?? string.Empty);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("fileName is required.");
        }

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ixnonex");
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        // An existing file with the same name is overwritten. The text is written as UTF-8 without
        // a BOM, and a missing content value gives an empty file.
        File.WriteAllText(path, arguments.Value<string>("content") ?? string.Empty, new UTF8Encoding(false));
        return new JObject
        {
            ["path"] = path,
            ["size"] = new FileInfo(path).Length,
        };
    }

    /// <summary>
    /// Placed model elements: element types and elements of annotation or internal categories
    /// (levels, views, project information) are left out.
    /// </summary>
    private static List<Element> ModelElements(Document document)
        => new FilteredElementCollector(document)
            .WhereElementIsNotElementType()
            .Where(element => element.Category?.CategoryType == CategoryType.Model)
            .ToList();

    /// <summary>
    /// Elements are grouped by category name and the keys added in ordinal order. A JObject keeps
    /// insertion order, so the output keys come out sorted.
    /// </summary>
    private static JObject CountPerCategory(IEnumerable<Element> elements)
    {
        var counts = new JObject();
        foreach (var group in elements.GroupBy(element => element.Category!.Name).OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            counts[group.Key] = group.Count();
        }

        return counts;
    }

    /// <summary>
    /// Schedule templates are excluded, so they are neither listed nor readable by name or id.
    /// </summary>
    private static IEnumerable<ViewSchedule> Schedules(Document document)
        => new FilteredElementCollector(document)
            .OfClass(typeof(ViewSchedule))
            .Cast<ViewSchedule>()
            .Where(schedule => !schedule.IsTemplate);
}
