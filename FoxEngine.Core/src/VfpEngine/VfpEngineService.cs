/*
 * Starts a Visual FoxPro COM automation server, runs commands, expressions and scripts in it, and
 * shuts it down. The constructor resolves the ProgId, creates the server and records the server's
 * process ID so Quit can wait for and kill that process. ExecuteScript wraps each script with
 * SetupVfpErrorHandler and ClearVfpErrorHandler, which use the public variables glError and
 * gcVfpError inside VFP to report script errors back as exceptions. Dispose runs Quit once, and
 * after that every member that calls EnsureNotDisposed throws ObjectDisposedException.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
#pragma warning disable CA1416

namespace FoxEngine.Core.VfpEngine;

/// <summary>
/// Manages the lifecycle of the Visual FoxPro COM automation server.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class VfpEngineService : IVfpEngineService, IDisposable
{
    /// <summary>The default Visual FoxPro 9.0 COM ProgId.</summary>
    public const string DefaultProgId = "VisualFoxpro.Application.a";

    private readonly string _progId;
    private dynamic? _app;
    private bool _disposed;

    public string ProgId => _progId;

    private int _pid = -1;

    /// <summary>
    /// Initializes the VFP engine, relaunching elevated if the COM server requires it.
    /// </summary>
    public VfpEngineService(string? progId = null)
    {
        // The ProgId is taken from the argument first, then the FOXENGINE_VFP_PROGID environment
        // variable, then DefaultProgId.
        _progId = progId
            ?? Environment.GetEnvironmentVariable("FOXENGINE_VFP_PROGID")
            ?? DefaultProgId;

        // Snapshot VFP processes before we start
        var vfpPidsBefore = GetVfpPids();

        try
        {
            // If no COM registration matches, the string is also tried as a .NET type name before
            // giving up.
            var progType = Type.GetTypeFromProgID(_progId) ?? Type.GetType(_progId)
                ?? throw new InvalidOperationException(
                    $"COM server '{_progId}' is not registered. Ensure Visual FoxPro 9.0 or VFP Advanced is installed.");

            _app = Activator.CreateInstance(progType)
                ?? throw new InvalidOperationException(
                    "Failed to create VFP application instance.");

            _app.DoCmd("SYS(2335, 0)");
            _app.DoCmd("SET SAFETY OFF");
            _app.Visible = false;
        }
        catch (Exception ex) when (IsElevationRequired(ex))
        {
            ElevationHelper.RelaunchAndExit();
            // Rethrows the original exception in case RelaunchAndExit returns instead of ending
            // the process.
            throw;
        }

        // Try to get the actual VFP process PID
        try { _pid = Convert.ToInt32(_app.Eval("_VFP.ProcessID")); }
        catch { }

        // Fallback: detect the newly started VFP process by diff
        if (_pid <= 0)
        {
            // Any VFP9 or VFPA process ID present now but not in the earlier snapshot is taken as
            // the new server; if several appeared, the first one is used, and if none appeared,
            // FirstOrDefault returns 0 and _pid stays -1.
            var vfpPidsAfter = GetVfpPids();
            var newPid = vfpPidsAfter.Except(vfpPidsBefore).FirstOrDefault();
            if (newPid > 0) _pid = newPid;
        }
    }

    public void SetupVfpErrorHandler()
    {
        _app!.DoCmd("PUBLIC gcVfpError, glError");
        _app.DoCmd("STORE .F. TO glError");
        _app.DoCmd("STORE '' TO gcVfpError");
        // ON ERROR holds one command, so a single handler script records both the flag and the message.
        _app.DoCmd("ON ERROR =EXECSCRIPT('glError = .T.' + CHR(13) + 'gcVfpError = MESSAGE()')");
    }

    public bool GetVfpErrorState()
    {
        try
        {
            var val = _app!.Eval("glError");
            // Any result that is not a boolean, such as a missing variable returned in another
            // form, counts as no error.
            return val is bool b && b;
        }
        catch { return false; }
    }

    public string GetVfpErrorMessage()
    {
        try { return _app!.Eval("gcVfpError")?.ToString() ?? string.Empty; }
        catch { return string.Empty; }
    }

    public void ClearVfpErrorHandler()
    {
        try
        {
            _app!.DoCmd("STORE .F. TO glError");
            _app.DoCmd("STORE '' TO gcVfpError");
            _app.DoCmd("ON ERROR");
        }
        catch { }
    }

    public void OpenProject(string projectPath)
    {
        // Pass the path through a COM variable so quotes in it cannot alter the command
        _app!.SetVar("__foxProject", projectPath);
        _app.DoCmd("MODIFY PROJECT (__foxProject) NOWAIT");
    }

    public void CloseProject()
    {
        try { _app!.DoCmd("_VFP.ActiveProject.Close()"); }
        catch { }
    }

    /// <summary>
    /// The script is expected to store its output in gcFoxResult and gnFoxCount; these start as an
    /// empty string and 0, so a script that sets neither returns ("", 0).
    /// </summary>
    public (string result, int count) ExecuteScript(string script)
    {
        EnsureNotDisposed();
        SetupVfpErrorHandler();

        _app!.DoCmd("PUBLIC gcFoxResult, gnFoxCount");
        _app.DoCmd("STORE '' TO gcFoxResult");
        _app.DoCmd("STORE 0 TO gnFoxCount");

        // Pass script through COM variables — avoids all string-escape issues
        _app.SetVar("__foxScript", script);
        _app.Eval("EXECSCRIPT(__foxScript)");

        // The error handler is cleared on both paths, so a failed script does not leave ON ERROR
        // pointing at the handler script.
        if (GetVfpErrorState())
        {
            var errMsg = GetVfpErrorMessage();
            ClearVfpErrorHandler();
            throw new InvalidOperationException($"VFP script error: {errMsg}");
        }

        ClearVfpErrorHandler();
        string result = _app.Eval("gcFoxResult")?.ToString() ?? "";
        // A null count is turned into 0 before conversion.
        int count = Convert.ToInt32(_app.Eval("gnFoxCount") ?? 0);

        // Releasing the variables is best effort; a failure here does not hide a result that was
        // already read.
        try { _app.DoCmd("RELEASE gcFoxResult, gnFoxCount, __foxScript"); }
        catch { }

        return (result, count);
    }

    public void DoCmd(string command)
    {
        EnsureNotDisposed();
        _app!.DoCmd(command);
    }

    public object? Eval(string expression)
    {
        EnsureNotDisposed();
        return _app!.Eval(expression);
    }

    public void SetVar(string name, object? value)
    {
        EnsureNotDisposed();
        _app!.SetVar(name, value);
    }

    public void Quit()
    {
        if (_app is null) return;
        try
        {
            // Resets ON ERROR first so the shutdown commands do not run through the handler script
            // that sets glError.
            _app.DoCmd("ON ERROR");
            _app.DoCmd("CLEAR ALL");
            _app.DoCmd("CLOSE DATABASES ALL");
            _app.DoCmd("QUIT");
        }
        catch (COMException)
        {
            // QUIT throws because the process exits.
        }
        finally
        {
            // Wait for graceful exit, then kill by known PID
            if (_pid > 0)
            {
                // Gives the server up to 1500 ms to exit after QUIT before it is killed.
                try { System.Diagnostics.Process.GetProcessById(_pid).WaitForExit(1500); }
                catch { }
            }

            if (_app is not null)
            {
                try { Marshal.ReleaseComObject(_app); }
                catch { }
                _app = null;
            }

            // Runs even after a clean exit, because KillProcess also ends processes that are
            // matched by name.
            KillProcess();

            // Forcing a collection and waiting for finalizers lets the runtime finalize any
            // remaining COM wrappers right away.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before Quit so a second Dispose call returns at once.
        _disposed = true;
        Quit();
    }

    private void KillProcess()
    {
        // Kill by known PID first
        if (_pid > 0)
        {
            try
            {
                var proc = System.Diagnostics.Process.GetProcessById(_pid);
                if (!proc.HasExited) proc.Kill(entireProcessTree: true);
            }
            catch { }
            // Resetting _pid means later calls skip the by-PID step and go straight to the by-name
            // kill.
            _pid = -1;
        }

        // Fallback: kill remaining VFP processes by name
        try
        {
            // Kills every running VFP9 and VFPA process, including ones this instance did not
            // start.
            foreach (var proc in System.Diagnostics.Process.GetProcessesByName("VFP9"))
                if (!proc.HasExited) proc.Kill(entireProcessTree: true);
        }
        catch { }

        try
        {
            foreach (var proc in System.Diagnostics.Process.GetProcessesByName("VFPA"))
                if (!proc.HasExited) proc.Kill(entireProcessTree: true);
        }
        catch { }
    }

    /// <summary>
    /// A failed lookup for one name adds no IDs for that name, so the other name is still checked.
    /// </summary>
    private static HashSet<int> GetVfpPids() =>
        new[] { "VFP9", "VFPA" }
            .SelectMany(name =>
            {
                try { return System.Diagnostics.Process.GetProcessesByName(name); }
                catch { return Array.Empty<System.Diagnostics.Process>(); }
            })
            .Select(p => p.Id)
            .ToHashSet();

    private void EnsureNotDisposed() =>
        ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Elevation is detected either from the COMException HResult or from that code appearing in
    /// the message text, with or without a 0x prefix.
    /// </summary>
    private static bool IsElevationRequired(Exception ex) =>
        ex is COMException ce && ce.HResult == unchecked((int)0x800702e4)
        || ex.Message.Contains("800702e4", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("0x800702E4", StringComparison.OrdinalIgnoreCase);
}
