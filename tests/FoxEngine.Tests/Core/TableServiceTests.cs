/*
 * Checks TableService against FakeEngine, which records the scripts and variables it receives and
 * returns a preset ScriptResult. The table path, filter, field list, order, limit and values reach
 * the engine through variables such as __table__, __where__ and the __fv_/__fn_ pairs, never
 * inside the script text. Field names are validated, and missing or existing tables detected,
 * before any variable or script is sent. Folders and table files are created or deleted on disk by
 * the service itself.
 */
using System.Text.Json;
using FoxEngine.Core.Services;
using FoxEngine.Tests.Cli;

namespace FoxEngine.Tests.Core;

public class TableServiceTests
{
    private readonly FakeEngine _engine = new();
    private readonly TableService _service;
    private readonly string _folder = Foxengine.TempFolder();
    private readonly string _table;

    public TableServiceTests()
    {
        _service = new TableService(_engine);
        // The apostrophe in the file name checks that the path is passed as a variable rather than
        // quoted into scripts.
        _table = Path.Combine(_folder, "o'brien.dbf");
        File.WriteAllText(_table, "");
    }

    /// <summary>
    /// Turns a JSON object into the name-to-value map the service takes. Clone keeps each
    /// JsonElement usable apart from its parsed document.
    /// </summary>
    private static Dictionary<string, object?> Values(string json) =>
        JsonDocument.Parse(json).RootElement.EnumerateObject()
            .ToDictionary(p => p.Name, p => (object?)p.Value.Clone());

    [Fact]
    public void Info_ReturnsTheEngineCountAndFields()
    {
        _engine.ScriptResult = ("""[{"name":"ID","type":"I","width":4,"decimals":0}]""", 12);

        var (count, fields) = _service.Info(_table);

        Assert.Equal(_table, _engine.Vars["__table__"]);
        Assert.Contains("AFIELDS(laFields, '__dbf')", Assert.Single(_engine.Scripts));
        Assert.Equal(12, count);
        Assert.Equal("ID", fields[0].GetProperty("name").GetString());

        // A result that is not JSON gives an empty field array rather than an exception.
        _engine.ScriptResult = ("not json", 0);
        Assert.Equal(0, _service.Info(_table).fields.GetArrayLength());
    }

    [Fact]
    public void Query_HandsFilterFieldsOrderAndLimitToTheEngine()
    {
        _engine.ScriptResult = ("""[{"name":"Ann"}]""", 1);

        var (json, count) = _service.Query(_table, "qty > 1", "name,qty", 10, "name DESC");

        Assert.Equal(("""[{"name":"Ann"}]""", 1), (json, count));
        Assert.Equal("qty > 1", _engine.Vars["__where__"]);
        Assert.Equal("name,qty", _engine.Vars["__fields__"]);
        Assert.Equal("name DESC", _engine.Vars["__order__"]);
        Assert.Equal(10, _engine.Vars["__limit__"]);

        _service.Query(_table, null, null, null, null);
        // Null arguments are sent as empty strings, and a null limit as 0.
        Assert.Equal(("", "", "", 0), (_engine.Vars["__where__"], _engine.Vars["__fields__"], _engine.Vars["__order__"], _engine.Vars["__limit__"]));
    }

    [Fact]
    public void Count_ReturnsTheEngineCount()
    {
        _engine.ScriptResult = ("", 7);

        Assert.Equal(7, _service.Count(_table, "qty > 1"));
        Assert.Equal("qty > 1", _engine.Vars["__where__"]);
        Assert.Contains("SELECT COUNT(*) FROM __dbf", _engine.Scripts[0]);
    }

