/*
 * Runs one discovered test method inside a Visual FoxPro engine reached through IVfpApplication
 * and reports the outcome as a TestResult. Run builds a script from the test's PRG source, framing
 * it with a header and the FoxAssert class. The header creates the shared __assert object and
 * calls SetUp, the test method and TearDown; FoxAssert is the class the test code asserts with.
 * Class name, method name and script reach the engine as PUBLIC variables, and EXECSCRIPT runs on
 * a background task watched by a timeout. The returned string, "PASS" or "FAIL:" plus a message,
 * picks the result status, and the injected variables are released after every run.
 */
using System.Diagnostics;
using FoxUnitRunner.Core.Discovery;
using FoxUnitRunner.Core.Results;
using FoxUnitRunner.Core.VfpEngine;

namespace FoxUnitRunner.Core.Execution;

public sealed class TestRunner
{
    /// <summary>
    /// All engine calls go through this one instance, so consecutive runs share one engine's state,
    /// which the script header resets only by closing tables and recreating __assert.
    /// </summary>
    private readonly IVfpApplication _vfp;

    public TestRunner(IVfpApplication vfp)
    {
        _vfp = vfp;
    }

    // The script reads the PUBLIC variables that Run injects:
    //
    // __runClass / __runMethod
    //
    // and its return value is stored in __runResult.
    //
    const string RunScriptHeader =
        "ON ERROR * prevent dialogs; real errors are caught by TRY/CATCH\n" +
        "\n" +
        "* ---- state isolation: clean up anything a previous test may have left open ----\n" +
        "CLOSE TABLES ALL\n" +
        "RELEASE ALL LIKE __assert   && release previous assert instance if any\n" +
        "SET SAFETY OFF              && prevent overwrite confirmation dialogs\n" +
        "\n" +
        "PUBLIC __assert\n" +
        "__assert = CREATEOBJECT(\"FoxAssert\")\n" +
        "\n" +
        "LOCAL __testInst, __ex\n" +
        "TRY\n" +
        "    __testInst = CREATEOBJECT(__runClass)\n" +
        "\n" +
        "    IF PEMSTATUS(__testInst, \"SetUp\", 5)\n" +
        "        __testInst.SetUp()\n" +
        "    ENDIF\n" +
        "\n" +
        "    TRY\n" +
        "        LOCAL __lcCall\n" +
        "        __lcCall = \"__testInst.\" + __runMethod + \"()\"\n" +
        "        &__lcCall\n" +
        "    CATCH TO __ex\n" +
        "        __assert.lPassed      = .F.\n" +
        "        __assert.cFailMessage = __ex.Message + ;\n" +
        "            \" [\" + __ex.Procedure + \":\" + TRANSFORM(__ex.LineNo) + \"]\"\n" +
        "    FINALLY\n" +
        "        IF PEMSTATUS(__testInst, \"TearDown\", 5)\n" +
        "            TRY\n" +
        "                __testInst.TearDown()\n" +
        "            CATCH\n" +
        "            ENDTRY\n" +
        "        ENDIF\n" +
        "    ENDTRY\n" +
        "CATCH TO __ex\n" +
        "    __assert.lPassed      = .F.\n" +
        "    __assert.cFailMessage = \"Setup error: \" + __ex.Message\n" +
        "ENDTRY\n" +
        "\n" +
        "RETURN IIF(__assert.lPassed, \"PASS\", \"FAIL:\" + __assert.cFailMessage)\n";

