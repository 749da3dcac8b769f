using FoxUnitRunner.Core.Discovery;
using FoxUnitRunner.Core.Execution;
using FoxUnitRunner.Core.Results;
using FoxUnitRunner.Core.VfpEngine;
using FoxEngine.Tests.Cli;

namespace FoxEngine.Tests.FoxUnit;

public class TestRunnerTests
{
    private const string StandIn = "VisualFoxPro.Application, VfpStandIn";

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

        var result = new TestRunner(vfp).Run(Test("[Fact]"));

        Assert.Equal(TestStatus.Error, result.Status);
        Assert.StartsWith("Infrastructure error: ", result.Failure);
        Assert.Contains("EXECSCRIPT(__runScript)", result.Failure);
    }

    [Fact]
    public void Run_OfASkippedTest_NeverTouchesTheEngine()
    {
        var vfp = new VfpApplication(StandIn);
        vfp.Dispose();

        var result = new TestRunner(vfp).Run(Test("[Fact, Skip(\"slow\")]"));

        Assert.Equal(TestStatus.Skipped, result.Status);
        Assert.Equal("slow", result.SkipReason);
        Assert.Equal(0, result.DurationMs);
    }
}
