namespace FoxUnitRunner.Core.VfpEngine;

/// <summary>
/// Minimal surface of a running VFP application instance.
/// Abstracts raw COM calls so the rest of the code can be tested without a real VFP install.
/// </summary>
public interface IVfpApplication : IDisposable
{
    /// <summary>Execute a VFP command string, e.g. DO PRG.PRG WITH ...</summary>
    void DoCmd(string command);

    /// <summary>Evaluate a VFP expression and return the result.</summary>
    object Eval(string expression);

    /// <summary>Assign a value to a VFP memory variable.</summary>
    void SetVar(string name, object value);

    /// <summary>Gracefully shut down VFP (sends Quit to the application object).</summary>
    void Quit();

    /// <summary>
    /// Attempt graceful Quit; falls back to killing the process if it does not exit.
    /// </summary>
    void ForceKill();
}
