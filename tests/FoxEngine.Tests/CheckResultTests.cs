/*
 * AllOk depends only on Errors: false PrgFound and EngineOk still give true until an error is
 * added.
 */
using Vfp2Text;

namespace FoxEngine.Tests;

public class CheckResultTests
{
    [Fact]
    public void AllOk_OnlyWhileThereAreNoErrors()
    {
        var result = new CheckResult { PrgFound = false, EngineOk = false };
        Assert.True(result.AllOk);

        result.Errors.Add("Engine not found");
        Assert.False(result.AllOk);
    }
}
