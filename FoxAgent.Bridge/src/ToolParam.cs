namespace FoxAgent.Bridge
{
    // One parameter of a UDT tool (This.ToolParameters.AddParameter)
    internal class ToolParam
    {
        public string Name;
        public string ParamType;
        public string Description;
        public bool Required;
    }
}
