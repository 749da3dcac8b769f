// Lets DOTNET_STARTUP_HOOKS load the VFP stand-in into a .NET program, so that the engine classes
// find VisualFoxPro.Application by its type name. The runtime looks for exactly this class name.
internal static class StartupHook
{
    public static void Initialize() { }
}
