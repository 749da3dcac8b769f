// A plain stand-in for the Visual FoxPro 9 automation server (ProgId VisualFoxpro.Application),
// which is a whole engine and host program that is not on this machine and is not rebuilt here.
// It keeps memory variables, evaluates literals and variables, and takes the commands that only set
// VFP up or shut it down. It runs no FoxPro code: any other command or expression (EXECSCRIPT, USE,
// SELECT, CREATE PROJECT, TYPE(), ...) raises a COMException that names it. It has no window.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace VisualFoxPro;

public class Application
{
    private static readonly Regex Name = new(@"^[A-Za-z_]\w*$");
    private static readonly Regex Store = new(@"^STORE\s+(.+)\s+TO\s+([\w\s,]+)$", RegexOptions.IgnoreCase);
    private static readonly Regex Assign = new(@"^([A-Za-z_]\w*)\s*=\s*(.+)$");
    private static readonly Regex Declare = new(@"^(PUBLIC|RELEASE)\s+([\w\s,]+)$", RegexOptions.IgnoreCase);
    private static readonly Regex SetUp = new(
        @"^(SYS\(\s*2335\s*,.*\)|SET\s+SAFETY\b.*|ON\s+ERROR\b.*|CLEAR\s+ALL|CLOSE\s+(DATABASES|TABLES)\s+ALL|QUIT)$",
        RegexOptions.IgnoreCase);

    private readonly Dictionary<string, object> _variables = new(StringComparer.OrdinalIgnoreCase);

    public bool Visible { get; set; }

    public int hWnd => 0;

    public void SetVar(string name, object value) => _variables[name] = value;

    public void DoCmd(string command)
    {
        var text = command.Trim();
        Match match;
        if (SetUp.IsMatch(text))
            return;
        if ((match = Declare.Match(text)).Success)
        {
            foreach (var name in Names(match.Groups[2].Value))
            {
                if (match.Groups[1].Value.Equals("RELEASE", StringComparison.OrdinalIgnoreCase))
                    _variables.Remove(name);
                else if (!_variables.ContainsKey(name))
                    _variables[name] = false;
            }
        }
        else if ((match = Store.Match(text)).Success)
        {
            var value = Eval(match.Groups[1].Value);
            foreach (var name in Names(match.Groups[2].Value))
                _variables[name] = value;
        }
        else if ((match = Assign.Match(text)).Success)
            _variables[match.Groups[1].Value] = Eval(match.Groups[2].Value);
        else
            throw NoFoxPro("command", text);
    }

    public object Eval(string expression)
    {
        var text = expression.Trim();
        if (text.Length >= 2 && Literal(text[0]) is char close && text[text.Length - 1] == close
            && text.IndexOf(close, 1) == text.Length - 1)
            return text.Substring(1, text.Length - 2);
        switch (text.ToUpperInvariant())
        {
            case ".T.": return true;
            case ".F.": return false;
            case ".NULL.": return DBNull.Value;
        }
        if (int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole))
            return whole;
        if (double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
            return number;
        if (Name.IsMatch(text))
            return _variables.TryGetValue(text, out var value)
                ? value
                : throw new COMException($"Variable '{text.ToUpperInvariant()}' is not found.");
        throw NoFoxPro("expression", text);
    }

    private static char? Literal(char open) => open switch
    {
        '\'' => '\'',
        '"' => '"',
        '[' => ']',
        _ => null,
    };

    private static IEnumerable<string> Names(string list) =>
        list.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0);

    private static COMException NoFoxPro(string kind, string text) =>
        new($"The VFP stand-in runs no FoxPro code, so it cannot run the {kind}: {text}");
}
