/*
 * Checks BuildService against FakeEngine: the exact sequence of engine calls a build makes, and
 * how a missing output file becomes an exception. Calls is compared as a whole list. The order is
 * error-handler setup, project open, build, close, then clear. The output path reaches the engine
 * through the __foxOutput variable, not inside the command text.
 */
using FoxEngine.Core.Models;
using FoxEngine.Core.Services;
using FoxEngine.Tests.Cli;

namespace FoxEngine.Tests.Core;

public class BuildServiceTests
{
    private readonly FakeEngine _engine = new();
    private readonly BuildService _service;
    private readonly string _folder = Foxengine.TempFolder();
    private readonly string _project;

    public BuildServiceTests()
    {
        _service = new BuildService(_engine);
        _project = Path.Combine(_folder, "demo.pjx");
    }

    [Fact]
    public void Build_CallsTheProjectBuildWithTheTargetNumber()
    {
        // The apostrophe shows the path travels as a variable rather than quoted into a command.
        // The OnCommand hook plays the build's part by writing the output file when the Build
        // command arrives.
        var output = Path.Combine(_folder, "o'neil.app");
        _engine.OnCommand = command => { if (command.Contains(".Build(")) File.WriteAllText(output, "built"); };

        _service.Build(_project, output, BuildTarget.App);

        // BuildTarget.App becomes target number 2 in the Build call.
        Assert.Equal(["<setup>", $"<open {_project}>", "_VFP.ActiveProject.Build(__foxOutput, 2, .T., .T.)", "<close>", "<clear>"], _engine.Calls);
        Assert.Equal(output, _engine.Vars["__foxOutput"]);
    }

    [Fact]
    public void Build_WithoutOutput_FailsWithTheErrFilesContent()
    {
        var output = Path.Combine(_folder, "demo.exe");

        var ex = Assert.Throws<InvalidOperationException>(() => _service.Build(_project, output, BuildTarget.Exe));
        Assert.Equal("Build failed: output file not created. No .ERR files found.", ex.Message);

        File.WriteAllText(Path.Combine(_folder, "main.ERR"), "Syntax error.\n");
        ex = Assert.Throws<InvalidOperationException>(() => _service.Build(_project, output, BuildTarget.Exe));
        Assert.Equal("Build failed: output file not created. .ERR content:\nSyntax error.", ex.Message);

        // A file left from an earlier build does not count as success. Nothing writes it during
        // this build, so Build still throws.
        File.WriteAllText(output, "an earlier build");
        Assert.Throws<InvalidOperationException>(() => _service.Build(_project, output, BuildTarget.Exe));
    }

    [Fact]
    public void CheckForErrors_BuildsInTestModeAndReturnsTheErrFilesText()
    {
        Assert.Null(_service.CheckForErrors(_project));
        // A check builds with an empty output name and target 1. It returns null while no .ERR
        // file exists, and the trimmed .ERR text once one does.
        Assert.Contains("_VFP.ActiveProject.Build('', 1, .T., .F.)", _engine.Calls);

        File.WriteAllText(Path.Combine(_folder, "main.ERR"), "Unknown MAIN2.\n");
        Assert.Equal("Unknown MAIN2.", _service.CheckForErrors(_project));
    }
}
