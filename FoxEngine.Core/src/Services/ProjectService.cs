using System.IO;
using System.Text;
using FoxEngine.Core.VfpEngine;

namespace FoxEngine.Core.Services;

/// <summary>
/// Project file management service.
/// </summary>
public class ProjectService
{
    private readonly IVfpEngineService _vfp;

    public ProjectService(IVfpEngineService vfp)
    {
        _vfp = vfp;
    }

    /// <summary>
    /// Create a new VFP project. Creates the project file and README.md,
    /// then programmatically adds README.md to the project.
    /// </summary>
    public void Create(string path, string name)
    {
        _vfp.SetupVfpErrorHandler();
        // Paths and names reach VFP through variables, so quotes in them cannot alter the command.
        _vfp.SetVar("__foxProject", Path.Combine(path, name + ".pjx"));
        _vfp.DoCmd("CREATE PROJECT (__foxProject) NOWAIT");

        if (_vfp.GetVfpErrorState())
            throw new InvalidOperationException(
                $"VFP error creating project: {_vfp.GetVfpErrorMessage()}");

        var readme = Path.Combine(path, "README.md");
        File.WriteAllText(readme, $"# {name}\n\nCreated by FoxEngine.\n");

        _vfp.SetVar("__foxFile", readme);
        _vfp.DoCmd("_VFP.ActiveProject.Files.Add(__foxFile)");

        if (_vfp.GetVfpErrorState())
        {
            _vfp.CloseProject();
            throw new InvalidOperationException(
                $"VFP error adding README.md: {_vfp.GetVfpErrorMessage()}");
        }

        _vfp.DoCmd("_VFP.ActiveProject.Close()");

        _vfp.ClearVfpErrorHandler();
    }

    /// <summary>
    /// Add a file to the project. The file is compiled first, then added
    /// as a project member.
    /// </summary>
    public void AddFile(string projectPath, string filePath)
    {
        NormalizeLineEndings(filePath);

        _vfp.SetupVfpErrorHandler();
        _vfp.OpenProject(projectPath);

        if (_vfp.GetVfpErrorState())
            throw new InvalidOperationException(
                $"VFP error opening project: {_vfp.GetVfpErrorMessage()}");

        _vfp.SetVar("__foxFile", filePath);
        _vfp.DoCmd("COMPILE (__foxFile)");
        _vfp.DoCmd("_VFP.ActiveProject.Files.Add(__foxFile)");

        if (_vfp.GetVfpErrorState())
        {
            _vfp.CloseProject();
            throw new InvalidOperationException(
                $"VFP error adding file: {_vfp.GetVfpErrorMessage()}");
        }

        _vfp.CloseProject();
        _vfp.ClearVfpErrorHandler();
    }

    /// <summary>
    /// Converts LF-only line endings of .PRG/.H files to CRLF in place
    /// before compiling; files that already contain CR are left alone.
    /// </summary>
    private static void NormalizeLineEndings(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (ext is not ".prg" and not ".h")
            return;

        // Latin1 maps each byte to one char and back, so the file's own codepage is kept as it is.
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(filePath));
        if (text.Contains('\r'))
            return; // already CRLF or mixed; respect user's intent

        text = text.Replace("\n", "\r\n");
        File.WriteAllBytes(filePath, Encoding.Latin1.GetBytes(text));
    }

    /// <summary>
    /// Remove a file from the project by filename. Opens and closes
    /// the project automatically. Pass just the filename (not full path) e.g. "MAIN2.prg".
    /// </summary>
    public void RemoveFile(string projectPath, string fileName)
    {
        _vfp.SetupVfpErrorHandler();
        _vfp.OpenProject(projectPath);

        if (_vfp.GetVfpErrorState())
            throw new InvalidOperationException(
                $"VFP error opening project: {_vfp.GetVfpErrorMessage()}");

        _vfp.SetVar("__foxFile", fileName);
        _vfp.DoCmd("_VFP.ActiveProject.Files.Item(__foxFile).Remove()");

        if (_vfp.GetVfpErrorState())
        {
            _vfp.CloseProject();
            throw new InvalidOperationException(
                $"VFP error removing file '{fileName}': {_vfp.GetVfpErrorMessage()}");
        }

        _vfp.CloseProject();
        _vfp.ClearVfpErrorHandler();
    }

    /// <summary>
    /// Set the main file of the project. Opens and closes the project
    /// automatically. Pass the full path or filename of an existing project file.
    /// </summary>
    public void SetMain(string projectPath, string filePath)
    {
        _vfp.SetupVfpErrorHandler();
        _vfp.OpenProject(projectPath);

        if (_vfp.GetVfpErrorState())
            throw new InvalidOperationException(
                $"VFP error opening project: {_vfp.GetVfpErrorMessage()}");

        _vfp.SetVar("__foxFile", filePath);
        _vfp.DoCmd("_VFP.ActiveProject.SetMain(__foxFile)");

        if (_vfp.GetVfpErrorState())
        {
            _vfp.CloseProject();
            throw new InvalidOperationException(
                $"VFP error setting main file: {_vfp.GetVfpErrorMessage()}");
        }

        _vfp.CloseProject();
        _vfp.ClearVfpErrorHandler();
    }

    /// <summary>
    /// Include or exclude a file from the build. Excluded files are kept in the
    /// project but not compiled or included in the output. Pass the filename
    /// (e.g. "MAIN2.prg"), not the full path.
    /// </summary>
    public void ExcludeFile(string projectPath, string fileName, bool exclude)
    {
        _vfp.SetupVfpErrorHandler();
        _vfp.OpenProject(projectPath);

        if (_vfp.GetVfpErrorState())
            throw new InvalidOperationException(
                $"VFP error opening project: {_vfp.GetVfpErrorMessage()}");

        var value = exclude ? ".T." : ".F.";
        _vfp.SetVar("__foxFile", fileName);
        _vfp.DoCmd($"_VFP.ActiveProject.Files.Item(__foxFile).Exclude = {value}");

        if (_vfp.GetVfpErrorState())
        {
            _vfp.CloseProject();
            throw new InvalidOperationException(
                $"VFP error excluding file '{fileName}': {_vfp.GetVfpErrorMessage()}");
        }

        _vfp.CloseProject();
        _vfp.ClearVfpErrorHandler();
    }
}
