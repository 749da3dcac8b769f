using System.IO;
using System.Text.Json;
using FoxEngine.Core.VfpEngine;

namespace FoxEngine.Core.Services;

/// <summary>
/// Service for inspecting and querying FoxPro database tables (.DBF files).
/// </summary>
public class TableService
{
    private readonly IVfpEngineService _vfp;

    public TableService(IVfpEngineService vfp)
    {
        _vfp = vfp;
    }

    /// <summary>
    /// Opens a .DBF table and returns its column structure as a JSON array,
    /// along with the total record count.
    /// </summary>
    public (int count, JsonElement fields) Info(string tablePath)
    {
        ValidateTableExists(tablePath);

        _vfp.SetVar("__table__", tablePath);

        string script = """
            USE IN SELECT('__dbf')
            USE (__table__) ALIAS __dbf SHARED IN 0
            SELECT __dbf
            LOCAL ARRAY laFields[1,18]
            LOCAL nFields, i, nRecs, cJson
            nFields = AFIELDS(laFields, '__dbf')
            nRecs = RECCOUNT()
            USE IN __dbf
            cJson = '['
            FOR i = 1 TO nFields
                cJson = cJson + '{"name":"' + laFields[i,1] + '","type":"' + laFields[i,2] + '","width":' + TRANSFORM(laFields[i,3]) + ',"decimals":' + TRANSFORM(laFields[i,4]) + '}'
                IF i < nFields
                    cJson = cJson + ','
                ENDIF
            ENDFOR
            cJson = cJson + ']'
            STORE cJson TO gcFoxResult
            STORE nRecs TO gnFoxCount
            """;

        var (result, count) = _vfp.ExecuteScript(script);
        return (count, ParseJsonValue(result, "[]"));
    }

    /// <summary>
    /// Query records from a .DBF table with optional WHERE, fields, order, and limit support.
    /// Returns (JSON array string, record count).
    /// </summary>
    public (string json, int count) Query(string tablePath, string? where, string? fields, int? limit, string? order)
    {
        ValidateTableExists(tablePath);

        _vfp.SetVar("__table__", tablePath);
        _vfp.SetVar("__where__", where ?? "");
        _vfp.SetVar("__fields__", fields ?? "");
        _vfp.SetVar("__order__", order ?? "");
        _vfp.SetVar("__limit__", limit ?? 0);

        string script = """
            USE IN SELECT('__dbf')
            USE (__table__) ALIAS __dbf SHARED IN 0

            LOCAL cFields, cWhere, cOrder, cSql
            cFields = IIF(EMPTY(__fields__), '*', __fields__)
            cWhere  = IIF(EMPTY(__where__), '', ' WHERE ' + __where__)
            cOrder  = IIF(EMPTY(__order__), '', ' ORDER BY ' + __order__)

            cSql = 'SELECT ' + cFields + ' FROM __dbf' + cWhere + cOrder + ' INTO CURSOR __qry'
            &cSql
            USE IN __dbf

            LOCAL nFields, i, cJson, cType, xVal, cFieldName
            nFields = FCOUNT('__qry')
            cJson = '['
            SELECT __qry
            SCAN
                cJson = cJson + '{'
                FOR i = 1 TO nFields
                    cFieldName = FIELD(i)
                    cType = TYPE(cFieldName)
                    cJson = cJson + '"' + LOWER(cFieldName) + '":'
                    DO CASE
                    CASE ISNULL(&cFieldName)
                        cJson = cJson + 'null'
                    CASE cType $ 'CM'
                        xVal = ALLTRIM(&cFieldName)
                        xVal = STRTRAN(xVal, '\', '\\')
                        xVal = STRTRAN(xVal, '"', '\"')
                        xVal = STRTRAN(STRTRAN(STRTRAN(xVal, CHR(13), '\r'), CHR(10), '\n'), CHR(9), '\t')
                        cJson = cJson + '"' + xVal + '"'
                    CASE cType $ 'NIFYB'
                        cJson = cJson + ALLTRIM(TRANSFORM(&cFieldName))
                    CASE cType = 'L'
                        cJson = cJson + IIF(&cFieldName, 'true', 'false')
                    CASE cType $ 'DT'
                        cJson = cJson + '"' + TRANSFORM(&cFieldName) + '"'
                    OTHERWISE
                        cJson = cJson + 'null'
                    ENDCASE
                    IF i < nFields
                        cJson = cJson + ','
                    ENDIF
                ENDFOR
                cJson = cJson + '},'
                IF __limit__ > 0 AND RECNO() >= __limit__
                    EXIT
                ENDIF
            ENDSCAN
            IF RIGHT(cJson, 1) = ','
                cJson = LEFT(cJson, LEN(cJson)-1)
            ENDIF
            cJson = cJson + ']'
            STORE cJson TO gcFoxResult
            STORE RECCOUNT('__qry') TO gnFoxCount
            USE IN __qry
            """;

        return _vfp.ExecuteScript(script);
    }

