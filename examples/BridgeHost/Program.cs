using System;
using FoxAgent.Bridge;

namespace BridgeHost
{
    // Does Visual FoxPro's part for FoxAgent.Bridge and no more: creates it, hands it the
    // application (the VFP stand-in here), points it at a tools folder and connects to the broker.
    // It serves until its standard input closes, then disconnects.
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string toolsFolder = args.Length > 0 ? args[0] : "tools";
            string instanceId = args.Length > 1 ? args[1] : "bridgehost";

            FoxAgentBridge bridge = new FoxAgentBridge();
            Console.WriteLine("SetInstance: " + bridge.SetInstance(new VisualFoxPro.Application()));
            Console.WriteLine("SetToolsFolder: " + bridge.SetToolsFolder(toolsFolder));
            Console.WriteLine("Connect: " + bridge.Connect(instanceId, "BridgeHost", 1));

            while (Console.ReadLine() != null) { }

            Console.WriteLine("Disconnect: " + bridge.Disconnect(instanceId));
        }
    }
}
