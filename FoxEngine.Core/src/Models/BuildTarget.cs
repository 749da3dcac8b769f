namespace FoxEngine.Core.Models;

/// <summary>
/// Build output format for a VFP project.
/// </summary>
public enum BuildTarget
{
    /// <summary>
    /// Values start at 2, so default(BuildTarget) matches no member.
    /// </summary>
    App = 2,
    Exe = 3,
    Dll = 4
}