    [Fact]
    public void Insert_ReadsValuesFromVariables_WithMacroOnlyForDatesAndLogicals()
    {
        // A date string, a boolean, a null, a number and a name with a space, so each value path
        // and the renaming show up in one script.
        _service.Insert(_table, Values("""{"name":"John","born":"1990-05-01","active":true,"note":null,"unit price":3}"""));

        var script = Assert.Single(_engine.Scripts).ReplaceLineEndings("\n");
        Assert.Contains("USE IN SELECT('__dbf')\nUSE (__table__) ALIAS __dbf SHARED IN 0\nSELECT __dbf\nAPPEND BLANK", script);
        // Each field pairs a null flag __fn_ with a value __fv_. Only the date and the logical are
        // expanded with & because their values are sent as VFP literal text. The space in unit
        // price becomes an underscore.
        Assert.Contains("REPLACE name WITH IIF(__fn_name, .NULL., __fv_name), born WITH IIF(__fn_born, .NULL., &__fv_born), "
            + "active WITH IIF(__fn_active, .NULL., &__fv_active), note WITH IIF(__fn_note, .NULL., __fv_note), "
            + "unit_price WITH IIF(__fn_unit_price, .NULL., __fv_unit_price)", script);
        Assert.Equal(("John", false), (_engine.Vars["__fv_name"], _engine.Vars["__fn_name"]));
        Assert.Equal("{^1990-05-01}", _engine.Vars["__fv_born"]);
        Assert.Equal(".T.", _engine.Vars["__fv_active"]);
        // A JSON null sets the flag to true and leaves an empty string as the value.
        Assert.Equal(("", true), (_engine.Vars["__fv_note"], _engine.Vars["__fn_note"]));
        // The JSON number arrives as the double 3.0, not as an int.
        Assert.Equal(3.0, _engine.Vars["__fv_unit_price"]);
    }

    [Fact]
    public void Update_ReplacesForTheFilter_AndDelete_MarksForIt_ReturningTheEngineCounts()
    {
        _engine.ScriptResult = ("4", 4);

        Assert.Equal(4, _service.Update(_table, "id=1", Values("""{"status":"closed"}""")));
        Assert.Contains("REPLACE status WITH IIF(__fn_status, .NULL., __fv_status) FOR EVALUATE(__where__)", _engine.Scripts[0]);
        Assert.Equal("id=1", _engine.Vars["__where__"]);

        _engine.ScriptResult = ("3", 3);
        Assert.Equal(3, _service.Delete(_table, "status='old'"));
        Assert.Contains("DELETE FOR EVALUATE(__where__)", _engine.Scripts[1]);
        Assert.Equal("status='old'", _engine.Vars["__where__"]);
        // The filter texts appear only in __where__, never in either script.
        Assert.DoesNotContain(_engine.Scripts, s => s.Contains("id=1") || s.Contains("status='old'"));

        _service.Update(_table, null, Values("""{"status":"open"}"""));
        // Update without a filter sends .T., so every record is replaced.
        Assert.Equal(".T.", _engine.Vars["__where__"]);
    }

    [Fact]
    public void FieldNames_ThatAreNoVfpName_AreRefusedBeforeTheEngine()
    {
        // Parentheses, quotes and commas each make a name that is refused with ArgumentException.
        var ex = Assert.Throws<ArgumentException>(() => _service.Insert(_table, Values("""{"price(usd)":1}""")));
        Assert.Equal("Invalid field name: price(usd)", ex.Message);
        Assert.Throws<ArgumentException>(() => _service.Update(_table, "id=1", Values("""{"o'name":"x"}""")));
        Assert.Throws<ArgumentException>(() => _service.Create(Path.Combine(_folder, "t.dbf"), [new FieldDefinition { Name = "qty, x" }]));
        Assert.Empty(_engine.Scripts);
    }

    [Fact]
    public void PackAndZap_OpenTheTableExclusively()
    {
        _service.Pack(_table);
        _service.Zap(_table);

        // Both commands open the table EXCLUSIVE instead of SHARED.
        Assert.All(_engine.Scripts, s => Assert.Contains("USE (__table__) ALIAS __dbf EXCLUSIVE IN 0", s));
        Assert.Contains("\nSELECT __dbf\nPACK\n", _engine.Scripts[0].ReplaceLineEndings("\n"));
        Assert.Contains("\nSELECT __dbf\nZAP\n", _engine.Scripts[1].ReplaceLineEndings("\n"));
    }

