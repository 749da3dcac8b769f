/*
 * Finds test methods in a VFP program file by sending a line-scanning script into a live VFP
 * session, then filtering what it reports in C#. Discover stores the absolute path and the script
 * in public VFP variables, runs the script with EXECSCRIPT, and reads back newline-separated
 * CLASS|METHOD|HELPTEXT records. It releases the variables before parsing. Inside the script, a
 * method is reported only if it sits between DEFINE CLASS and ENDDEFINE, is declared with
 * PROCEDURE or FUNCTION, has a name starting with TEST, and has non-empty text after " HELP " on
 * the same line. ParseOutput then applies the optional filters and keeps only methods whose
 * attributes mark a Fact or Theory.
 */
using FoxUnitRunner.Core.VfpEngine;

namespace FoxUnitRunner.Core.Discovery;

/// <summary>
/// Discovers FoxUnit test methods in a .PRG source file via VFP FILETOSTR +
/// line parsing. No class hierarchy is required — any DEFINE CLASS block
/// containing TEST methods with a HELP clause is recognised.
/// </summary>
public sealed class TestDiscoverer
{
    // VFP discovery script, run via EXECSCRIPT. Emits one line per TEST method
    // found in the PRG file. Output format: CLASS|METHOD|HELPTEXT
    private const string DiscoveryScript = """
        LOCAL lcOnError
        lcOnError = ON("ERROR")   && the session's own handler, put back before each RETURN
        ON ERROR * suppress dialogs on any parse error
        LOCAL lcContent, laLines[1], lnLines, i
        LOCAL lcLine, lcUpper, lcClass, lcName, lcHelp
        LOCAL lcOutput, lnHelpPos, lcAfter, lnParen

        IF !FILE(__discoverPrg)
            ON ERROR &lcOnError
            RETURN "ERROR:File not found: " + __discoverPrg
        ENDIF

        lcContent = FILETOSTR(__discoverPrg)
        lnLines   = ALINES(laLines, lcContent, 1)   && 1 = trim each line
        lcOutput  = ""
        lcClass   = ""

        FOR i = 1 TO lnLines
            lcLine  = ALLTRIM(laLines[i])
            lcUpper = UPPER(lcLine)

            * ---- track class context ----
            IF LEFT(lcUpper, 13) == "DEFINE CLASS "
                lcAfter = LTRIM(SUBSTR(lcLine, 14))
                lcClass = GETWORDNUM(lcAfter, 1)   && class name is first word after DEFINE CLASS
                LOOP
            ENDIF
            IF LEFT(lcUpper, 9) == "ENDDEFINE"
                lcClass = ""
                LOOP
            ENDIF

            * ---- only care about methods inside a class ----
            IF EMPTY(lcClass)
                LOOP
            ENDIF

            * ---- match PROCEDURE or FUNCTION keyword ----
            DO CASE
            CASE LEFT(lcUpper, 10) == "PROCEDURE "
                lcAfter = LTRIM(SUBSTR(lcLine, 11))
            CASE LEFT(lcUpper, 9) == "FUNCTION "
                lcAfter = LTRIM(SUBSTR(lcLine, 10))
            OTHERWISE
                LOOP
            ENDCASE

            * ---- extract method name: first word, then strip trailing '(' if any ----
            lcName = GETWORDNUM(lcAfter, 1)
            lnParen = AT("(", lcName)
            IF lnParen > 0
                lcName = ALLTRIM(LEFT(lcName, lnParen - 1))
            ENDIF

            * ---- must start with TEST prefix ----
            IF UPPER(LEFT(lcName, 4)) != "TEST"
                LOOP
            ENDIF

            * ---- extract HELP text (everything after " HELP " on the same line) ----
            lcHelp = ""
            lnHelpPos = AT(" HELP ", UPPER(lcLine))
            IF lnHelpPos > 0
                lcHelp = ALLTRIM(SUBSTR(lcLine, lnHelpPos + 6))
                * Strip surrounding quotes if the dev used "..." instead of [...]
                IF (LEFT(lcHelp,1)=="'" AND RIGHT(lcHelp,1)=="'") OR ;
                   (LEFT(lcHelp,1)=='"' AND RIGHT(lcHelp,1)=='"')
                    lcHelp = SUBSTR(lcHelp, 2, LEN(lcHelp) - 2)
                ENDIF
            ENDIF

            * ---- require HELP clause — no attributes = not a test ----
            IF EMPTY(lcHelp)
                LOOP
            ENDIF

            lcOutput = lcOutput + lcClass + "|" + lcName + "|" + lcHelp + CHR(10)
        ENDFOR

        ON ERROR &lcOnError
        RETURN lcOutput
        """;

