namespace FoxEngine.Tests.Cli;

public class TableListTests
{
    [Fact]
    public void List_PrintsSortedDbfNamesOfTheFolder()
    {
        var folder = Foxengine.TempFolder();
        File.WriteAllText(Path.Combine(folder, "orders.dbf"), "");
        File.WriteAllText(Path.Combine(folder, "customers.dbf"), "");
        File.WriteAllText(Path.Combine(folder, "customers.cdx"), "");

        var (exitCode, json, _) = Foxengine.Run("table", "list", "--path", folder);

        Assert.Equal(0, exitCode);
        Assert.Equal("success", json.GetProperty("status").GetString());
        Assert.Equal("table list", json.GetProperty("command").GetString());
        Assert.Equal("2 table(s) found", json.GetProperty("message").GetString());
        Assert.Equal(2, json.GetProperty("count").GetInt32());
        Assert.Equal(["customers.dbf", "orders.dbf"],
            json.GetProperty("data").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public void List_OfMissingFolder_PrintsErrorAndExitsWith2()
    {
        var missing = Path.Combine(Foxengine.TempFolder(), "missing");

        var (exitCode, json, error) = Foxengine.Run("table", "list", "--path", missing);

        Assert.Equal(2, exitCode);
        Assert.Equal("error", json.GetProperty("status").GetString());
        Assert.Equal($"Directory not found: {missing}", json.GetProperty("message").GetString());
        Assert.Contains($"Directory not found: {missing}", error);
    }
}
