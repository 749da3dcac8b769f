/*
 * Writes a one-line main.prg into the folder, then drives a project through creation, adding the
 * file, making it main, excluding and re-including it, building an exe, a syntax check and
 * removal, printing a line after each step. Both services share the one engine, which is disposed
 * when the try block ends. Any exception stops the sequence and gives exit code 1.
 */
using FoxEngine.Core.Models;
using FoxEngine.Core.Services;
using FoxEngine.Core.VfpEngine;

// One engine for a project's files, its build and a syntax check, in a folder given as argument.
var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "demo");
Directory.CreateDirectory(folder);
var project = Path.Combine(folder, "demo.pjx");
var main = Path.Combine(folder, "main.prg");
// The file exists before AddFile runs, and each run overwrites it.
File.WriteAllText(main, "? \"Hello from FoxEngine\"\n");

try
{
    using var engine = new VfpEngineService();
    var projects = new ProjectService(engine);
    var builds = new BuildService(engine);

    projects.Create(folder, "demo");
    Console.WriteLine($"Created {project}");
    projects.AddFile(project, main);
    Console.WriteLine("Added main.prg");
    projects.SetMain(project, main);
    Console.WriteLine("Set main.prg as main");
    projects.ExcludeFile(project, "main.prg", true);
    projects.ExcludeFile(project, "main.prg", false);
    Console.WriteLine("Excluded and included main.prg");
    builds.Build(project, Path.Combine(folder, "demo.exe"), BuildTarget.Exe);
    Console.WriteLine("Built demo.exe");
    // A null result from CheckForErrors prints as "no errors".
    Console.WriteLine("Syntax check: " + (builds.CheckForErrors(project) ?? "no errors"));
    projects.RemoveFile(project, "main.prg");
    Console.WriteLine("Removed main.prg");
}
catch (Exception ex)
{
    Console.WriteLine($"Stopped: {ex.Message}");
    return 1;
}
return 0;