    // Debug counterpart — opens the trace window and stops with SET STEP ON
    // right before the test method is called.
    const string DebugScriptHeader =
        "ON ERROR * prevent dialogs; real errors are caught by TRY/CATCH\n" +
        "\n" +
        "* ---- state isolation ----\n" +
        "CLOSE TABLES ALL\n" +
        "RELEASE ALL LIKE __assert\n" +
        "SET SAFETY OFF              && prevent overwrite confirmation dialogs\n" +
        "\n" +
        "PUBLIC __assert\n" +
        "__assert = CREATEOBJECT(\"FoxAssert\")\n" +
        "\n" +
        "LOCAL __testInst, __ex\n" +
        "TRY\n" +
        "    __testInst = CREATEOBJECT(__runClass)\n" +
        "\n" +
        "    IF PEMSTATUS(__testInst, \"SetUp\", 5)\n" +
        "        __testInst.SetUp()\n" +
        "    ENDIF\n" +
        "\n" +
        "    ACTIVATE WINDOW TRACE\n" +
        "\n" +
        "    TRY\n" +
        "        LOCAL __lcCall\n" +
        "        __lcCall = \"__testInst.\" + __runMethod + \"()\"\n" +
        "\n" +
        "        * ======================================================\n" +
        "        * === DEBUGGER STOPS HERE                               ===\n" +
        "        * === F8=Step Into method  F6=Step Over  F5=Resume    ===\n" +
        "        * ======================================================\n" +
        "        SET STEP ON\n" +
        "        &__lcCall\n" +
        "    CATCH TO __ex\n" +
        "        __assert.lPassed      = .F.\n" +
        "        __assert.cFailMessage = __ex.Message + ;\n" +
        "            \" [\" + __ex.Procedure + \":\" + TRANSFORM(__ex.LineNo) + \"]\"\n" +
        "    FINALLY\n" +
        "        IF PEMSTATUS(__testInst, \"TearDown\", 5)\n" +
        "            TRY\n" +
        "                __testInst.TearDown()\n" +
        "            CATCH\n" +
        "            ENDTRY\n" +
        "        ENDIF\n" +
        "    ENDTRY\n" +
        "CATCH TO __ex\n" +
        "    __assert.lPassed      = .F.\n" +
        "    __assert.cFailMessage = \"Setup error: \" + __ex.Message\n" +
        "ENDTRY\n" +
        "\n" +
        "RETURN IIF(__assert.lPassed, \"PASS\", \"FAIL:\" + __assert.cFailMessage)\n";

