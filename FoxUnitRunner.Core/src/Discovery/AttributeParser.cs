/*
 * Turns a test method's help text, such as [Fact, Trait("Category","Fast"), Timeout(500)], into a
 * TestAttributes object. Parse strips one pair of outer brackets and splits the rest on commas
 * outside parentheses. It then tests each token in turn as a bare keyword, a two-string Trait
 * call, a one-string call or a one-integer call, and takes the first that matches. Tokens that
 * match none of these are dropped.
 */
using System.Text.RegularExpressions;

namespace FoxUnitRunner.Core.Discovery;

public static class AttributeParser
{
    static readonly Regex TraitRegex     = new(@"Trait\(\s*""([^""]*)""\s*,\s*""([^""]*)""\s*\)", RegexOptions.IgnoreCase);
    static readonly Regex StringArgRegex = new(@"(\w+)\(\s*""([^""]*)""\s*\)", RegexOptions.IgnoreCase);
    static readonly Regex IntArgRegex    = new(@"(\w+)\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase);

    public static TestAttributes Parse(string? helpText)
    {
        if (string.IsNullOrWhiteSpace(helpText))
            return new TestAttributes();

        var content = ExtractBracketContent(helpText.Trim());
        var parts   = SplitRespectingParens(content);

        bool   isFact  = false;
        bool   isTheory= false;
        string? skip   = null;
        string? display= null;
        int?   timeout = null;
        var    traits  = new List<(string Key, string Value)>();

        foreach (var raw in parts)
        {
            var part = raw.Trim();
            if (string.IsNullOrEmpty(part)) continue;

            var upper = part.ToUpperInvariant();

            // Keywords compare case-insensitively against the whole trimmed token, so "fact"
            // counts but "Fact()" does not.
            if (upper == "FACT")   { isFact   = true; continue; }
            if (upper == "THEORY") { isTheory = true; continue; }

            // Trait("key", "value")
            var traitMatch = TraitRegex.Match(part);
            if (traitMatch.Success)
            {
                // Every Trait is kept in order, duplicates included; e.g. Trait("Category","Fast")
                // adds ("Category","Fast").
                traits.Add((traitMatch.Groups[1].Value, traitMatch.Groups[2].Value));
                continue;
            }

            // SKIP("reason") / DisplayName("...") / TIMEOUT(n)
            var strMatch = StringArgRegex.Match(part);
            if (strMatch.Success)
            {
                var key = strMatch.Groups[1].Value.ToUpperInvariant();
                var val = strMatch.Groups[2].Value;
                // Only SKIP and DISPLAYNAME are stored, and a repeated one keeps the last value.
                // Other names with one string argument are consumed and ignored. SKIP("") still
                // sets an empty, non-null reason.
                switch (key)
                {
                    case "SKIP":        skip    = val; break;
                    case "DISPLAYNAME": display = val; break;
                }
                continue;
            }

            var intMatch = IntArgRegex.Match(part);
            // TIMEOUT(500) gives 500. The pattern admits only unsigned digits, and a number beyond
            // int range makes int.Parse throw OverflowException.
            if (intMatch.Success && intMatch.Groups[1].Value.ToUpperInvariant() == "TIMEOUT")
                timeout = int.Parse(intMatch.Groups[2].Value);
        }

        return new TestAttributes
        {
            IsFact      = isFact,
            IsTheory    = isTheory,
            SkipReason  = skip,
            DisplayName = display,
            TimeoutMs   = timeout,
            Traits      = traits,
        };
    }

    static string ExtractBracketContent(string text)
    {
        // Only a single enclosing pair is removed, and only when both ends are present, so "[Fact"
        // is kept as is.
        if (text.StartsWith('[') && text.EndsWith(']'))
            return text[1..^1];
        return text;
    }

    /// <summary>
    /// Splits by comma while respecting nesting inside parentheses.
    /// e.g. DATA("Alpha","Beta") stays as one token.
    /// </summary>
    static List<string> SplitRespectingParens(string text)
    {
        var result = new List<string>();
        int depth  = 0;
        int start  = 0;

        // Depth rises on '(' and falls on ')', so only commas outside all parentheses end a token;
        // e.g. Fact, Trait("a","b") yields "Fact" and " Trait("a","b")".
        for (int i = 0; i < text.Length; i++)
        {
            switch (text[i])
            {
                case '(': depth++; break;
                case ')': depth--; break;
                case ',' when depth == 0:
                    result.Add(text[start..i]);
                    start = i + 1;
                    break;
            }
        }

        // The text after the last comma is added only if non-empty, so "Fact," gives one token and
        // "" gives none. Leading or doubled commas leave empty tokens, which Parse skips.
        if (start < text.Length)
            result.Add(text[start..]);

        return result;
    }
}
