using System.CommandLine;
using System.Diagnostics;
using System.Globalization;
using FoxEngine.Core.Models;
using FoxEngine.Core.VfpEngine;

namespace FoxEngine.Cli.Commands;

/// <summary>
/// The engine service this class creates is usable only on Windows, so the command carries that
/// platform constraint.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class EvalCommand
{
    /// <summary>
    /// Builds the "eval" command: evaluates one VFP expression in the engine, prints exactly one
    /// JSON response and exits with code 2 on any exception.
    /// </summary>
    public static Command Build()
    {
        var exprOption = new Option<string>("--expr", "VFP expression to evaluate (e.g. DATE())") { IsRequired = true };
        var cmd = new Command("eval", "Evaluate a VFP expression");
        cmd.AddOption(exprOption);
        cmd.SetHandler((string expr) =>
        {
            // Only the Eval call is timed, not the engine's start.
            var sw = new Stopwatch();
            try
            {
                using var engine = new VfpEngineService();
                sw.Start();
                var value = engine.Eval(expr);
                sw.Stop();
                var (result, type) = Describe(value);
                Console.WriteLine(FoxResponse.EvalSuccess(expr, result, type, sw.ElapsedMilliseconds).ToJson());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.WriteLine(FoxResponse.EvalError(expr, ex.Message, sw.ElapsedMilliseconds).ToJson());
                Environment.Exit(2);
            }
        }, exprOption);
        return cmd;
    }

    /// <summary>
    /// The value as text, in the form the Bridge's eval_expression uses, and VFP's one-letter type
    /// of the value that came back.
    /// </summary>
    private static (string Result, string Type) Describe(object? value) => value switch
    {
        null or DBNull => ("null", "X"),
        string s => (s, "C"),
        bool b => (b ? "true" : "false", "L"),
        DateTime d => (d.ToString(CultureInfo.InvariantCulture), d.TimeOfDay == TimeSpan.Zero ? "D" : "T"),
        decimal m => (m.ToString(CultureInfo.InvariantCulture), "Y"),
        _ => (Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture), "N"),
    };
}
