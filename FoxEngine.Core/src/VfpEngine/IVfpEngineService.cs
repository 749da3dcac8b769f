namespace FoxEngine.Core.VfpEngine;

/// <summary>
/// Abstraction over the Visual FoxPro COM API.
/// </summary>
public interface IVfpEngineService : IDisposable
{
    /// <summary>
    /// Execute a VFP command.
    /// </summary>
    void DoCmd(string command);

    /// <summary>
    /// Evaluate a VFP expression and return the result as an object.
    /// </summary>
    object Eval(string expression);

    /// <summary>
    /// Set a memory variable in the VFP process.
    /// </summary>
    void SetVar(string name, object value);

    /// <summary>
    /// Quit the VFP engine.
    /// </summary>
    void Quit();

    /// <summary>
    /// Returns whether a VFP error occurred during the last operation.
    /// </summary>
    bool GetVfpErrorState();

    /// <summary>
    /// Returns the message from the last VFP error, or null if no error occurred.
    /// </summary>
    string? GetVfpErrorMessage();

    /// <summary>
    /// Install an on-error handler in VFP that captures errors instead of showing dialogs.
    /// </summary>
    void SetupVfpErrorHandler();

    /// <summary>
    /// Clear the VFP on-error handler installed by SetupVfpErrorHandler.
    /// </summary>
    void ClearVfpErrorHandler();

    /// <summary>
    /// Open a VFP project file. The project remains open in VFP until
    /// CloseProject is called.
    /// </summary>
    void OpenProject(string projectPath);

    /// <summary>
    /// Close the currently open VFP project.
    /// </summary>
    void CloseProject();

    /// <summary>
    /// Executes a multi-line VFP script through the response variable pattern.
    /// The script must store its response to gcFoxResult and gnFoxCount VFP variables.
    /// </summary>
    (string result, int count) ExecuteScript(string script);

    /// <summary>
    /// Returns the COM ProgID used by this implementation.
    /// </summary>
    string ProgId { get; }
}
