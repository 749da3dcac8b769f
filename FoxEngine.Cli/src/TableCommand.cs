/*
 * Builds the "table" command and its subcommands for a System.CommandLine CLI that maintains DBF
 * tables. Each handler turns `--path` into an absolute path, creates a `VfpEngineService` wrapped
 * by a `TableService` for a single call, and prints one JSON `FoxResponse` line to stdout. On any
 * exception, the handler writes the bare message to stderr and a JSON error response to stdout,
 * then ends the process with exit code 2. Insert, update and create parse their JSON option before
 * creating the engine, so malformed input fails before any engine exists. The list subcommand
 * reads the directory itself and never creates an engine.
 */
using System.CommandLine;
using System.Text.Json;
using FoxEngine.Core.Models;
using FoxEngine.Core.Services;
using FoxEngine.Core.VfpEngine;

namespace FoxEngine.Cli.Commands;

/// <summary>
/// Marks the class as Windows-only for the platform compatibility analyzer, which then warns about
/// calls to it from code not guarded for Windows.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class TableCommand
{
    /// <summary>
    /// Returns the parent "table" command with eleven subcommands attached; the order of the
    /// AddCommand calls is the order they appear in help output.
    /// </summary>
    public static Command Build()
    {
        var tableCmd = new Command("table", "DBF table maintenance (query, insert, update, delete, pack, zap, create, drop, info, list, count)");
        tableCmd.AddCommand(BuildInfoCommand());
        tableCmd.AddCommand(BuildQueryCommand());
        tableCmd.AddCommand(BuildCountCommand());
        tableCmd.AddCommand(BuildInsertCommand());
        tableCmd.AddCommand(BuildUpdateCommand());
        tableCmd.AddCommand(BuildDeleteCommand());
        tableCmd.AddCommand(BuildPackCommand());
        tableCmd.AddCommand(BuildZapCommand());
        tableCmd.AddCommand(BuildCreateCommand());
        tableCmd.AddCommand(BuildDropCommand());
        tableCmd.AddCommand(BuildListCommand());
        return tableCmd;
    }

    /// <summary>
    /// Info reports a table's structure: the service returns a record count plus the field list as
    /// a JSON element, and both go into one success response.
    /// </summary>
    private static Command BuildInfoCommand()
    {
        var pathOption = new Option<string>("--path", "Path to the .dbf file") { IsRequired = true };
        var cmd = new Command("info", "Show table structure and record count");
        cmd.AddOption(pathOption);
        cmd.SetHandler((string path) =>
        {
            try
            {
                // A relative path is resolved against the current directory, so every response
                // reports the absolute path; an invalid path throws here and is handled by the
                // catch below.
                path = Path.GetFullPath(path);
                // With `using var`, the engine is disposed when the try block exits, whether
                // normally or by exception, so it is already released when the catch block runs.
                using var engine = new VfpEngineService();
                var svc = new TableService(engine);
                var (recordCount, fields) = svc.Info(path);
                // GetArrayLength requires `fields` to be a JSON array; any other kind throws
                // InvalidOperationException, which the catch turns into an error response.
                Console.WriteLine(FoxResponse.Success("table info",
                    $"{recordCount} records, {fields.GetArrayLength()} fields",
                    null, null, path, recordCount, null, fields).ToJson());
            }
            catch (Exception ex)
            {
                // Writing the message to stderr and the JSON error to stdout means a caller
                // reading stdout always receives exactly one JSON line, success or failure.
                Console.Error.WriteLine(ex.Message);
                Console.WriteLine(FoxResponse.Error("table info", ex.Message).ToJson());
                // Exit code 2 signals failure to the calling process; Environment.Exit does not
                // return, so nothing after this line in the handler runs.
                Environment.Exit(2);
            }
        }, pathOption);
        return cmd;
    }

    private static Command BuildQueryCommand()
    {
        var pathOption = new Option<string>("--path", "Path to the .dbf file") { IsRequired = true };
        var whereOption = new Option<string>("--where", "VFP filter condition (e.g. name='John')");
        var fieldsOption = new Option<string>("--fields", "Comma-separated field list (e.g. name,email)");
        // A nullable int means an omitted `--limit` arrives as null and is passed to Query
        // unchanged rather than as zero.
        var limitOption = new Option<int?>("--limit", "Maximum records to return");
        var orderOption = new Option<string>("--order", "ORDER BY clause (e.g. name ASC)");

        var cmd = new Command("query", "Query records from a DBF table");
        cmd.AddOption(pathOption);
        cmd.AddOption(whereOption);
        cmd.AddOption(fieldsOption);
        cmd.AddOption(limitOption);
        cmd.AddOption(orderOption);

        // The where, fields and order options are optional, so any of them can be null here and
        // are handed to the service as is.
        cmd.SetHandler((string path, string where, string fields, int? limit, string order) =>
        {
            try
            {
                path = Path.GetFullPath(path);
                using var engine = new VfpEngineService();
                var svc = new TableService(engine);
                var (dataJson, count) = svc.Query(path, where, fields, limit, order);
                // Parse JSON string into JsonElement
                var element = ParseJsonElement(dataJson, "[]");
                Console.WriteLine(FoxResponse.Success("table query",
                    $"{count} records found", filePath: path, recordCount: count, data: element).ToJson());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.WriteLine(FoxResponse.Error("table query", ex.Message).ToJson());
                Environment.Exit(2);
            }
        }, pathOption, whereOption, fieldsOption, limitOption, orderOption);
        return cmd;
    }

    private static Command BuildCountCommand()
    {
        var pathOption = new Option<string>("--path", "Path to the .dbf file") { IsRequired = true };
        var whereOption = new Option<string>("--where", "VFP filter condition");
        var cmd = new Command("count", "Count records in a DBF table");
        cmd.AddOption(pathOption);
        cmd.AddOption(whereOption);
        cmd.SetHandler((string path, string where) =>
        {
            try
            {
                path = Path.GetFullPath(path);
                using var engine = new VfpEngineService();
                var svc = new TableService(engine);
                // A null `where` is passed through when the option is omitted.
                var count = svc.Count(path, where);
                Console.WriteLine(FoxResponse.Success("table count",
                    $"{count} records", filePath: path, recordCount: count).ToJson());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.WriteLine(FoxResponse.Error("table count", ex.Message).ToJson());
                Environment.Exit(2);
            }
        }, pathOption, whereOption);
        return cmd;
    }

    private static Command BuildInsertCommand()
    {
        var pathOption = new Option<string>("--path", "Path to the .dbf file") { IsRequired = true };
        // The value must be a JSON object whose property names are field names, for example
        // {"name":"John","age":5}.
        var valuesOption = new Option<string>("--values", "JSON object with field values (e.g. {\"name\":\"John\"})") { IsRequired = true };
        var cmd = new Command("insert", "Insert a record into a DBF table");
        cmd.AddOption(pathOption);
        cmd.AddOption(valuesOption);
        cmd.SetHandler((string path, string valuesJson) =>
        {
            try
            {
                path = Path.GetFullPath(path);
                // Parsing happens before the engine is constructed, so bad JSON never creates an
                // engine instance.
                var values = ParseValues(valuesJson);
                using var engine = new VfpEngineService();
                var svc = new TableService(engine);
                svc.Insert(path, values);
                // Insert returns nothing here, so the response reports a fixed record count of 1.
                Console.WriteLine(FoxResponse.Success("table insert",
                    "1 record inserted", filePath: path, recordCount: 1).ToJson());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.WriteLine(FoxResponse.Error("table insert", ex.Message).ToJson());
                Environment.Exit(2);
            }
        }, pathOption, valuesOption);
        return cmd;
    }

    private static Command BuildUpdateCommand()
    {
        var pathOption = new Option<string>("--path", "Path to the .dbf file") { IsRequired = true };
        // Both `--where` and `--set` are required, so the CLI rejects an update that gives no
        // filter condition.
        var whereOption = new Option<string>("--where", "VFP filter condition (e.g. cust_id='001')") { IsRequired = true };
        var setOption = new Option<string>("--set", "JSON object with field values to set (e.g. {\"name\":\"Jane\"})") { IsRequired = true };
        var cmd = new Command("update", "Update records in a DBF table");
        cmd.AddOption(pathOption);
        cmd.AddOption(whereOption);
        cmd.AddOption(setOption);
        cmd.SetHandler((string path, string where, string setJson) =>
        {
            try
            {
                path = Path.GetFullPath(path);
                var values = ParseValues(setJson);
                using var engine = new VfpEngineService();
                var svc = new TableService(engine);
                // The count in the response is the number the service returns for affected
                // records.
                var count = svc.Update(path, where, values);
                Console.WriteLine(FoxResponse.Success("table update",
                    $"{count} records updated", filePath: path, recordCount: count).ToJson());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.WriteLine(FoxResponse.Error("table update", ex.Message).ToJson());
                Environment.Exit(2);
            }
        }, pathOption, whereOption, setOption);
        return cmd;
    }

    private static Command BuildDeleteCommand()
    {
        var pathOption = new Option<string>("--path", "Path to the .dbf file") { IsRequired = true };
        // `--where` is required here as well, so delete cannot be invoked without a condition.
        var whereOption = new Option<string>("--where", "VFP filter condition (e.g. status='inactive')") { IsRequired = true };
        var cmd = new Command("delete", "Delete records from a DBF table (marks for deletion)");
        cmd.AddOption(pathOption);
        cmd.AddOption(whereOption);
        cmd.SetHandler((string path, string where) =>
        {
            try
            {
                path = Path.GetFullPath(path);
                using var engine = new VfpEngineService();
                var svc = new TableService(engine);
                var count = svc.Delete(path, where);
                // Records are only marked; the pack subcommand is what removes marked records.
                Console.WriteLine(FoxResponse.Success("table delete",
                    $"{count} records marked for deletion", filePath: path, recordCount: count).ToJson());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.WriteLine(FoxResponse.Error("table delete", ex.Message).ToJson());
                Environment.Exit(2);
            }
        }, pathOption, whereOption);
        return cmd;
    }

    private static Command BuildPackCommand()
    {
        var pathOption = new Option<string>("--path", "Path to the .dbf file") { IsRequired = true };
        var cmd = new Command("pack", "Permanently remove deleted records (requires exclusive access)");
        cmd.AddOption(pathOption);
        cmd.SetHandler((string path) =>
        {
            try
            {
                path = Path.GetFullPath(path);
                using var engine = new VfpEngineService();
                var svc = new TableService(engine);
                // Per the command description, pack needs exclusive access to the table; a failure
                // to get it surfaces as an exception and becomes an error response.
                svc.Pack(path);
                Console.WriteLine(FoxResponse.Success("table pack",
                    "Table packed successfully", filePath: path).ToJson());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.WriteLine(FoxResponse.Error("table pack", ex.Message).ToJson());
                Environment.Exit(2);
            }
        }, pathOption);
        return cmd;
    }

    private static Command BuildZapCommand()
    {
        var pathOption = new Option<string>("--path", "Path to the .dbf file") { IsRequired = true };
        var cmd = new Command("zap", "Remove all records from a table (requires exclusive access)");
        cmd.AddOption(pathOption);
        cmd.SetHandler((string path) =>
        {
            try
            {
                path = Path.GetFullPath(path);
                using var engine = new VfpEngineService();
                var svc = new TableService(engine);
                // Zap takes no condition and, per the description, also needs exclusive access.
                svc.Zap(path);
                Console.WriteLine(FoxResponse.Success("table zap",
                    "All records removed", filePath: path).ToJson());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.WriteLine(FoxResponse.Error("table zap", ex.Message).ToJson());
                Environment.Exit(2);
            }
        }, pathOption);
        return cmd;
    }

    private static Command BuildCreateCommand()
    {
        var pathOption = new Option<string>("--path", "Path for the new .dbf file") { IsRequired = true };
        // Each array element describes one field; only `name` must be present, and the others fall
        // back to defaults in ParseFieldDefinitions.
        var fieldsOption = new Option<string>("--fields", "JSON array of field definitions (e.g. [{\"name\":\"CUST_ID\",\"type\":\"C\",\"width\":10}])") { IsRequired = true };
        var cmd = new Command("create", "Create a new free DBF table");
        cmd.AddOption(pathOption);
        cmd.AddOption(fieldsOption);
        cmd.SetHandler((string path, string fieldsJson) =>
        {
            try
            {
                path = Path.GetFullPath(path);
                var fields = ParseFieldDefinitions(fieldsJson);
                using var engine = new VfpEngineService();
                var svc = new TableService(engine);
                svc.Create(path, fields);
                Console.WriteLine(FoxResponse.Success("table create",
                    $"Table created with {fields.Count} fields", filePath: path, recordCount: fields.Count).ToJson());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.WriteLine(FoxResponse.Error("table create", ex.Message).ToJson());
                Environment.Exit(2);
            }
        }, pathOption, fieldsOption);
        return cmd;
    }

    private static Command BuildDropCommand()
    {
        var pathOption = new Option<string>("--path", "Path to the .dbf file") { IsRequired = true };
        var cmd = new Command("drop", "Delete a DBF table and its associated files");
        cmd.AddOption(pathOption);
        cmd.SetHandler((string path) =>
        {
            try
            {
                path = Path.GetFullPath(path);
                using var engine = new VfpEngineService();
                var svc = new TableService(engine);
                // Per the description, drop removes the table and its associated files.
                svc.Drop(path);
                Console.WriteLine(FoxResponse.Success("table drop",
                    "Table and associated files deleted", filePath: path).ToJson());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.WriteLine(FoxResponse.Error("table drop", ex.Message).ToJson());
                Environment.Exit(2);
            }
        }, pathOption);
        return cmd;
    }

    private static Command BuildListCommand()
    {
        // For this subcommand `--path` names a directory, not a .dbf file.
        var pathOption = new Option<string>("--path", "Directory to scan for .dbf files") { IsRequired = true };
        var cmd = new Command("list", "List .dbf files in a directory");
        cmd.AddOption(pathOption);
        cmd.SetHandler((string path) =>
        {
            try
            {
                path = Path.GetFullPath(path);
                // The existence check comes first so the error message names the full resolved
                // directory path.
                if (!Directory.Exists(path))
                    throw new DirectoryNotFoundException($"Directory not found: {path}");
                // Searches the top directory only, keeps bare file names, and sorts them with the
                // default culture-sensitive string comparer.
                var files = Directory.GetFiles(path, "*.dbf")
                    .Select(f => Path.GetFileName(f))
                    .OrderBy(f => f)
                    .ToArray();
                // Serializing and then deserializing turns the string array into a JsonElement
                // array, for example ["a.dbf","b.dbf"]; an empty directory yields [] with a count
                // of 0.
                var data = JsonSerializer.Deserialize<JsonElement>(
                    JsonSerializer.Serialize(files));
                // Unlike the other subcommands, this response does not set filePath.
                Console.WriteLine(FoxResponse.Success("table list",
                    $"{files.Length} table(s) found", recordCount: files.Length, data: data).ToJson());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.WriteLine(FoxResponse.Error("table list", ex.Message).ToJson());
                Environment.Exit(2);
            }
        }, pathOption);
        return cmd;
    }

    /// <summary>
    /// Converts a JSON object into a name-to-value map; each value is stored as a boxed
    /// JsonElement, so {"name":"John","age":5} gives one String-kind and one Number-kind element.
    /// </summary>
    private static Dictionary<string, object?> ParseValues(string json)
    {
        // Invalid JSON throws JsonException, which reaches the handler's catch.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // An array, string or other non-object root is rejected with an ArgumentException instead
        // of yielding an empty map.
        if (root.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Values must be a JSON object.");
        var dict = new Dictionary<string, object?>();
        foreach (var prop in root.EnumerateObject())
        {
            // Clone detaches the value from the document, which is disposed when this method
            // returns; the indexer lets a repeated property name overwrite the earlier value.
            dict[prop.Name] = prop.Value.Clone();
        }
        return dict;
    }

    /// <summary>
    /// Converts a JSON array into field definitions; an empty array gives an empty list, which is
    /// still passed to Create.
    /// </summary>
    private static List<FieldDefinition> ParseFieldDefinitions(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Array)
            throw new ArgumentException("Fields must be a JSON array.");
        var fields = new List<FieldDefinition>();
        // Each element must be a JSON object, otherwise GetProperty throws
        // InvalidOperationException.
        foreach (var element in root.EnumerateArray())
        {
            // A missing `name` throws KeyNotFoundException, a non-string name throws
            // InvalidOperationException, and a JSON null name becomes an empty string.
            var name = element.GetProperty("name").GetString() ?? "";
            // The type defaults to "C" when `type` is absent or null.
            var type = element.TryGetProperty("type", out var typeProp) ? (typeProp.GetString() ?? "C") : "C";
            // The width defaults to 10 unless `width` is a JSON number; a non-integer number such
            // as 10.5 makes GetInt32 throw FormatException. {"name":"AMT","type":"N"} becomes type
            // N, width 10, decimals 0.
            var width = element.TryGetProperty("width", out var widthProp) && widthProp.ValueKind == JsonValueKind.Number ? widthProp.GetInt32() : 10;
            // The decimals default to 0 under the same number-only rule as width.
            var decimals = element.TryGetProperty("decimals", out var decProp) && decProp.ValueKind == JsonValueKind.Number ? decProp.GetInt32() : 0;
            fields.Add(new FieldDefinition { Name = name, Type = type, Width = width, Decimals = decimals });
        }
        return fields;
    }

    /// <summary>
    /// Parses `json`, or `fallback` when `json` is blank or malformed, and returns a detached copy
    /// of the root element.
    /// </summary>
    private static JsonElement ParseJsonElement(string json, string fallback)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json)) json = fallback;
            using var doc = JsonDocument.Parse(json);
            // Clone is needed because the document is disposed when the method returns, and the
            // returned element must outlive it.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            using var doc = JsonDocument.Parse(fallback);
            return doc.RootElement.Clone();
        }
    }
}
