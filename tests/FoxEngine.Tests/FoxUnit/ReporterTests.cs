/*
 * Checks the console, JSON and JUnit XML reporters on a shared list of four results, one for each
 * status. The reporters count differently: the console and JUnit totals put errors with failures,
 * while the JSON summary counts them apart. Results are grouped by class and the groups sorted, so
 * AlphaTests comes before ZetaTests even though ZetaTests is listed first.
 */
using System.Text;
using System.Text.Json;
using System.Xml;
using FoxUnitRunner.Core.Results;

namespace FoxEngine.Tests.FoxUnit;

public class ReporterTests
{
    [Fact]
    public void Json_WritesEachTraitAsNameAndValue()
    {
        var results = new List<TestResult>
        {
            new()
            {
                ClassName = "CalcTests", MethodName = "TestAdd", DisplayName = "CalcTests.TestAdd",
                Status = TestStatus.Passed, Traits = [("Category", "Fast")],
            },
        };

        var json = JsonDocument.Parse(new JsonReporter().Serialize(results)).RootElement;

        // Traits are tuples in TestResult but objects with name and value in the JSON.
        var trait = Assert.Single(json.GetProperty("tests")[0].GetProperty("traits").EnumerateArray());
        Assert.Equal("Category", trait.GetProperty("name").GetString());
        Assert.Equal("Fast", trait.GetProperty("value").GetString());
    }

    /// <summary>
    /// Durations add up to 1230 ms from 1200 + 30; the error and skipped results add nothing.
    /// </summary>
    private static readonly List<TestResult> Results =
    [
        new() { ClassName = "ZetaTests", MethodName = "TestA", DisplayName = "A", Status = TestStatus.Passed, DurationMs = 1200 },
        new() { ClassName = "AlphaTests", MethodName = "TestB", DisplayName = "B", Status = TestStatus.Failed, DurationMs = 30, Failure = "Expected [1] but was [2]" },
        new() { ClassName = "AlphaTests", MethodName = "TestC", DisplayName = "C", Status = TestStatus.Error, Failure = "Infrastructure error: gone" },
        new() { ClassName = "ZetaTests", MethodName = "TestD", DisplayName = "D", Status = TestStatus.Skipped, SkipReason = "later" },
    ];

    [Fact]
    public void Console_GroupsByClassAndCountsErrorsAsFailures()
    {
        var output = new StringWriter();

        new ConsoleReporter().Write(Results, output);

        var text = output.ToString();
        Assert.True(text.IndexOf("  AlphaTests") < text.IndexOf("  ZetaTests"));
        // An error is marked with the same cross as a failure, with its message indented below.
        Assert.Contains("    ✗ TestC", text);
        Assert.Contains("        Infrastructure error: gone", text);
        Assert.Contains("    - TestD", text);
        Assert.Contains("[skipped: later]", text);
        // 2 failed counts TestB's failure plus TestC's error.
        Assert.Contains("  1 passed, 2 failed, 1 skipped  (1230ms)", text);
    }

    [Fact]
    public void Json_CountsFailuresAndErrorsApart()
    {
        var summary = JsonDocument.Parse(new JsonReporter().Serialize(Results)).RootElement.GetProperty("summary");

        Assert.Equal((4, 1, 1, 1, 1), (summary.GetProperty("total").GetInt32(), summary.GetProperty("passed").GetInt32(),
            summary.GetProperty("failed").GetInt32(), summary.GetProperty("errors").GetInt32(), summary.GetProperty("skipped").GetInt32()));
        // Any failure or error makes success false.
        Assert.False(summary.GetProperty("success").GetBoolean());
    }

    [Fact]
    public void JUnit_SavedAsUtf8_LoadsWithOneSuitePerClass()
    {
        var xml = new JUnitReporter().Serialize(Results);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        // Written without a byte order mark, so loading the file checks that the declared utf-8
        // encoding matches the bytes.
        File.WriteAllText(path, xml, new UTF8Encoding(false));

        var doc = new XmlDocument();
        doc.Load(path);

        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", xml);
        var root = doc.DocumentElement!;
        // Time is in seconds, so 1230 ms gives 1.230. failures again counts the error together
        // with the failure.
        Assert.Equal(("4", "2", "1", "1.230"), (root.GetAttribute("tests"), root.GetAttribute("failures"), root.GetAttribute("skipped"), root.GetAttribute("time")));
        Assert.Equal(["AlphaTests", "ZetaTests"], root.ChildNodes.Cast<XmlElement>().Select(s => s.GetAttribute("name")));
        // A failure carries the type AssertionError, while an error gets its own element with the
        // message as text.
        Assert.Equal("AssertionError", ((XmlElement)doc.SelectSingleNode("//testcase[@name='TestB']/failure")!).GetAttribute("type"));
        Assert.Equal("Infrastructure error: gone", doc.SelectSingleNode("//testcase[@name='TestC']/error")!.InnerText);
        Assert.Equal("later", ((XmlElement)doc.SelectSingleNode("//testcase[@name='TestD']/skipped")!).GetAttribute("message"));
    }
}
