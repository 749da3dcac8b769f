using FoxUnitRunner.Core.VfpEngine;

namespace FoxEngine.Tests.FoxUnit;

/// <summary>
/// Test double of a running VFP: records what the runner and discoverer hand it, and answers Eval
/// from what a test sets.
/// </summary>
internal sealed class FakeVfpApplication : IVfpApplication
{
    public List<string> Commands { get; } = [];
    public Dictionary<string, object> Vars { get; } = new();
    public Dictionary<string, object> Answers { get; } = new();
    /// <summary>How long a command that runs EXECSCRIPT takes.</summary>
    public TimeSpan ScriptTime { get; set; }
    public bool Killed { get; private set; }

    public void DoCmd(string command)
    {
        Commands.Add(command);
        if (command.Contains("EXECSCRIPT")) Thread.Sleep(ScriptTime);
    }
    public object Eval(string expression) => Answers[expression];
    public void SetVar(string name, object value) => Vars[name] = value;
    public void Quit() { }
    public void ForceKill() => Killed = true;
    public void Dispose() { }
}
