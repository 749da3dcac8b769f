/*
 * One VfpApplication serves both discovery and running and is disposed after reporting. Results go
 * to the console and to results.json and results.xml in the current directory. Any exception gives
 * exit code 1.
 */
using FoxUnitRunner.Core.Discovery;
using FoxUnitRunner.Core.Execution;
using FoxUnitRunner.Core.Results;
using FoxUnitRunner.Core.VfpEngine;

// Discovers the tests of a .prg given as argument, runs each, and reports them three ways.
var prg = args.Length > 0 ? args[0] : "CalculatorTests.prg";

try
{
    using var vfp = new VfpApplication();
    var tests = new TestDiscoverer(vfp).Discover(prg);
    Console.WriteLine($"Discovered {tests.Count} test(s) in {prg}");

    var runner = new TestRunner(vfp);
    // ToList runs every test here, once, before any reporter sees the results.
    var results = tests.Select(test => runner.Run(test)).ToList();

    new ConsoleReporter().Write(results);
    File.WriteAllText("results.json", new JsonReporter().Serialize(results));
    File.WriteAllText("results.xml", new JUnitReporter().Serialize(results));
    Console.WriteLine("Wrote results.json and results.xml");
}
catch (Exception ex)
{
    Console.WriteLine($"Stopped: {ex.Message}");
    return 1;
}
return 0;