    /// <summary>
    /// The VFP session that every Discover call runs its script in and shares variables with.
    /// </summary>
    private readonly IVfpApplication _vfp;

    public TestDiscoverer(IVfpApplication vfp)
    {
        _vfp = vfp;
    }

    /// <summary>
    /// Scans <paramref name="prgPath"/> and returns all TEST methods whose
    /// FoxUnit attributes mark them as a Fact or Theory.
    /// </summary>
    public IReadOnlyList<TestMethod> Discover(
        string  prgPath,
        string? classFilter    = null,
        string? methodFilter   = null,
        string? categoryFilter = null)
    {
        // A relative path is resolved against the .NET process's current directory, not VFP's, and
        // this absolute form is what each returned TestMethod carries.
        var fullPath = Path.GetFullPath(prgPath);

        // Pass path and script as VFP variables and run the script via EXECSCRIPT.
        _vfp.DoCmd("PUBLIC __discoverPrg, __discoverScript, __discoverResult");
        // The script reads __discoverPrg by name, so both variables must be set before EXECSCRIPT
        // runs.
        _vfp.SetVar("__discoverPrg",    fullPath);
        _vfp.SetVar("__discoverScript", DiscoveryScript);
        _vfp.DoCmd("__discoverResult = EXECSCRIPT(__discoverScript)");

        // A result that is not a string becomes empty, which yields an empty list rather than an
        // exception.
        var raw = _vfp.Eval("__discoverResult") as string ?? string.Empty;

        _vfp.DoCmd("RELEASE __discoverPrg, __discoverScript, __discoverResult");

        // The script reports a missing file as a returned string instead of raising an error, so
        // the prefix is checked here and stripped, leaving a message such as "File not found: "
        // plus the path.
        if (raw.StartsWith("ERROR:"))
            throw new InvalidOperationException(raw[6..]);

        return ParseOutput(raw, fullPath, classFilter, methodFilter, categoryFilter);
    }

    // -------------------------------------------------------------------------

    private static IReadOnlyList<TestMethod> ParseOutput(
        string  raw,
        string  prgPath,
        string? classFilter,
        string? methodFilter,
        string? categoryFilter)
    {
        var results = new List<TestMethod>();

        // RemoveEmptyEntries drops the empty segment left by the CHR(10) after the last record,
        // and an empty result produces no iterations.
        foreach (var line in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Split on first two | only — help text may contain | characters
            var parts = line.Split('|', 3);
            // With a limit of three parts, "Calc|TestAdd|[Fact]|x" yields help text "[Fact]|x"; a
            // line with no second pipe is skipped.
            if (parts.Length < 3) continue;

            var className  = parts[0].Trim();
            var methodName = parts[1].Trim();
            var helpText   = parts[2].Trim();

            // A null or empty filter disables that check; otherwise the names must match exactly,
            // ignoring case.
            if (!string.IsNullOrEmpty(classFilter) &&
                !className.Equals(classFilter, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!string.IsNullOrEmpty(methodFilter) &&
                !methodName.Equals(methodFilter, StringComparison.OrdinalIgnoreCase))
                continue;

            var attrs = AttributeParser.Parse(helpText);

            // The script only guarantees a non-empty HELP clause, so methods whose parsed
            // attributes are neither Fact nor Theory are dropped here.
            if (!attrs.IsFact && !attrs.IsTheory)
                continue;

            // When a category is given, a method is kept only if it has a trait with key
            // "Category" and that exact value, both ignoring case; methods with no such trait are
            // excluded.
            if (!string.IsNullOrEmpty(categoryFilter) &&
                !attrs.Traits.Any(t =>
                    t.Key.Equals("Category", StringComparison.OrdinalIgnoreCase) &&
                    t.Value.Equals(categoryFilter, StringComparison.OrdinalIgnoreCase)))
                continue;

            results.Add(new TestMethod
            {
                PrgPath   = prgPath,
                ClassName = className,
                MethodName = methodName,
                Attributes = attrs,
            });
        }

        // Results keep the order in which the methods are declared in the file.
        return results;
    }
}