    // FoxAssert class definition — appended to every script so the
    // __assert instance can be created.
    const string FoxAssertClassDefinition =
        "\n\nDEFINE CLASS FoxAssert AS Custom\n" +
        "    lPassed      = .T.\n" +
        "    cFailMessage = \"\"\n" +
        "\n" +
        "    *-- Equality ---------------------------------------------------\n" +
        "\n" +
        "    PROCEDURE Equal(expected, actual, cMsg)\n" +
        "        IF !( TRANSFORM(expected) == TRANSFORM(actual) )\n" +
        "            THIS.lPassed      = .F.\n" +
        "            THIS.cFailMessage = \"Expected [\" + TRANSFORM(expected) + \"] but was [\" + TRANSFORM(actual) + \"]\"\n" +
        "            IF !EMPTY(cMsg)\n" +
        "                THIS.cFailMessage = cMsg + \" -> \" + THIS.cFailMessage\n" +
        "            ENDIF\n" +
        "        ENDIF\n" +
        "    ENDPROC\n" +
        "\n" +
        "    *-- Boolean ----------------------------------------------------\n" +
        "\n" +
        "    PROCEDURE True(condition, cMsg)\n" +
        "        IF !condition\n" +
        "            THIS.lPassed      = .F.\n" +
        "            THIS.cFailMessage = IIF(EMPTY(cMsg), \"Expected condition to be .T.\", cMsg)\n" +
        "        ENDIF\n" +
        "    ENDPROC\n" +
        "\n" +
        "    PROCEDURE False(condition, cMsg)\n" +
        "        IF condition\n" +
        "            THIS.lPassed      = .F.\n" +
        "            THIS.cFailMessage = IIF(EMPTY(cMsg), \"Expected condition to be .F.\", cMsg)\n" +
        "        ENDIF\n" +
        "    ENDPROC\n" +
        "\n" +
        "    *-- Null / Empty -----------------------------------------------\n" +
        "\n" +
        "    PROCEDURE NotNull(value, cMsg)\n" +
        "        IF ISNULL(value)\n" +
        "            THIS.lPassed      = .F.\n" +
        "            THIS.cFailMessage = IIF(EMPTY(cMsg), \"Expected non-null value\", cMsg)\n" +
        "        ENDIF\n" +
        "    ENDPROC\n" +
        "\n" +
        "    PROCEDURE NotEmpty(value, cMsg)\n" +
        "        IF EMPTY(value)\n" +
        "            THIS.lPassed      = .F.\n" +
        "            THIS.cFailMessage = IIF(EMPTY(cMsg), \"Expected non-empty value\", cMsg)\n" +
        "        ENDIF\n" +
        "    ENDPROC\n" +
        "\n" +
        "    PROCEDURE NotNullOrEmpty(value, cMsg)\n" +
        "        IF ISNULL(value) OR EMPTY(value)\n" +
        "            THIS.lPassed      = .F.\n" +
        "            THIS.cFailMessage = IIF(EMPTY(cMsg), \"Expected non-null and non-empty value\", cMsg)\n" +
        "        ENDIF\n" +
        "    ENDPROC\n" +
        "\n" +
        "    *-- Object type ------------------------------------------------\n" +
        "\n" +
        "    PROCEDURE IsObject(value, cMsg)\n" +
        "        IF ISNULL(value) OR VARTYPE(value) != \"O\"\n" +
        "            THIS.lPassed      = .F.\n" +
        "            THIS.cFailMessage = IIF(EMPTY(cMsg), \"Expected an object\", cMsg)\n" +
        "        ENDIF\n" +
        "    ENDPROC\n" +
        "\n" +
        "    PROCEDURE IsNotObject(value, cMsg)\n" +
        "        IF !ISNULL(value) AND VARTYPE(value) == \"O\"\n" +
        "            THIS.lPassed      = .F.\n" +
        "            THIS.cFailMessage = IIF(EMPTY(cMsg), \"Expected a non-object\", cMsg)\n" +
        "        ENDIF\n" +
        "    ENDPROC\n" +
        "\n" +
        "    *-- Exception / Error ------------------------------------------\n" +
        "\n" +
        "    PROCEDURE Throws(cExpression, cMsg)\n" +
        "        LOCAL llThrew\n" +
        "        llThrew = .F.\n" +
        "        TRY\n" +
        "            &cExpression\n" +
        "        CATCH\n" +
        "            llThrew = .T.\n" +
        "        ENDTRY\n" +
        "        IF !llThrew\n" +
        "            THIS.lPassed      = .F.\n" +
        "            THIS.cFailMessage = IIF(EMPTY(cMsg), \"Expected an exception but none was thrown\", cMsg)\n" +
        "        ENDIF\n" +
        "    ENDPROC\n" +
        "\n" +
        "    PROCEDURE HasError(cMsg)\n" +
        "        THIS.lPassed      = .F.\n" +
        "        THIS.cFailMessage = IIF(EMPTY(cMsg), \"Expected an error but none occurred\", cMsg)\n" +
        "    ENDPROC\n" +
        "\n" +
        "    PROCEDURE HasErrorNo(toEx, tnExpected, cMsg)\n" +
        "        IF VARTYPE(toEx) != \"O\" OR ISNULL(toEx)\n" +
        "            THIS.lPassed      = .F.\n" +
        "            THIS.cFailMessage = \"No exception object to check\"\n" +
        "            IF !EMPTY(cMsg)\n" +
        "                THIS.cFailMessage = cMsg + \" -> \" + THIS.cFailMessage\n" +
        "            ENDIF\n" +
        "            RETURN\n" +
        "        ENDIF\n" +
        "        IF toEx.ErrorNo != tnExpected\n" +
        "            THIS.lPassed      = .F.\n" +
        "            THIS.cFailMessage = \"Expected error \" + TRANSFORM(tnExpected) + ;\n" +
        "                \" but got \" + TRANSFORM(toEx.ErrorNo)\n" +
        "            IF !EMPTY(cMsg)\n" +
        "                THIS.cFailMessage = cMsg + \" -> \" + THIS.cFailMessage\n" +
        "            ENDIF\n" +
        "        ENDIF\n" +
        "    ENDPROC\n" +
        "\n" +
        "    *-- Arrays -----------------------------------------------------\n" +
        "\n" +
        "    PROCEDURE EqualsArrays(arr1, arr2, cMsg)\n" +
        "        LOCAL i\n" +
        "        IF TYPE(\"arr1\", 1) != \"A\" OR TYPE(\"arr2\", 1) != \"A\"\n" +
        "            THIS.lPassed      = .F.\n" +
        "            THIS.cFailMessage = \"Both arguments must be arrays\"\n" +
        "            IF !EMPTY(cMsg)\n" +
        "                THIS.cFailMessage = cMsg + \" -> \" + THIS.cFailMessage\n" +
        "            ENDIF\n" +
        "            RETURN\n" +
        "        ENDIF\n" +
        "        IF ALEN(arr1) != ALEN(arr2)\n" +
        "            THIS.lPassed      = .F.\n" +
        "            THIS.cFailMessage = \"Array sizes differ: \" + ;\n" +
        "                TRANSFORM(ALEN(arr1)) + \" vs \" + TRANSFORM(ALEN(arr2))\n" +
        "            IF !EMPTY(cMsg)\n" +
        "                THIS.cFailMessage = cMsg + \" -> \" + THIS.cFailMessage\n" +
        "            ENDIF\n" +
        "            RETURN\n" +
        "        ENDIF\n" +
        "        FOR i = 1 TO ALEN(arr1)\n" +
        "            IF !( TRANSFORM(arr1[i]) == TRANSFORM(arr2[i]) )\n" +
        "                THIS.lPassed      = .F.\n" +
        "                THIS.cFailMessage = \"Arrays differ at index \" + TRANSFORM(i)\n" +
        "                IF !EMPTY(cMsg)\n" +
        "                    THIS.cFailMessage = cMsg + \" -> \" + THIS.cFailMessage\n" +
        "                ENDIF\n" +
        "                RETURN\n" +
        "            ENDIF\n" +
        "        ENDFOR\n" +
        "    ENDPROC\n" +
        "\n" +
        "    *-- Control flow -----------------------------------------------\n" +
        "\n" +
        "    PROCEDURE Fail(cMsg)\n" +
        "        THIS.lPassed      = .F.\n" +
        "        THIS.cFailMessage = IIF(EMPTY(cMsg), \"Explicit failure\", cMsg)\n" +
        "    ENDPROC\n" +
        "\n" +
        "    PROCEDURE NotImplemented(cMsg)\n" +
        "        THIS.lPassed      = .F.\n" +
        "        THIS.cFailMessage = IIF(EMPTY(cMsg), \"Not implemented\", cMsg)\n" +
        "    ENDPROC\n" +
        "\n" +
        "    *-- Diagnostics (headless: no-op) ------------------------------\n" +
        "\n" +
        "    PROCEDURE MessageOut(cMsg)\n" +
        "        * no-op in headless runner\n" +
        "    ENDPROC\n" +
        "ENDDEFINE";

