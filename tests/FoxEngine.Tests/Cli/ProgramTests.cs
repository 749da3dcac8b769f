/*
 * Runs the command-line program end to end and checks the JSON it prints: status, command, message
 * and the fields each command adds. Foxengine.Run hands back the exit code, the parsed stdout JSON
 * and the error text. Successful commands exit with 0. A missing folder or an expression the
 * engine rejects exits with 2 and also writes the message to the error stream. Foxengine.RunText
 * returns raw text instead, for parser errors and help output that carry no JSON.
 */
namespace FoxEngine.Tests.Cli;

public class ProgramTests
{
    [Fact]
    public void List_PrintsSortedDbfNamesOfTheFolder()
    {
        var folder = Foxengine.TempFolder();
        File.WriteAllText(Path.Combine(folder, "orders.dbf"), "");
        File.WriteAllText(Path.Combine(folder, "customers.dbf"), "");
        // The .cdx file shares its base name with customers.dbf but must not be listed, which
        // keeps the count at 2.
        File.WriteAllText(Path.Combine(folder, "customers.cdx"), "");

        var (exitCode, json, _) = Foxengine.Run("table", "list", "--path", folder);

        Assert.Equal(0, exitCode);
        Assert.Equal("success", json.GetProperty("status").GetString());
        Assert.Equal("table list", json.GetProperty("command").GetString());
        Assert.Equal("2 table(s) found", json.GetProperty("message").GetString());
        Assert.Equal(2, json.GetProperty("count").GetInt32());
        // Names come back sorted, not in the order they were written, so customers.dbf comes
        // before orders.dbf.
        Assert.Equal(["customers.dbf", "orders.dbf"],
            json.GetProperty("data").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public void List_OfMissingFolder_PrintsErrorAndExitsWith2()
    {
        // A subfolder of a fresh temp folder that is never created, so the path cannot exist.
        var missing = Path.Combine(Foxengine.TempFolder(), "missing");

        var (exitCode, json, error) = Foxengine.Run("table", "list", "--path", missing);

        Assert.Equal(2, exitCode);
        Assert.Equal("error", json.GetProperty("status").GetString());
        Assert.Equal($"Directory not found: {missing}", json.GetProperty("message").GetString());
        Assert.Contains($"Directory not found: {missing}", error);
    }

    [Fact]
    public void LogFile_TakesTheOutputInsteadOfStdout()
    {
        var folder = Foxengine.TempFolder();
        File.WriteAllText(Path.Combine(folder, "orders.dbf"), "");
        var logFile = Path.Combine(folder, "out.json");

        var (exitCode, stdout, _) = Foxengine.Run("--log-file", logFile, "table", "list", "--path", folder);

        Assert.Equal(0, exitCode);
        // stdout yields the default JsonElement, whose kind is Undefined, because all JSON went to
        // the log file.
        Assert.Equal(default, stdout.ValueKind);
        var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(logFile)).RootElement;
        Assert.Equal("table list", json.GetProperty("command").GetString());
        Assert.Equal(1, json.GetProperty("count").GetInt32());
    }

    [Fact]
    public void Drop_DeletesTheTableAndItsFilesOnTheEngine()
    {
        var folder = Foxengine.TempFolder();
        var table = Path.Combine(folder, "orders.dbf");
        // The table plus its index and memo files. The folder must be empty after the drop, so
        // every one of them has to go.
        foreach (var ext in new[] { ".dbf", ".cdx", ".fpt" })
            File.WriteAllText(Path.ChangeExtension(table, ext), "");

        var (exitCode, json, error) = Foxengine.Run("table", "drop", "--path", table);

        Assert.Equal(0, exitCode);
        Assert.Equal("", error);
        Assert.Equal("success", json.GetProperty("status").GetString());
        Assert.Equal(table, json.GetProperty("table").GetString());
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void Eval_PrintsTheValueAndItsVfpType()
    {
        var (exitCode, json, _) = Foxengine.Run("eval", "--expr", "'abc'");

        Assert.Equal(0, exitCode);
        Assert.Equal("success", json.GetProperty("status").GetString());
        Assert.Equal("eval", json.GetProperty("command").GetString());
        Assert.Equal("'abc'", json.GetProperty("expression").GetString());
        Assert.Equal("abc", json.GetProperty("result").GetString());
        Assert.Equal("C", json.GetProperty("type").GetString());
        Assert.True(json.TryGetProperty("duration_ms", out _));

        // Each triple maps an expression to its result text and one-letter type: a number gives N,
        // a logical prints as false with L, and null prints as null with X.
        foreach (var (expression, result, type) in new[] { ("-2.5", "-2.5", "N"), (".F.", "false", "L"), (".NULL.", "null", "X") })
        {
            (_, json, _) = Foxengine.Run("eval", "--expr", expression);
            Assert.Equal(result, json.GetProperty("result").GetString());
            Assert.Equal(type, json.GetProperty("type").GetString());
        }
    }

    [Fact]
    public void Eval_OfWhatTheEngineRejects_PrintsEvalErrorAndExitsWith2()
    {
        // The engine rejects SQRT(4) here. The error echoes the expression and writes no result
        // field.
        var (exitCode, json, error) = Foxengine.Run("eval", "--expr", "SQRT(4)");

        Assert.Equal(2, exitCode);
        Assert.Equal("error", json.GetProperty("status").GetString());
        Assert.Equal("SQRT(4)", json.GetProperty("expression").GetString());
        Assert.Contains("SQRT(4)", json.GetProperty("message").GetString());
        Assert.Contains("SQRT(4)", error);
        Assert.False(json.TryGetProperty("result", out _));
    }

    [Fact]
    public void RequiredOption_IsEnforcedBeforeTheHandler_AndHelpListsTheCommands()
    {
        // table info without --path fails during argument parsing. The error text holds the
        // parser's message and no JSON status is printed, which proves the handler never ran.
        var (exitCode, output, error) = Foxengine.RunText("table", "info");

        Assert.NotEqual(0, exitCode);
        Assert.Contains("Option '--path' is required.", error);
        Assert.DoesNotContain("\"status\"", output);

        (exitCode, output, _) = Foxengine.RunText("--help");
        Assert.Equal(0, exitCode);
        // Each command name must start an indented line in the help listing.
        Assert.Matches(@"(?m)^\s+table\s", output);
        Assert.Matches(@"(?m)^\s+eval\s", output);
    }
}