    /// <summary>
    /// Count records matching an optional WHERE filter.
    /// </summary>
    public int Count(string tablePath, string? where)
    {
        ValidateTableExists(tablePath);

        _vfp.SetVar("__table__", tablePath);
        _vfp.SetVar("__where__", where ?? "");

        string script = """
            USE IN SELECT('__dbf')
            USE (__table__) ALIAS __dbf SHARED IN 0
            LOCAL cWhere
            cWhere = IIF(EMPTY(__where__), '', ' WHERE ' + __where__)
            LOCAL cSql
            cSql = 'SELECT COUNT(*) FROM __dbf' + cWhere + ' INTO CURSOR __qry'
            &cSql
            USE IN __dbf
            LOCAL nCount
            nCount = 0
            IF RECCOUNT('__qry') > 0
                nCount = __qry.CNT
            ENDIF
            USE IN __qry
            STORE '' TO gcFoxResult
            STORE nCount TO gnFoxCount
            """;

        return _vfp.ExecuteScript(script).count;
    }

    /// <summary>
    /// Insert a new record with the specified field values.
    /// Values are read from VFP memory variables to avoid macro expansion injection.
    /// </summary>
    public void Insert(string tablePath, Dictionary<string, object?> values)
    {
        ValidateTableExists(tablePath);

        _vfp.SetVar("__table__", tablePath);

        var fieldNames = new List<string>();
        var macroFields = new HashSet<string>();
        foreach (var (key, value) in values)
        {
            var sanitized = SanitizeFieldName(key);
            var vfpValue = ToVfpValue(value);

            _vfp.SetVar("__fv_" + sanitized, vfpValue ?? "");
            _vfp.SetVar("__fn_" + sanitized, vfpValue == null);

            fieldNames.Add(sanitized);
            if (NeedsMacroExpansion(value))
                macroFields.Add(sanitized);
        }

        var setClause = string.Join(", ", fieldNames.Select(f =>
        {
            var valueExpr = macroFields.Contains(f) ? "&__fv_" + f : "__fv_" + f;
            return $"{f} WITH IIF(__fn_{f}, .NULL., {valueExpr})";
        }));

        string script = $"""
            USE IN SELECT('__dbf')
            USE (__table__) ALIAS __dbf SHARED IN 0
            SELECT __dbf
            APPEND BLANK
            REPLACE {setClause}
            USE IN __dbf
            STORE 'ok' TO gcFoxResult
            STORE 1 TO gnFoxCount
            """;

        _vfp.ExecuteScript(script);
    }

    /// <summary>
    /// Update records matching a WHERE filter with the specified field values.
    /// Values are read from VFP memory variables to avoid macro expansion injection.
    /// </summary>
    public int Update(string tablePath, string? where, Dictionary<string, object?> setValues)
    {
        ValidateTableExists(tablePath);

        _vfp.SetVar("__table__", tablePath);
        // The filter reaches VFP as a value and is evaluated as an expression; no filter updates every record.
        _vfp.SetVar("__where__", where ?? ".T.");

        var fieldNames = new List<string>();
        var macroFields = new HashSet<string>();
        foreach (var (key, value) in setValues)
        {
            var sanitized = SanitizeFieldName(key);
            var vfpValue = ToVfpValue(value);

            _vfp.SetVar("__fv_" + sanitized, vfpValue ?? "");
            _vfp.SetVar("__fn_" + sanitized, vfpValue == null);

            fieldNames.Add(sanitized);
            if (NeedsMacroExpansion(value))
                macroFields.Add(sanitized);
        }

        var setClause = string.Join(", ", fieldNames.Select(f =>
        {
            var valueExpr = macroFields.Contains(f) ? "&__fv_" + f : "__fv_" + f;
            return $"{f} WITH IIF(__fn_{f}, .NULL., {valueExpr})";
        }));

        string script = $"""
            USE IN SELECT('__dbf')
            USE (__table__) ALIAS __dbf SHARED IN 0
            SELECT __dbf
            REPLACE {setClause} FOR EVALUATE(__where__)
            USE IN __dbf
            STORE TRANSFORM(_TALLY) TO gcFoxResult
            STORE _TALLY TO gnFoxCount
            """;

        var (_, count) = _vfp.ExecuteScript(script);
        return count;
    }

