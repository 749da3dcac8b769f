using System.Text.Json;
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

        var trait = Assert.Single(json.GetProperty("tests")[0].GetProperty("traits").EnumerateArray());
        Assert.Equal("Category", trait.GetProperty("name").GetString());
        Assert.Equal("Fast", trait.GetProperty("value").GetString());
    }
}