    [Fact]
    public void Create_BuildsTheFieldListInANewFolder()
    {
        var table = Path.Combine(_folder, "new", "cust.dbf");

        _service.Create(table,
        [
            new FieldDefinition { Name = "CUST_ID", Type = "C", Width = 10 },
            new FieldDefinition { Name = "amount due", Type = "n", Width = 8, Decimals = 2 },
            new FieldDefinition { Name = "description", Type = "M" },
            new FieldDefinition { Name = "qty", Type = "N", Width = 5 },
            new FieldDefinition { Name = "odd", Type = "Q", Width = 3 },
        ]);

        Assert.True(Directory.Exists(Path.GetDirectoryName(table)));
        // Lower-case n becomes N and the space becomes an underscore. description is cut to ten
        // characters. A width with no decimals drops the second number, and the unknown type Q
        // falls back to C with its width.
        Assert.Contains("CREATE TABLE (__table__) FREE (CUST_ID C(10), amount_due N(8,2), descriptio M, qty N(5), odd C(3))",
            Assert.Single(_engine.Scripts));
    }

    [Fact]
    public void Create_WithoutFieldsOrOverAnExistingTable_FailsBeforeTheEngine()
    {
        // An empty field list throws ArgumentException; an existing table throws
        // InvalidOperationException.
        Assert.Throws<ArgumentException>(() => _service.Create(Path.Combine(_folder, "x.dbf"), []));
        var ex = Assert.Throws<InvalidOperationException>(() =>
            _service.Create(_table, [new FieldDefinition { Name = "ID" }]));

        Assert.Equal($"Table already exists: {_table}", ex.Message);
        Assert.Empty(_engine.Vars);
        Assert.Empty(_engine.Scripts);
    }

    [Fact]
    public void Drop_RemovesTheTableAndTheFilesBesideIt_OnlyThose()
    {
        // Of these, only .cdx, .fpt, .bak and .tbk go with the table. The .txt, .dbc, .dct and
        // .dcx files and other.dbf must remain.
        foreach (var ext in new[] { ".cdx", ".fpt", ".bak", ".tbk", ".txt", ".dbc", ".dct", ".dcx" })
            File.WriteAllText(Path.ChangeExtension(_table, ext), "");
        File.WriteAllText(Path.Combine(_folder, "other.dbf"), "");

        _service.Drop(_table);

        Assert.Equal(["o'brien.dbc", "o'brien.dct", "o'brien.dcx", "o'brien.txt", "other.dbf"],
            Directory.GetFiles(_folder).Select(Path.GetFileName).Order());
        // Dropping a table that is already gone throws FileNotFoundException naming the path.
        var ex = Assert.Throws<FileNotFoundException>(() => _service.Drop(_table));
        Assert.Equal($"Table not found: {_table}", ex.Message);
    }

    [Fact]
    public void EveryCommand_OnAMissingTable_FailsBeforeTheEngine()
    {
        var missing = Path.Combine(_folder, "missing.dbf");
        var values = Values("""{"a":1}""");

        Assert.Throws<FileNotFoundException>(() => _service.Info(missing));
        Assert.Throws<FileNotFoundException>(() => _service.Query(missing, null, null, null, null));
        Assert.Throws<FileNotFoundException>(() => _service.Count(missing, null));
        Assert.Throws<FileNotFoundException>(() => _service.Insert(missing, values));
        Assert.Throws<FileNotFoundException>(() => _service.Update(missing, "a=1", values));
        Assert.Throws<FileNotFoundException>(() => _service.Delete(missing, "a=1"));
        Assert.Throws<FileNotFoundException>(() => _service.Pack(missing));
        var ex = Assert.Throws<FileNotFoundException>(() => _service.Zap(missing));

        Assert.Equal($"Table not found: {missing}", ex.Message);
        // None of these calls reaches the engine, not even to set a variable.
        Assert.Empty(_engine.Vars);
        Assert.Empty(_engine.Scripts);
    }
}
