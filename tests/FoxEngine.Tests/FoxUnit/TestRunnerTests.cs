/*
 * Checks TestRunner, which hands a test's class, method and script to the engine as variables,
 * runs the script with EXECSCRIPT and reads the outcome from __runResult. Two tests use a real
 * VfpApplication built from the StandIn string. The rest use FakeVfpApplication to set answers and
 * script delays and to inspect the script text.
 */
using FoxUnitRunner.Core.Discovery;
using FoxUnitRunner.Core.Execution;
using FoxUnitRunner.Core.Results;
using FoxUnitRunner.Core.VfpEngine;
using FoxEngine.Tests.Cli;

namespace FoxEngine.Tests.FoxUnit;

public class TestRunnerTests
{
    private const string StandIn = "VisualFoxPro.Application, VfpStandIn";

    /// <summary>
    /// Writes the given program to calc.prg in a fresh temp folder and builds a TestMethod whose
    /// attributes are parsed from help.
    /// </summary>
    private static TestMethod Test(string help, string prg = "DEFINE CLASS CalcTests AS Custom\nENDDEFINE\n")
    {
        var path = Path.Combine(Foxengine.TempFolder(), "calc.prg");
        File.WriteAllText(path, prg);
        return new TestMethod
        {
            PrgPath = path, ClassName = "CalcTests", MethodName = "TestAdd",
            Attributes = AttributeParser.Parse(help),
        };
    }

    [Fact]
    public void Run_OnTheEngine_ReportsItsExceptionAsError()
    {
        using var vfp = new VfpApplication(StandIn);

        // The script run throws, and the runner turns the exception into an Error result whose
        // text names the failing command.
        var result = new TestRunner(vfp).Run(Test("[Fact]"));

        Assert.Equal(TestStatus.Error, result.Status);
        Assert.StartsWith("Infrastructure error: ", result.Failure);
        Assert.Contains("EXECSCRIPT(__runScript)", result.Failure);
    }

    [Fact]
    public void Run_OfASkippedTest_NeverTouchesTheEngine()
    {
        // Disposed before use, yet the skipped result still comes back with zero duration, so the
        // runner never calls the engine for a skipped test.
        var vfp = new VfpApplication(StandIn);
        vfp.Dispose();

        var result = new TestRunner(vfp).Run(Test("[Fact, Skip(\"slow\")]"));

        Assert.Equal(TestStatus.Skipped, result.Status);
        Assert.Equal("slow", result.SkipReason);
        Assert.Equal(0, result.DurationMs);
    }

    private readonly FakeVfpApplication _vfp = new();

    private TestResult RunOnFake(string answer, string help = "[Fact]", int timeoutMs = 30_000, bool debug = false)
    {
        _vfp.Answers["__runResult"] = answer;
        return new TestRunner(_vfp).Run(Test(help), timeoutMs, debug);
    }

    [Fact]
    public void Run_ReadsTheEnginesAnswer_PassFailOrAnyOtherText()
    {
        Assert.Equal(TestStatus.Passed, RunOnFake("PASS").Status);

        // The FAIL: prefix is stripped and the rest becomes the failure text.
        var failed = RunOnFake("FAIL:Expected [4] but was [5]");
        Assert.Equal((TestStatus.Failed, "Expected [4] but was [5]"), (failed.Status, failed.Failure));

        // Only the exact text PASS passes. Lower-case pass is a failure with the whole text as its
        // message.
        var other = RunOnFake("pass");
        Assert.Equal((TestStatus.Failed, "pass"), (other.Status, other.Failure));
    }

    [Fact]
    public void Run_HandsTheTestCodeWithoutHelpClausesOrNonAscii_AndReleasesItsVariables()
    {
        // The HELP clause and the non-ASCII text in this source show what the runner strips before
        // sending.
        var test = Test("[Fact]", "DEFINE CLASS CalcTests AS Custom\n  PROCEDURE TestAdd HELP [Fact, DisplayName(\"Soma — é\")]\n    x = \"Olá\"\nENDDEFINE\n");
        _vfp.Answers["__runResult"] = "PASS";

        new TestRunner(_vfp).Run(test);

        Assert.Equal(("CalcTests", "TestAdd"), (_vfp.Vars["__runClass"], _vfp.Vars["__runMethod"]));
        var script = (string)_vfp.Vars["__runScript"];
        // The HELP clause is gone from the PROCEDURE line, and the accented letter became a
        // question mark.
        Assert.Contains("  PROCEDURE TestAdd\n    x = \"Ol?\"", script);
        Assert.DoesNotContain("HELP", script);
        Assert.DoesNotContain("SET STEP ON", script);
        Assert.EndsWith("ENDDEFINE", script);
        // The script also creates the FoxAssert object the test code uses.
        Assert.Contains("__assert = CREATEOBJECT(\"FoxAssert\")", script);
        Assert.Equal("__runResult = EXECSCRIPT(__runScript)", _vfp.Commands[1]);
        Assert.Equal("RELEASE __runClass, __runMethod, __runScript, __runResult", _vfp.Commands[^1]);
    }

    [Fact]
    public void Run_PastItsOwnTimeout_KillsTheEngine_ButNotInDebugMode()
    {
        _vfp.ScriptTime = TimeSpan.FromMilliseconds(400);

        // Timeout(50) in the attributes overrides the 10 000 ms argument. The 400 ms script
        // outruns it, so the engine is killed.
        var result = RunOnFake("PASS", "[Fact, Timeout(50)]", timeoutMs: 10_000);

        Assert.Equal(TestStatus.Error, result.Status);
        Assert.Equal("Infrastructure error: Test timed out after 50ms — VFP process was killed", result.Failure);
        Assert.True(_vfp.Killed);

        var debugged = new FakeVfpApplication { ScriptTime = TimeSpan.FromMilliseconds(100), Answers = { ["__runResult"] = "PASS" } };
        // In debug mode a 100 ms script passes despite Timeout(10), and the trace window and SET
        // STEP ON are added before the call.
        Assert.Equal(TestStatus.Passed, new TestRunner(debugged).Run(Test("[Fact, Timeout(10)]"), debug: true).Status);
        Assert.Contains("ACTIVATE WINDOW TRACE", (string)debugged.Vars["__runScript"]);
        Assert.Contains("SET STEP ON\n        &__lcCall", (string)debugged.Vars["__runScript"]);
        Assert.False(debugged.Killed);
    }
}