    /// <summary>
    /// Delete records matching a WHERE filter (marks them as deleted).
    /// </summary>
    public int Delete(string tablePath, string where)
    {
        ValidateTableExists(tablePath);

        _vfp.SetVar("__table__", tablePath);
        _vfp.SetVar("__where__", where);

        string script = """
            USE IN SELECT('__dbf')
            USE (__table__) ALIAS __dbf SHARED IN 0
            SELECT __dbf
            DELETE FOR EVALUATE(__where__)
            USE IN __dbf
            STORE TRANSFORM(_TALLY) TO gcFoxResult
            STORE _TALLY TO gnFoxCount
            """;

        var (_, count) = _vfp.ExecuteScript(script);
        return count;
    }

    /// <summary>
    /// Pack the table: permanently remove records marked for deletion.
    /// Requires exclusive access to the table.
    /// </summary>
    public void Pack(string tablePath)
    {
        ValidateTableExists(tablePath);
        _vfp.SetVar("__table__", tablePath);
        string script = """
            USE (__table__) ALIAS __dbf EXCLUSIVE IN 0
            SELECT __dbf
            PACK
            USE IN __dbf
            STORE 'ok' TO gcFoxResult
            STORE 1 TO gnFoxCount
            """;
        _vfp.ExecuteScript(script);
    }

    /// <summary>
    /// Zap the table: delete all records and reset the table.
    /// Requires exclusive access to the table.
    /// </summary>
    public void Zap(string tablePath)
    {
        ValidateTableExists(tablePath);
        _vfp.SetVar("__table__", tablePath);
        string script = """
            USE (__table__) ALIAS __dbf EXCLUSIVE IN 0
            SELECT __dbf
            ZAP
            USE IN __dbf
            STORE 'ok' TO gcFoxResult
            STORE 1 TO gnFoxCount
            """;
        _vfp.ExecuteScript(script);
    }

    /// <summary>
    /// Creates a new .DBF table at the specified path with the given field definitions.
    /// Throws InvalidOperationException if the table already exists.
    /// </summary>
    public void Create(string tablePath, List<FieldDefinition> fields)
    {
        if (fields.Count == 0)
            throw new ArgumentException("At least one field is required.");

        // Ensure the target directory exists
        var dir = Path.GetDirectoryName(Path.GetFullPath(tablePath));
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir!);

        if (File.Exists(tablePath))
            throw new InvalidOperationException($"Table already exists: {tablePath}");

        var fieldDefs = string.Join(", ", fields.Select(f =>
            EscapeFieldName(f.Name) + " " + f.BuildVfpType()));

        _vfp.SetVar("__table__", tablePath);

        string script = $$"""
            CREATE TABLE (__table__) FREE ({{fieldDefs}})
            STORE 'ok' TO gcFoxResult
            STORE 1 TO gnFoxCount
            """;

