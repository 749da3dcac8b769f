/*
 * Init-only outcome of one test, built by TestRunner and read by JUnitReporter; Failure and
 * SkipReason are filled only for the statuses that use them.
 */
namespace FoxUnitRunner.Core.Results;

public sealed class TestResult
{
    public required string ClassName   { get; init; }
    public required string MethodName  { get; init; }
    public required string DisplayName { get; init; }
    public required TestStatus Status  { get; init; }
    public long DurationMs             { get; init; }
    public string? Failure             { get; init; }
    public string? SkipReason          { get; init; }
    public IReadOnlyList<(string Key, string Value)> Traits { get; init; } = [];
}
