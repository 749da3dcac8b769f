/*
 * Checks TestDiscoverer against FakeVfpApplication, whose Eval returns the text set for
 * __discoverResult. The engine answers one method per line as class, method and attribute text
 * separated by pipes. Only methods whose attributes mark Fact or Theory become tests.
 */
using FoxUnitRunner.Core.Discovery;

namespace FoxEngine.Tests.FoxUnit;

public class TestDiscovererTests
{
    private readonly FakeVfpApplication _vfp = new();

    private IReadOnlyList<TestMethod> Discover(string answer, string? cls = null, string? method = null, string? category = null)
    {
        // The fake's Eval hands back this text as the discovery output.
        _vfp.Answers["__discoverResult"] = answer;
        return new TestDiscoverer(_vfp).Discover("calc.prg", cls, method, category);
    }

    /// <summary>
    /// The last line has a pipe inside its quoted display name that must not split it. TestHelper
    /// has a DisplayName but no Fact or Theory, so it is dropped.
    /// </summary>
    private const string Lines =
        "CalcTests|TestAdd|[Fact, Trait(\"Category\", \"Fast\")]\n" +
        "CalcTests|TestDivide|[Theory]\n" +
        "CalcTests|TestHelper|[DisplayName(\"not a test\")]\n" +
        "FormatTests|TestPad|[Fact, DisplayName(\"pads | trims\")]\n";

    [Fact]
    public void Discover_HandsThePathToTheEngine_AndKeepsFactsAndTheories()
    {
        var tests = Discover(Lines);

        Assert.Equal(Path.GetFullPath("calc.prg"), _vfp.Vars["__discoverPrg"]);
        Assert.Contains("DEFINE CLASS ", (string)_vfp.Vars["__discoverScript"]);
        Assert.Equal("__discoverResult = EXECSCRIPT(__discoverScript)", _vfp.Commands[1]);
        Assert.Equal("RELEASE __discoverPrg, __discoverScript, __discoverResult", _vfp.Commands[^1]);
        // Without a DisplayName, the name is class dot method.
        Assert.Equal(["CalcTests.TestAdd", "CalcTests.TestDivide", "pads | trims"], tests.Select(t => t.DisplayName));
        Assert.All(tests, t => Assert.Equal(Path.GetFullPath("calc.prg"), t.PrgPath));
    }

    [Fact]
    public void Discover_FiltersByClassMethodAndCategory_IgnoringCase()
    {
        Assert.Equal(["TestPad"], Discover(Lines, cls: "formattests").Select(t => t.MethodName));
        Assert.Equal(["TestDivide"], Discover(Lines, method: "TESTDIVIDE").Select(t => t.MethodName));
        Assert.Equal(["TestAdd"], Discover(Lines, category: "fast").Select(t => t.MethodName));
    }

    [Fact]
    public void Discover_ThrowsTheEnginesError_AfterReleasingItsVariables()
    {
        var ex = Assert.Throws<InvalidOperationException>(() => Discover("ERROR:File not found: calc.prg"));

        Assert.Equal("File not found: calc.prg", ex.Message);
        // The variables are released even when the engine answers with ERROR:, and that prefix is
        // stripped from the message.
        Assert.StartsWith("RELEASE", _vfp.Commands[^1]);
    }
}
