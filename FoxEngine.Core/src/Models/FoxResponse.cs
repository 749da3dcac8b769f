/*
 * Builds the JSON envelope that a command returns. Callers fill it through the static factories or
 * an object initializer, then write it with ToJson or ToJsonCompact. Both serializers drop null
 * properties, so each response carries only the keys its factory set, plus status and command,
 * which are never null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FoxEngine.Core.Models;

/// <summary>
/// Standardized JSON result envelope.
/// </summary>
public sealed class FoxResponse
{
    /// <summary>
    /// Defaults to "success", so an object initializer that omits Status reports success.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "success";

    [JsonPropertyName("command")]
    public string Command { get; init; } = string.Empty;

    [JsonPropertyName("project")]
    public string? Project { get; init; }

    [JsonPropertyName("output_file")]
    public string? OutputFile { get; init; }

    [JsonPropertyName("error_code")]
    public int? ErrorCode { get; init; }

    [JsonPropertyName("vfp_error")]
    public string? VfpError { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("count")]
    public int? Count { get; init; }

    /// <summary>
    /// Success fills this from its filePath argument, so a table path is written under "table".
    /// </summary>
    [JsonPropertyName("table")]
    public string? Table { get; init; }

    [JsonPropertyName("data")]
    public JsonElement? Data { get; init; }

    [JsonPropertyName("fields")]
    public JsonElement? Fields { get; init; }

    [JsonPropertyName("expression")]
    public string? Expression { get; init; }

    /// <summary>
    /// EvalError sets this to null, so a failed eval has no "result" key at all.
    /// </summary>
    [JsonPropertyName("result")]
    public string? Result { get; init; }

    [JsonPropertyName("type")]
    public string? Type { get; init; }

    /// <summary>
    /// Only the eval factories set this; other responses leave it null, and it is not written.
    /// </summary>
    [JsonPropertyName("duration_ms")]
    public long? DurationMs { get; init; }

    /// <summary>
    /// Every property carries an explicit JsonPropertyName, which takes precedence over the
    /// snake-case policy; the policy would only name a property added without one. WhenWritingNull
    /// omits null keys rather than writing them as null.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Same settings as Indented except for whitespace, which gives one line of JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Compact = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Serializes to indented JSON.
    /// </summary>
    public string ToJson()
    {
        return JsonSerializer.Serialize(this, Indented);
    }

    /// <summary>
    /// Serializes to compact JSON.
    /// </summary>
    public string ToJsonCompact()
    {
        return JsonSerializer.Serialize(this, Compact);
    }

    /// <summary>
    /// Arguments left out stay null and vanish from the output; recordCount goes to "count".
    /// </summary>
    public static FoxResponse Success(string command, string? message = null,
        string? project = null, string? outputFile = null,
        string? filePath = null, int? recordCount = null,
        JsonElement? data = null, JsonElement? fields = null) => new()
    {
        Status = "success",
        Command = command,
        Message = message,
        Project = project,
        OutputFile = outputFile,
        Table = filePath,
        Count = recordCount,
        Data = data,
        Fields = fields
    };

    /// <summary>
    /// Error responses set no data, fields or output_file, so none of those keys appear.
    /// </summary>
    public static FoxResponse Error(string command, string message,
        int? errorCode = null, string? vfpError = null) => new()
    {
        Status = "error",
        Command = command,
        Message = message,
        ErrorCode = errorCode,
        VfpError = vfpError
    };

    /// <summary>
    /// Creates a successful eval response with a result value.
    /// </summary>
    public static FoxResponse EvalSuccess(string expression, string result, string type, long durationMs) => new()
    {
        Status = "success",
        Command = "eval",
        Expression = expression,
        Result = result,
        Type = type,
        DurationMs = durationMs,
        Message = "Expression evaluated successfully."
    };

    /// <summary>
    /// Creates an error eval response with a VFP error message.
    /// </summary>
    public static FoxResponse EvalError(string expression, string message, long durationMs, string? type = null) => new()
    {
        Status = "error",
        Command = "eval",
        Expression = expression,
        Result = null,
        Type = type,
        DurationMs = durationMs,
        Message = message
    };
}
