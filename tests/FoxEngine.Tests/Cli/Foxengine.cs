/*
 * Runs foxengine.dll under dotnet from the test output folder. DOTNET_STARTUP_HOOKS loads
 * VfpStandIn.dll, and FOXENGINE_VFP_PROGID names its VisualFoxPro.Application type. Run parses
 * standard output as one JSON document, and TempFolder gives each test a fresh directory.
 */
using System.Diagnostics;
using System.Text.Json;

namespace FoxEngine.Tests.Cli;

/// <summary>
/// Runs the built foxengine program as a child process, the way a user or the Bridge runs it, on
/// the VFP stand-in.
/// </summary>
internal static class Foxengine
{
    public static (int ExitCode, JsonElement Json, string Error) Run(params string[] args)
    {
        var (exitCode, output, error) = RunText(args);
        // Empty output yields a default JsonElement. Clone detaches the element from its
        // JsonDocument.
        return (exitCode, output.Length == 0 ? default : JsonDocument.Parse(output).RootElement.Clone(), error);
    }

    public static (int ExitCode, string Output, string Error) RunText(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment =
            {
                ["FOXENGINE_VFP_PROGID"] = "VisualFoxPro.Application, VfpStandIn",
                ["DOTNET_STARTUP_HOOKS"] = Path.Combine(AppContext.BaseDirectory, "VfpStandIn.dll"),
            },
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "foxengine.dll"));
        foreach (var arg in args) psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi)!;
        // Standard output is read asynchronously while standard error is read to its end, so
        // neither pipe can fill and block the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    public static string TempFolder()
    {
        // The GUID makes the folder name unique for each call.
        var path = Path.Combine(Path.GetTempPath(), "foxengine-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
