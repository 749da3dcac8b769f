namespace FoxUnitRunner.Core.Discovery;

/// <summary>
/// Represents a single discovered FoxUnit test method inside a PRG source file.
/// </summary>
public sealed class TestMethod
{
    /// <summary>Fully qualified path to the .PRG file.</summary>
    public required string PrgPath { get; init; }

    /// <summary>Class name as declared in the DEFINE CLASS header.</summary>
    public required string ClassName { get; init; }

    /// <summary>Method name including FoxUnit prefix, e.g. "TEST_Calculator_Add".</summary>
    public required string MethodName { get; init; }

    /// <summary>Parsed FoxUnit attributes (from the Help clause) for this method.</summary>
    public required TestAttributes Attributes { get; init; }

    /// <summary>
    /// Display name after applying any [DisplayName] attribute override,
    /// otherwise <c>ClassName.MethodName</c>.
    /// </summary>
    public string DisplayName => Attributes.DisplayName ?? $"{ClassName}.{MethodName}";
}