        _vfp.ExecuteScript(script);
    }

    /// <summary>
    /// Drops (deletes) an existing .DBF table file along with its associated files
    /// (.CDX, .FPT, .BAK, .TBK).
    /// </summary>
    public void Drop(string tablePath)
    {
        var fullPath = Path.GetFullPath(tablePath);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException($"Table not found: {fullPath}");

        DeleteAssociatedFiles(fullPath);
    }

    private void ValidateTableExists(string tablePath)
    {
        if (!File.Exists(tablePath))
            throw new FileNotFoundException($"Table not found: {tablePath}");
    }

    /// <summary>
    /// Replace spaces, hyphens and dots in field names with underscores. A name that still holds
    /// anything but letters, digits and underscores is refused, as it would become script text.
    /// </summary>
    private static string SanitizeFieldName(string name)
    {
        var sanitized = name;
        foreach (var c in new[] { ' ', '-', '.' })
            sanitized = sanitized.Replace(c.ToString(), "_");
        if (!sanitized.All(c => char.IsLetterOrDigit(c) || c == '_'))
            throw new ArgumentException($"Invalid field name: {name}");
        return sanitized;
    }

    /// <summary>
    /// Prepares a field name for safe use inside CREATE TABLE field definitions.
    /// </summary>
    private static string EscapeFieldName(string name)
    {
        var sanitized = SanitizeFieldName(name);
        if (sanitized.Length > 10)
            sanitized = sanitized[..10];
        return sanitized;
    }

    /// <summary>
    /// Converts a .NET value to a VFP-compatible value for memory variable storage.
    /// </summary>
    private static object? ToVfpValue(object? value)
    {
        if (value == null) return null;

        return value switch
        {
            bool b => b ? ".T." : ".F.",
            JsonElement json => json.ValueKind switch
            {
                JsonValueKind.Null => null,
                JsonValueKind.True => ".T.",
                JsonValueKind.False => ".F.",
                JsonValueKind.String => ConvertStringValue(json.GetString()),
                JsonValueKind.Number => json.GetDouble(),
                _ => json.ToString(),
            },
            _ => value,
        };
    }

    private static string? ConvertStringValue(string? s)
    {
        if (s == null) return null;
        if (IsIsoDateString(s))
            return "{^" + s + "}";
        return s;
    }

    private static bool IsIsoDateString(string? s)
    {
        return s != null && s.Length == 10 && s[4] == '-' && s[7] == '-';
    }

    private static bool NeedsMacroExpansion(object? value)
    {
        if (value is bool) return true;
        if (value is JsonElement json)
            return json.ValueKind is JsonValueKind.True or JsonValueKind.False
                || (json.ValueKind == JsonValueKind.String && IsIsoDateString(json.GetString()));
        return false;
    }

    private static void DeleteAssociatedFiles(string dbfPath)
    {
        File.Delete(dbfPath);
        TryDelete(Path.ChangeExtension(dbfPath, ".cdx"));
        TryDelete(Path.ChangeExtension(dbfPath, ".fpt"));
        TryDelete(Path.ChangeExtension(dbfPath, ".bak"));
        TryDelete(Path.ChangeExtension(dbfPath, ".tbk"));
    }

    private static void TryDelete(string? path)
    {
        try { if (path != null && File.Exists(path)) File.Delete(path); }
        catch { /* best effort cleanup */ }
    }

    /// <summary>
    /// Deserializes a JSON string into a JsonElement.
    /// Falls back to a separate fallback string if the primary string is empty or invalid.
    /// </summary>
    private static JsonElement ParseJsonValue(string json, string fallback)
    {
        if (string.IsNullOrWhiteSpace(json))
            json = fallback;

        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            using var doc = JsonDocument.Parse(fallback);
            return doc.RootElement.Clone();
        }
    }
}

/// <summary>
/// Represents a field definition for table creation.
/// </summary>
public sealed class FieldDefinition
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "C";
    public int Width { get; init; } = 10;
    public int Decimals { get; init; }

    /// <summary>
    /// Builds the VFP field type descriptor string for use in CREATE TABLE.
    /// Examples: "C(20)", "N(10,2)", "D", "L", "M".
    /// </summary>
    public string BuildVfpType()
    {
        return Type.ToUpperInvariant() switch
        {
            "C" => $"C({Width})",
            "M" => "M",
            "N" => Decimals > 0 ? $"N({Width},{Decimals})" : $"N({Width})",
            "F" => Decimals > 0 ? $"F({Width},{Decimals})" : $"F({Width})",
            "I" => "I",
            "Y" => "Y",
            "B" => Decimals > 0 ? $"B({Width},{Decimals})" : $"B({Width})",
            "D" => "D",
            "T" => "T",
            "L" => "L",
            "G" => "G",
            _ => $"C({Width})",
        };
    }
}
