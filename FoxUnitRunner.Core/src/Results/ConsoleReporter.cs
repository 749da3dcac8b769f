/*
 * Renders test results as a coloured, human-readable report, grouped by class name in ascending
 * order. Each test gets a status mark, its padded method name and its duration, and a summary line
 * of counts and total milliseconds closes the report. WriteColor applies colours only when writing
 * to the real, non-redirected console; any other writer receives the same text without colour.
 * Failed and Error results share one rendering and one summary count.
 */
namespace FoxUnitRunner.Core.Results;

public sealed class ConsoleReporter
{
    public void Write(IReadOnlyList<TestResult> results, TextWriter? output = null)
    {
        // Falling back to Console.Out matters for colour: WriteColor compares the writer by
        // reference against Console.Out, so a caller-supplied writer always gets plain text.
        var writer = output ?? Console.Out;

        // Group by class, ordered by class name
        var grouped = results
            .GroupBy(r => r.ClassName)
            .OrderBy(g => g.Key);

        writer.WriteLine();

        foreach (var classGroup in grouped)
        {
            WriteColor($"  {classGroup.Key}", ConsoleColor.White, writer);
            writer.WriteLine();

            foreach (var result in classGroup)
            {
                // Failed and Error both print a red cross and the failure text. A status outside
                // the three cases prints nothing for that test but still counts towards the total
                // duration.
                switch (result.Status)
                {
                    case TestStatus.Passed:
                        WriteColor("    ✓ ", ConsoleColor.Green, writer);
                        WriteColor(PadMethod(result.MethodName), ConsoleColor.DarkGray, writer);
                        WriteColor($"  {result.DurationMs}ms", ConsoleColor.DarkGray, writer);
                        writer.WriteLine();
                        break;
                    case TestStatus.Failed:
                    case TestStatus.Error:
                        WriteColor("    ✗ ", ConsoleColor.Red, writer);
                        WriteColor(PadMethod(result.MethodName), ConsoleColor.Red, writer);
                        WriteColor($"  {result.DurationMs}ms", ConsoleColor.DarkGray, writer);
                        writer.WriteLine();
                        // The failure text is indented under its method. A null Failure
                        // concatenates as an empty string, leaving a blank indented line.
                        WriteColor("        " + result.Failure, ConsoleColor.Red, writer);
                        writer.WriteLine();
                        break;
                    case TestStatus.Skipped:
                        WriteColor("    - ", ConsoleColor.DarkYellow, writer);
                        WriteColor(PadMethod(result.MethodName), ConsoleColor.DarkGray, writer);
                        if (!string.IsNullOrEmpty(result.SkipReason))
                        {
                            WriteColor($"  [skipped: {result.SkipReason}]", ConsoleColor.DarkYellow, writer);
                        }
                        writer.WriteLine();
                        break;
                }
            }
            writer.WriteLine();
        }

        // Error is counted as failed, so 3 passed, 1 error and 0 skipped prints "3 passed, 1
        // failed  (Nms)".
        var passed = results.Count(r => r.Status == TestStatus.Passed);
        var failed = results.Count(r => r.Status == TestStatus.Failed || r.Status == TestStatus.Error);
        var skipped = results.Count(r => r.Status == TestStatus.Skipped);
        var totalMs = results.Sum(r => r.DurationMs);

        writer.Write("  ");
        if (passed > 0)
        {
            WriteColor($"{passed} passed", ConsoleColor.Green, writer);
            // A separator is written only when a later part will follow, so there is never a
            // trailing comma. An empty results list prints just "  (0ms)".
            if (failed > 0 || skipped > 0) writer.Write(", ");
        }
        if (failed > 0)
        {
            WriteColor($"{failed} failed", ConsoleColor.Red, writer);
            if (skipped > 0) writer.Write(", ");
        }
        if (skipped > 0)
        {
            WriteColor($"{skipped} skipped", ConsoleColor.DarkYellow, writer);
        }
        writer.Write($"  ({totalMs}ms)");
        writer.WriteLine();
        writer.WriteLine();
    }

    private static string PadMethod(string name)
    {
        // Names of up to 50 characters are padded to 50 so durations line up in a column. For
        // example, "Adds" gains 46 spaces. Longer names are left as is and push their duration
        // further right.
        return name.Length <= 50 ? name.PadRight(50) : name;
    }

    private static void WriteColor(string text, ConsoleColor color, TextWriter writer)
    {
        // Console.ForegroundColor only affects a real console. When stdout is redirected, changing
        // it would have no visible effect, so the text is written plainly.
        if (writer == Console.Out && !Console.IsOutputRedirected)
        {
            var prev = Console.ForegroundColor;
            Console.ForegroundColor = color;
            writer.Write(text);
            // Restoring the previous colour keeps later uncoloured writes, such as separators and
            // the summary, in the console's own colour.
            Console.ForegroundColor = prev;
        }
        else
        {
            // Redirected output — skip colors
            writer.Write(text);
        }
    }
}
