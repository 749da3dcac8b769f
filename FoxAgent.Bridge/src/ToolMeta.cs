using System.Collections.Generic;

namespace FoxAgent.Bridge
{
    // Metadata of a UDT tool, from RegisterTool or from a scanned .prg file
    internal class ToolMeta
    {
        public string Name;
        public string Description;
        public string PrgPath;
        public string ClassName;
        public List<ToolParam> Parameters = new List<ToolParam>();
    }
}
