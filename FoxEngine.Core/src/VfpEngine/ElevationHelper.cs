using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;

namespace FoxEngine.Core.VfpEngine;

/// <summary>
/// Helper for re-launching the current FoxEngine process with elevated privileges
/// using the Windows <c>runas</c> verb (triggers a UAC prompt).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ElevationHelper
{
    /// <summary>
    /// Relaunches the current process elevated and exits the current process.
    /// All original command-line arguments are forwarded.
    /// Exit code of the elevated process is propagated to the caller.
    /// 
    /// If the elevated process cannot be started (e.g. the UAC prompt is cancelled),
    /// a JSON error is written and the process exits with code 2.
    /// </summary>
    internal static void RelaunchAndExit()
    {
        // The file exists, though empty, before launch, so an existing file does not mean the
        // child wrote output.
        var captureFile = Path.GetTempFileName();
        // Environment.Exit skips finally blocks, so the exit waits until the finally has deleted the
        // capture file. It stays null where an exception propagates instead.
        int? exitCode = null;
        try
        {
            var exePath = Environment.ProcessPath
                ?? throw new InvalidOperationException("Cannot determine current executable path.");

            // Skip(1) drops the executable path, then --log-file is appended so the elevated run
            // writes its output to the capture file.
            var args = Environment.GetCommandLineArgs()
                .Skip(1)
                .Concat(["--log-file", captureFile]);

            var argString = string.Join(" ",
                args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a));

            // The runas verb only takes effect through the shell, so UseShellExecute must stay
            // true; that rules out redirecting the child's output, which is why the capture file
            // is used.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = argString,
                Verb = "runas",
                UseShellExecute = true
            };

            Process? proc;
            try
            {
                // A declined consent prompt surfaces here as an exception.
                proc = Process.Start(psi);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Elevation cancelled or failed: {ex.Message}");
                Console.WriteLine("{\"status\":\"error\",\"command\":\"foxengine\",\"message\":" +
                    "\"Elevation required. Approve the UAC prompt or run as administrator.\"}");
                exitCode = 2;
                return;
            }

            // Start returns null when no new process was started.
            if (proc == null)
            {
                exitCode = 2;
                return;
            }

            proc.WaitForExit();

            if (File.Exists(captureFile))
            {
                var captured = File.ReadAllText(captureFile, Encoding.UTF8);
                if (!string.IsNullOrEmpty(captured))
                {
                    Console.Write(captured);
                }
            }

            exitCode = proc.ExitCode;
        }
        finally
        {
            try { if (File.Exists(captureFile)) File.Delete(captureFile); }
            catch { /* ignore cleanup errors */ }
            if (exitCode is int code) Environment.Exit(code);
        }
    }
}
