/*
 * Turns test results into indented JSON made of a summary object and an array with one entry per
 * test. Property names and enum values are written in snake_case, and null properties are omitted.
 * Unlike the console report, Failed and Error are counted separately here.
 */
using System.Text.Json;

namespace FoxUnitRunner.Core.Results;

public sealed class JsonReporter
{
    /// <summary>
    /// WhenWritingNull drops failure, skip_reason and traits from a test entry whenever they are
    /// null. The enum converter writes each status as a snake_case string, and the trait objects'
    /// Name becomes "name".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public string Serialize(IReadOnlyList<TestResult> results)
    {
        var passed = results.Count(r => r.Status == TestStatus.Passed);
        var failed = results.Count(r => r.Status == TestStatus.Failed);
        var errors = results.Count(r => r.Status == TestStatus.Error);
        var skipped = results.Count(r => r.Status == TestStatus.Skipped);
        var totalMs = results.Sum(r => r.DurationMs);

        var output = new
        {
            summary = new
            {
                total = results.Count,
                passed,
                failed,
                errors,
                skipped,
                duration_ms = totalMs,
                success = failed == 0 && errors == 0
            },
            tests = results.Select(r => new
            {
                class_name = r.ClassName,
                method_name = r.MethodName,
                display_name = r.DisplayName,
                status = r.Status,
                duration_ms = r.DurationMs,
                failure = r.Failure,
                skip_reason = r.SkipReason,
                traits = r.Traits.Count > 0 ? r.Traits.Select(t => new { Name = t.Key, t.Value }).ToArray() : null
            }).ToArray()
        };

        return JsonSerializer.Serialize(output, Options);
    }
}