    // Test methods carry their attributes in a HELP [...] clause. The clause is
    // metadata only and may contain non-ASCII text (em dashes, Portuguese accents):
    // strip it before executing the script.
    static readonly System.Text.RegularExpressions.Regex HelpClause = new(
        @"\s+HELP\s+\[[^\]]*\]",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Returns a VFP script body that contains the entire PRG code inlined
    /// </summary>
    private static string BuildScript(string prgContent, bool debug)
    {
        // First remove HELP clauses (they may contain non-ASCII text)
        var cleaned = HelpClause.Replace(prgContent, string.Empty);

        // Replace non-ASCII characters with '?' to avoid compilation issues in VFP.
        var sanitized = new System.Text.StringBuilder(cleaned.Length);
        // Runs after HELP removal so attribute text vanishes whole instead of turning into
        // question marks. Every UTF-16 unit above 127 becomes one '?', inside string literals as
        // well as code, so "ação" becomes "a??o".
        foreach (var c in cleaned)
            sanitized.Append(c is > (char)127 ? '?' : c);

        // Both headers run the same sequence. ON ERROR suppresses dialogs, tables close, __assert
        // is created afresh, the class named by __runClass is instantiated, SetUp runs if present,
        // the method is called through the &__lcCall macro, and TearDown runs in FINALLY with its
        // own errors swallowed. An error from the method records its message with procedure and
        // line, while one from creation or SetUp reports "Setup error: ". The debug header also
        // opens the trace window and halts on SET STEP ON just before the call.
        var header = debug ? DebugScriptHeader : RunScriptHeader;
        // The header ends with RETURN, so top-level statements in the PRG never execute, and only
        // its definitions are used. FoxAssert checks only ever set lPassed to .F. and overwrite
        // cFailMessage. One failing assert therefore fails the test, and the message returned is
        // that of the last failing check.
        return header + "\n" + sanitized + FoxAssertClassDefinition;
    }

    /// <summary>
    /// timeoutMs applies only when the test declares no positive TIMEOUT, and debug lifts the limit
    /// entirely. Skips, passes, assertion failures, timeouts and exceptions each map to one
    /// returned TestResult.
    /// </summary>
    public TestResult Run(TestMethod test, int timeoutMs = 30_000, bool debug = false)
    {
        // A skipped test returns before the engine or PRG file is touched, so nothing is injected
        // and the finally block below does not run.
        if (test.Attributes.ShouldSkip)
            return Skipped(test);

        // Debug gives -1, which Task.Wait treats as an infinite wait, so a session halted at SET
        // STEP ON is never killed. Otherwise TIMEOUT(500) gives 500, while no TIMEOUT or
        // TIMEOUT(0) falls back to timeoutMs, 30000 by default.
        var effectiveTimeout = debug
            ? -1
            : (test.Attributes.TimeoutMs is > 0 ? test.Attributes.TimeoutMs.Value : timeoutMs);

        // Timing starts before the file read and script build, so DurationMs includes that work as
        // well as EXECSCRIPT.
        var sw = Stopwatch.StartNew();

        try
        {
            // A missing or unreadable PRG file throws here and reaches the catch below as an Error
            // result.
            var runScript = BuildScript(File.ReadAllText(test.PrgPath), debug);

            // Declared PUBLIC before assignment so the names are visible to the header code when
            // it reads __runClass and __runMethod inside EXECSCRIPT.
            _vfp.DoCmd("PUBLIC __runClass, __runMethod, __runScript");
            _vfp.SetVar("__runClass", test.ClassName);
            _vfp.SetVar("__runMethod", test.MethodName);
            _vfp.SetVar("__runScript", runScript);

            // Runs on a thread-pool task so this thread can wait with a limit; __runResult comes
            // into existence through this assignment, not through the PUBLIC line above.
            var execTask = System.Threading.Tasks.Task.Run(() => _vfp.DoCmd(
                "__runResult = EXECSCRIPT(__runScript)"));

            // Wait returns false when the limit passes. If the task faulted first, Wait throws an
            // AggregateException instead, which the catch below turns into an Error result.
            if (!execTask.Wait(effectiveTimeout))
            {
                // After this, the RELEASE in finally may fail against the engine, and that failure
                // is ignored.
                _vfp.ForceKill();
                sw.Stop();
                // Goes through Error, so for a 500 ms limit the stored message reads
                // "Infrastructure error: Test timed out after 500ms — VFP process was killed".
                return Error(test, sw.ElapsedMilliseconds,
                    $"Test timed out after {effectiveTimeout}ms — VFP process was killed");
            }

            execTask.GetAwaiter().GetResult(); // surface any unexpected exception

            // A null or non-string value from Eval becomes "FAIL:No result returned", which is
            // reported as a failure rather than an error.
            var rawResult = _vfp.Eval("__runResult") as string ?? "FAIL:No result returned";
            sw.Stop();

            // Only the exact string "PASS" passes. "FAIL:Expected [1] but was [2]" keeps "Expected
            // [1] but was [2]" after the five-character prefix is dropped, and any other string
            // becomes the failure message whole.
            return rawResult == "PASS"
                ? Passed(test, sw.ElapsedMilliseconds)
                : Failed(test, sw.ElapsedMilliseconds,
                    rawResult.StartsWith("FAIL:") ? rawResult[5..] : rawResult);
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Exceptions from engine calls, the file read or the task end here, and Error adds the
            // "Infrastructure error: " prefix.
            return Error(test, sw.ElapsedMilliseconds, ex.Message);
        }
        finally
        {
            // Clean up injected variables so subsequent tests start clean.
            // Ignore errors — the engine may have died (timeout kill).
            try {
                 // Runs after passes, failures, timeouts and exceptions alike; __runResult is
                 // included because the EXECSCRIPT command created it.
                 _vfp.DoCmd("RELEASE __runClass, __runMethod, __runScript, __runResult");
            }
            catch { /* engine unavailable — nothing to clean up */ }
        }
    }

    // ---------------------------------------------------------------

    private static TestResult Passed(TestMethod t, long ms) => new()
    {
        ClassName   = t.ClassName,
        MethodName  = t.MethodName,
        DisplayName = t.DisplayName,
        Status      = TestStatus.Passed,
        DurationMs  = ms,
        Traits      = t.Attributes.Traits,
    };

    /// <summary>
    /// Setup errors and exceptions inside the test arrive as "FAIL:" strings, so they land here as
    /// Failed, not Error, with the script's message as is.
    /// </summary>
    private static TestResult Failed(TestMethod t, long ms, string msg) => new()
    {
        ClassName   = t.ClassName,
        MethodName  = t.MethodName,
        DisplayName = t.DisplayName,
        Status      = TestStatus.Failed,
        DurationMs  = ms,
        Failure     = msg,
        Traits      = t.Attributes.Traits,
    };

    /// <summary>
    /// Used only for timeouts and .NET exceptions; JUnitReporter writes these as error elements
    /// with type InfrastructureError.
    /// </summary>
    private static TestResult Error(TestMethod t, long ms, string msg) => new()
    {
        ClassName   = t.ClassName,
        MethodName  = t.MethodName,
        DisplayName = t.DisplayName,
        Status      = TestStatus.Error,
        DurationMs  = ms,
        Failure     = $"Infrastructure error: {msg}",
        Traits      = t.Attributes.Traits,
    };

    /// <summary>
    /// DurationMs is fixed at 0 because the test never runs, and SkipReason is copied from the
    /// attributes, possibly empty.
    /// </summary>
    private static TestResult Skipped(TestMethod t) => new()
    {
        ClassName   = t.ClassName,
        MethodName  = t.MethodName,
        DisplayName = t.DisplayName,
        Status      = TestStatus.Skipped,
        DurationMs  = 0,
        SkipReason  = t.Attributes.SkipReason,
        Traits      = t.Attributes.Traits,
    };
}
