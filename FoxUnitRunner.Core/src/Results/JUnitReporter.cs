/*
 * Builds a JUnit XML report in memory from a list of test results and returns it as a string.
 * Totals go on a root testsuites element, and results are grouped into one testsuite per class
 * name. Each result becomes a testcase with a skipped, failure or error child according to its
 * status, while passed results get no child.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace FoxUnitRunner.Core.Results;

/// <summary>
/// Serializes <see cref="TestResult"/> instances into a JUnit XML document
/// suitable for CI consumption.
/// </summary>
public sealed class JUnitReporter
{
    public string Serialize(IReadOnlyList<TestResult> results)
    {
        // Error results count as failures in both the root and suite totals; no separate errors
        // attribute is written.
        int failed = results.Count(r => r.Status is TestStatus.Failed or TestStatus.Error);
        int skip   = results.Count(r => r.Status == TestStatus.Skipped);
        // Durations are summed in milliseconds and written in seconds with three decimals in the
        // invariant culture, so 1234 ms becomes "1.234" on any locale.
        long dur   = results.Sum(r => r.DurationMs);

        // UTF8Encoding(false) writes no byte-order mark, so the decoded string does not begin with
        // a U+FEFF character.
        var settings = new XmlWriterSettings
        {
            Indent      = true,
            IndentChars = "  ",
            Encoding    = new UTF8Encoding(false),
        };

        using var ms  = new MemoryStream();
        using var xml = XmlWriter.Create(ms, settings);

        xml.WriteStartDocument();
        xml.WriteStartElement("testsuites");
        xml.WriteAttributeString("tests",    results.Count.ToString());
        xml.WriteAttributeString("failures", failed.ToString());
        xml.WriteAttributeString("skipped",  skip.ToString());
        xml.WriteAttributeString("time",     (dur / 1000.0).ToString("F3", CultureInfo.InvariantCulture));

        // Suites are sorted by class name with the default string comparer, and within a suite
        // results keep their input order.
        var suites = results.GroupBy(r => r.ClassName).OrderBy(g => g.Key);

        foreach (var suite in suites)
        {
            long   sdur   = suite.Sum(r => r.DurationMs);
            int    sfail  = suite.Count(r => r.Status is TestStatus.Failed or TestStatus.Error);
            int    sskip  = suite.Count(r => r.Status == TestStatus.Skipped);

            xml.WriteStartElement("testsuite");
            xml.WriteAttributeString("name",     suite.Key);
            xml.WriteAttributeString("tests",    suite.Count().ToString());
            xml.WriteAttributeString("failures", sfail.ToString());
            xml.WriteAttributeString("skipped",  sskip.ToString());
            xml.WriteAttributeString("time",     (sdur / 1000.0).ToString("F3", CultureInfo.InvariantCulture));

            foreach (var r in suite)
            {
                xml.WriteStartElement("testcase");
                xml.WriteAttributeString("classname", r.ClassName);
                xml.WriteAttributeString("name",      r.MethodName);
                xml.WriteAttributeString("time",      (r.DurationMs / 1000.0).ToString("F3", CultureInfo.InvariantCulture));

                switch (r.Status)
                {
                    case TestStatus.Skipped:
                        xml.WriteStartElement("skipped");
                        if (!string.IsNullOrEmpty(r.SkipReason))
                            xml.WriteAttributeString("message", r.SkipReason);
                        xml.WriteEndElement();
                        break;

                    case TestStatus.Failed:
                        xml.WriteStartElement("failure");
                        // A null Failure still yields a message attribute of "Test failed", with
                        // empty text content.
                        xml.WriteAttributeString("message", r.Failure ?? "Test failed");
                        xml.WriteAttributeString("type",    "AssertionError");
                        xml.WriteString(r.Failure ?? string.Empty);
                        xml.WriteEndElement();
                        break;

                    case TestStatus.Error:
                        xml.WriteStartElement("error");
                        xml.WriteAttributeString("message", r.Failure ?? "Infrastructure error");
                        xml.WriteAttributeString("type",    "InfrastructureError");
                        xml.WriteString(r.Failure ?? string.Empty);
                        xml.WriteEndElement();
                        break;
                }

                xml.WriteEndElement();  // testcase
            }

            xml.WriteEndElement();  // testsuite
        }

        xml.WriteEndElement();  // testsuites
        xml.WriteEndDocument();
        // Flush is required before ToArray because XmlWriter buffers output; the using
        // declarations dispose the writer and stream only after the returned string is built.
        xml.Flush();

        return Encoding.UTF8.GetString(ms.ToArray());
    }
}
