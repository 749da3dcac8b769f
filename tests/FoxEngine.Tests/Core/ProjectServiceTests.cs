/*
 * Checks ProjectService against FakeEngine: the VFP commands each project operation issues, the
 * variables through which names and paths travel, and how engine errors become
 * InvalidOperationException messages. Each operation sets up the error handler, opens the project,
 * runs its command, closes the project and clears the handler. AddFile also rewrites the line
 * endings of source files before compiling and adding them.
 */
using FoxEngine.Core.Services;
using FoxEngine.Tests.Cli;

namespace FoxEngine.Tests.Core;

public class ProjectServiceTests
{
    private readonly FakeEngine _engine = new();
    private readonly ProjectService _service;
    private readonly string _folder = Foxengine.TempFolder();
    private readonly string _project;

    public ProjectServiceTests()
    {
        _service = new ProjectService(_engine);
        _project = Path.Combine(_folder, "demo.pjx");
    }

    [Fact]
    public void Create_MakesTheProjectWithAReadme()
    {
        _service.Create(_folder, "demo");

        var readme = Path.Combine(_folder, "README.md");
        Assert.Equal("# demo\n\nCreated by FoxEngine.\n", File.ReadAllText(readme));
        Assert.Equal(["<setup>", "CREATE PROJECT (__foxProject) NOWAIT", "_VFP.ActiveProject.Files.Add(__foxFile)",
            "_VFP.ActiveProject.Close()", "<clear>"], _engine.Calls);
        // The .pjx path, built from folder and name, and the readme path are handed over as
        // __foxProject and __foxFile.
        Assert.Equal((_project, readme), (_engine.Vars["__foxProject"], _engine.Vars["__foxFile"]));

        // Failing the CREATE PROJECT command puts FakeEngine in its error state. The service wraps
        // that state's message with the step it was doing.
        _engine.FailOn = "CREATE PROJECT";
        var ex = Assert.Throws<InvalidOperationException>(() => _service.Create(_folder, "demo"));
        Assert.Equal("VFP error creating project: File does not exist.", ex.Message);
    }

    [Fact]
    public void AddFile_TurnsLfIntoCrLf_OnlyInPrgAndHFilesWithoutCr_ThenCompilesAndAdds()
    {
        var files = new Dictionary<string, string>
        {
            ["main.prg"] = "a\nb\n", ["defs.h"] = "#define X 1\n", ["notes.txt"] = "a\nb\n", ["mixed.prg"] = "a\r\nb\n",
        };
        foreach (var (name, text) in files)
            File.WriteAllText(Path.Combine(_folder, name), text);

        foreach (var name in files.Keys)
            _service.AddFile(_project, Path.Combine(_folder, name));
        var accented = Path.Combine(_folder, "o'neil.prg");
        // Raw bytes including one outside ASCII. Only the LF gains a CR, so the conversion must
        // keep every other byte unchanged.
        File.WriteAllBytes(accented, [(byte)'?', 0xE9, (byte)'\n']);
        _service.AddFile(_project, accented);

        Assert.Equal("a\r\nb\r\n", File.ReadAllText(Path.Combine(_folder, "main.prg")));
        Assert.Equal("#define X 1\r\n", File.ReadAllText(Path.Combine(_folder, "defs.h")));
        Assert.Equal("a\nb\n", File.ReadAllText(Path.Combine(_folder, "notes.txt")));
        Assert.Equal("a\r\nb\n", File.ReadAllText(Path.Combine(_folder, "mixed.prg")));
        Assert.Equal([(byte)'?', 0xE9, (byte)'\r', (byte)'\n'], File.ReadAllBytes(accented));
        // Only the first file's calls are compared: it is compiled, then added, between open and
        // close.
        Assert.Equal(["<setup>", $"<open {_project}>", "COMPILE (__foxFile)", "_VFP.ActiveProject.Files.Add(__foxFile)", "<close>", "<clear>"],
            _engine.Calls.Take(6));
        Assert.Equal(accented, _engine.Vars["__foxFile"]);
    }

    [Fact]
    public void SetMainExcludeIncludeAndRemove_HandTheProjectCommands()
    {
        _service.SetMain(_project, "main.prg");
        _service.ExcludeFile(_project, "main.prg", true);
        _service.ExcludeFile(_project, "main.prg", false);
        _service.RemoveFile(_project, "main.prg");

        Assert.Equal(["_VFP.ActiveProject.SetMain(__foxFile)", "_VFP.ActiveProject.Files.Item(__foxFile).Exclude = .T.",
            "_VFP.ActiveProject.Files.Item(__foxFile).Exclude = .F.", "_VFP.ActiveProject.Files.Item(__foxFile).Remove()"],
            _engine.Calls.Where(c => c.StartsWith("_VFP")));
        Assert.Equal("main.prg", _engine.Vars["__foxFile"]);
        // Four operations give four closes, one each.
        Assert.Equal(4, _engine.Calls.Count(c => c == "<close>"));
    }

    [Fact]
    public void Errors_ReportTheEngineMessage_AndCloseTheProject()
    {
        _engine.FailOn = "Remove()";
        var ex = Assert.Throws<InvalidOperationException>(() => _service.RemoveFile(_project, "main.prg"));
        Assert.Equal("VFP error removing file 'main.prg': File does not exist.", ex.Message);
        // Even after the failing Remove(), closing the project is the last call.
        Assert.Equal("<close>", _engine.Calls[^1]);

        _engine.FailOn = "<open";
        ex = Assert.Throws<InvalidOperationException>(() => _service.SetMain(_project, "main.prg"));
        Assert.Equal("VFP error opening project: File does not exist.", ex.Message);
        // When opening fails the operation stops there, and SetMain is never sent.
        Assert.DoesNotContain(_engine.Calls, c => c.Contains("SetMain"));
    }
}
