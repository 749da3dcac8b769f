using System.Collections.Generic;

namespace FoxAgent.Bridge.Tests
{
    // Test double of the VFP application handed to SetInstance: records commands, answers Eval
    // from what a test sets.
    public class FakeVfp
    {
        public readonly List<string> Commands = new List<string>();
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public void DoCmd(string command) { Commands.Add(command); }

        public object Eval(string expression) { return Values[expression]; }
    }

    // A tool object as VFP hands it to RegisterTool.
    public class FakeTool
    {
        public string ToolName { get { return "sum"; } }
        public string ToolDescription { get { return "Adds two numbers"; } }
        public string Class { get { return "SumTool"; } }
        public FakeParams ToolParameters { get { return new FakeParams(); } }
    }

    public class FakeParams
    {
        public int Count { get { return 1; } }
        public FakeParam Item(int index) { return new FakeParam(); }
    }

    public class FakeParam
    {
        public string Name { get { return "a"; } }
        public string Type { get { return "number"; } }
        public string Description { get { return "First addend"; } }
        public bool Required { get { return true; } }
    }
}
