using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace FoxUnitRunner.Core.VfpEngine;

[SupportedOSPlatform("windows")]
public sealed class VfpApplication : IVfpApplication
{
    /// <summary>
    /// ProgID used when neither the constructor argument nor the FOXUNIT_VFP_PROGID environment
    /// variable supplies one; an explicit argument always wins over the variable.
    /// </summary>
    public const string DefaultProgId = "VisualFoxpro.Application.a";

    private readonly string _progId;
    private object? _app;
    private bool _disposed;

    public string ProgId => _progId;

    private int _pid = -1;

    public VfpApplication(string? progId = null, bool headless = true)
    {
        _progId = progId
            ?? Environment.GetEnvironmentVariable("FOXUNIT_VFP_PROGID")
            ?? DefaultProgId;

        // Snapshot VFPA PIDs before creation so we can fall back to a diff if Late Bind
        // doesn't expose _vfp.ProcessID.
        var pidsBefore = GetVfpaPids();

        var type = Type.GetTypeFromProgID(_progId) ?? Type.GetType(_progId)
            ?? throw new InvalidOperationException($"COM server '{_progId}' is not registered. Ensure VFP Advanced (VFPA) is installed.");

        _app = Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("Failed to create VFP application instance.");

        // SYS(2335, 0) runs the server unattended; otherwise the main screen is made visible for
        // interactive debugging.
        if (headless)
        {
            ((dynamic)_app).DoCmd("SYS(2335, 0)");
        }
        else
        {
            ((dynamic)_app).DoCmd("_SCREEN.Visible = .T.");
        }

        // Best-effort PID resolution: VFPA's process name means it can't be pkilled by
        // name without taking out every other VFPA in the session. Try Late Bind first,
        // then fall back to a diff over a snapshot.
        try
        {
            _pid = Convert.ToInt32(((dynamic)_app).Eval("_VFP.ProcessID"));
        }
        catch
        {
            // keep -1
        }

        // Eval failed or returned a non-positive id, so take the first VFPA process that appeared
        // since the snapshot. If several appeared concurrently, the choice among them is
        // arbitrary; if none did, _pid stays -1 and only the by-name kill can reach the process.
        if (_pid <= 0)
        {
            var newPids = GetVfpaPids().Except(pidsBefore).ToArray();
            if (newPids.Length > 0)
            {
                _pid = newPids[0];
            }
        }
    }

    /// <summary>
    /// Snapshot of currently-running VFPA process IDs. Used for the best-effort
    /// PID resolution fallback described in the constructor.
    /// </summary>
    private static HashSet<int> GetVfpaPids()
    {
        return Process.GetProcessesByName("VFPA")
            .Select(p => { using (p) return p.Id; })
            .ToHashSet();
    }

    public void DoCmd(string command)
    {
        EnsureNotDisposed();
        ((dynamic)_app!).DoCmd(command);
    }

    public object? Eval(string expression)
    {
        EnsureNotDisposed();
        return ((dynamic)_app!).Eval(expression);
    }

    public void SetVar(string name, object value)
    {
        EnsureNotDisposed();
        ((dynamic)_app!).SetVar(name, value);
    }

    /// <summary>
    /// Marks the instance disposed first so any later DoCmd, Eval or SetVar throws, and Dispose
    /// becomes a no-op instead of sending QUIT to a killed process.
    /// </summary>
    public void ForceKill()
    {
        _disposed = true;
        KillProcess();
        if (_app != null)
        {
            // Release can throw once the server process is gone; the reference is dropped
            // regardless.
            try { Marshal.ReleaseComObject(_app); } catch { /* Already released or process killed */ }
            _app = null;
        }
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    public void Quit()
    {
        if (_app == null)
        {
            return;
        }

        try
        {
            // Defensive: clear any state the test left behind before quitting.
            // CLEAR ALL resets variables, datasets, environment. CLOSE DATABASES ALL
            // closes any open database containers.
            ((dynamic)_app).DoCmd("CLEAR ALL");
            ((dynamic)_app).DoCmd("CLOSE DATABASES ALL");

            ((dynamic)_app).DoCmd("QUIT");
        }
        catch (COMException)
        {
            // QUIT triggers a clean process exit, which can race with the reply.
            // The RPC call may fail with RPC_E_SERVERFAULT (0x80010105) if VFP
            // exits before the response can be sent back.
        }
        finally
        {
            // Wait for the VFP process to fully exit before releasing our
            // COM reference. On Windows, holding a reference to a terminated
            // VFP COM server can cause subsequent CreateObject calls to fail.
            if (_pid > 0)
            {
                // Waits at most 1.5 seconds; a missing process makes GetProcessById throw, which
                // counts as already exited.
                try { using var proc = Process.GetProcessById(_pid); proc.WaitForExit(1500); }
                catch { /* already exited */ }
            }

            if (_app != null)
            {
                try { Marshal.ReleaseComObject(_app); } catch { /* already released */ }
                _app = null;
            }

            // Belt-and-braces: if QUIT didn't actually shut the process down (e.g. a custom
            // INIT that intercepts ON SHUTDOWN), kill the tracked PID and pkill any remaining
            // VFPA process. VFPA has no window so this is safe in headless runs. Without
            // this, the COM endpoint can get stuck and the next CreateObject fails.
            KillProcess();

            // Ensure all COM wrappers involving this VFP instance are collected
            // so the underlying COM server can fully release.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Quit deliberately skips EnsureNotDisposed, since _disposed is already true here and Quit
        // must still run.
        Quit();
    }

    /// <summary>
    /// Kills the tracked process, then every process named VFPA in the session, including ones this
    /// instance did not start.
    /// </summary>
    private void KillProcess()
    {
        if (_pid > 0)
        {
            try
            {
                using var proc = Process.GetProcessById(_pid);
                if (!proc.HasExited)
                {
                    proc.Kill(entireProcessTree: true);
                }
            }
            catch { /* Already exited */ }
            // Reset so a second call does not kill an unrelated process that later reuses the same
            // id.
            _pid = -1;
        }

        // Fallback: kill any VFPA process by name.
        // VFPA has no window, so this is safe in a headless runner.
        // This catches the case where _vfp.ProcessID wasn't available
        // or returned a stale PID.
        try
        {
            foreach (var proc in Process.GetProcessesByName("VFPA"))
            {
                using (proc)
                {
                    if (!proc.HasExited)
                    {
                        proc.Kill(entireProcessTree: true);
                    }
                }
            }
        }
        catch { /* Process enumeration failed — fine */ }
    }

    private void EnsureNotDisposed()
    {
        // Also guards against _app being null after Quit or ForceKill, which the null-forgiving
        // casts rely on.
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
