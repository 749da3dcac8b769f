using System.IO;
using FoxEngine.Core.Models;
using FoxEngine.Core.VfpEngine;

namespace FoxEngine.Core.Services;

/// <summary>
/// Project build service that drives VFP's build pipeline via COM API calls.
/// </summary>
public class BuildService
{
    private readonly IVfpEngineService _vfp;

    public BuildService(IVfpEngineService vfp)
    {
        _vfp = vfp;
    }

    /// <summary>
    /// Build a project into an output file (.exe, .app, or .dll).
    /// Calls the active project's Build() method directly.
    /// </summary>
    public void Build(string projectPath, string outputPath, BuildTarget target)
    {
        _vfp.SetupVfpErrorHandler();
        _vfp.OpenProject(projectPath);

        if (_vfp.GetVfpErrorState())
            throw new InvalidOperationException(
                $"VFP error opening project: {_vfp.GetVfpErrorMessage()}");

        // A file left by an earlier build must be written anew to count.
        var writtenBefore = File.GetLastWriteTimeUtc(outputPath);
        // The path reaches VFP through a variable, so quotes in it cannot alter the command.
        _vfp.SetVar("__foxOutput", outputPath);
        _vfp.DoCmd($"_VFP.ActiveProject.Build(__foxOutput, {(int)target}, .T., .T.)");
        _vfp.CloseProject();
        _vfp.ClearVfpErrorHandler();

        // Verify output file was written
        if (!File.Exists(outputPath) || File.GetLastWriteTimeUtc(outputPath) == writtenBefore)
        {
            string? errContent = GetErrFiles(projectPath);
            string errInfo = string.IsNullOrEmpty(errContent)
                ? "No .ERR files found."
                : ".ERR content:\n" + errContent;
            throw new InvalidOperationException(
                $"Build failed: output file not created. {errInfo}");
        }
    }

    /// <summary>
    /// Check for syntax errors by running Build in test-only mode.
    /// </summary>
    public string? CheckForErrors(string projectPath)
    {
        _vfp.SetupVfpErrorHandler();
        _vfp.OpenProject(projectPath);

        if (_vfp.GetVfpErrorState())
            throw new InvalidOperationException(
                $"VFP error opening project: {_vfp.GetVfpErrorMessage()}");

        _vfp.DoCmd("_VFP.ActiveProject.Build('', 1, .T., .F.)");
        _vfp.CloseProject();
        _vfp.ClearVfpErrorHandler();

        return GetErrFiles(projectPath);
    }

    private static string? GetErrFiles(string projectPath)
    {
        var dir = Path.GetDirectoryName(projectPath)!;
        var errFiles = Directory.GetFiles(dir, "*.ERR");
        if (errFiles.Length == 0)
            return null;

        var sb = new System.Text.StringBuilder();
        foreach (var f in errFiles)
            sb.AppendLine(File.ReadAllText(f));

        return sb.ToString().Trim();
    }
}
