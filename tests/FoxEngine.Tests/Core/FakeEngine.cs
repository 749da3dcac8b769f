using FoxEngine.Core.VfpEngine;

namespace FoxEngine.Tests.Core;

/// <summary>
/// Test double of the VFP engine: records what the services hand it and answers what a test sets.
/// </summary>
internal sealed class FakeEngine : IVfpEngineService
{
    public Dictionary<string, object> Vars { get; } = new();
    public List<string> Calls { get; } = [];
    public List<string> Scripts { get; } = [];
    public (string result, int count) ScriptResult { get; set; } = ("", 0);

    /// <summary>A command containing this text puts the engine in the error state.</summary>
    public string? FailOn { get; set; }
    /// <summary>Runs on each command, as VFP's own work would.</summary>
    public Action<string> OnCommand { get; set; } = _ => { };
    private bool _error;

    public string ProgId => "fake";
    public void DoCmd(string command)
    {
        Calls.Add(command);
        OnCommand(command);
        if (FailOn != null && command.Contains(FailOn)) _error = true;
    }
    public void OpenProject(string projectPath) => DoCmd("<open " + projectPath + ">");
    public object Eval(string expression) => throw new NotSupportedException(expression);
    public void SetVar(string name, object value) => Vars[name] = value;
    public void Quit() { }
    public bool GetVfpErrorState() => _error;
    public string? GetVfpErrorMessage() => _error ? "File does not exist." : null;
    public void SetupVfpErrorHandler() => Calls.Add("<setup>");
    public void ClearVfpErrorHandler() { Calls.Add("<clear>"); _error = false; }
    public void CloseProject() => Calls.Add("<close>");
    public (string result, int count) ExecuteScript(string script)
    {
        Scripts.Add(script);
        return ScriptResult;
    }
    public void Dispose() { }
}
