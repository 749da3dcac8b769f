/*
 * Lists the four outcomes a test can have: passed, failed, skipped, error.
 */
namespace FoxUnitRunner.Core.Results;

public enum TestStatus
{
    Passed,
    Failed,
    Skipped,
    Error,
}
