/*
 * Holds what AttributeParser reads from a test's help text; a test is skipped whenever SkipReason
 * is non-null, even when SKIP("") left it empty.
 */
namespace FoxUnitRunner.Core.Discovery;

public sealed class TestAttributes
{
    public bool IsFact   { get; init; }
    public bool IsTheory { get; init; }

    public bool ShouldSkip => SkipReason is not null;

    public string? SkipReason  { get; init; }
    public string? DisplayName { get; init; }
    public int?    TimeoutMs   { get; init; }

    public IReadOnlyList<(string Key, string Value)> Traits { get; init; }
        = [];
}
