/*
 * Checks that AttributeParser reads a method's attribute text into flags, skip reason, display
 * name, timeout and traits.
 */
using FoxUnitRunner.Core.Discovery;

namespace FoxEngine.Tests.FoxUnit;

public class AttributeParserTests
{
    [Fact]
    public void Parse_ReadsEveryAttribute_InAnyCase_InsideBrackets()
    {
        // Names match in any case, and the comma inside the DisplayName string does not split the
        // attribute.
        var attrs = AttributeParser.Parse("""[fact, THEORY, skip("needs a printer"), DisplayName("Adds, then rounds"), Timeout(250), trait("Category", "Slow")]""");

        Assert.True(attrs.IsFact);
        Assert.True(attrs.IsTheory);
        Assert.True(attrs.ShouldSkip);
        Assert.Equal("needs a printer", attrs.SkipReason);
        Assert.Equal("Adds, then rounds", attrs.DisplayName);
        Assert.Equal(250, attrs.TimeoutMs);
        Assert.Equal([("Category", "Slow")], attrs.Traits);
    }

    [Fact]
    public void Parse_KeepsCommasInsideParentheses_AndAnEmptySkipStillSkips()
    {
        // The text parses without brackets, and a Skip with an empty reason still skips.
        var attrs = AttributeParser.Parse("""Fact, Skip(""), Trait("Owner", "Ann"), DATA("Alpha","Beta")""");

        Assert.True(attrs.IsFact);
        Assert.True(attrs.ShouldSkip);
        Assert.Equal("", attrs.SkipReason);
        Assert.Equal([("Owner", "Ann")], attrs.Traits);
    }

    [Fact]
    public void Parse_OfNothingOrAKeywordCall_IsNotATest()
    {
        Assert.False(AttributeParser.Parse(null).IsFact);
        Assert.False(AttributeParser.Parse("  ").ShouldSkip);
        // Fact with empty parentheses is not read as Fact.
        var attrs = AttributeParser.Parse("[Fact()]");
        Assert.False(attrs.IsFact || attrs.IsTheory);
    }
}
