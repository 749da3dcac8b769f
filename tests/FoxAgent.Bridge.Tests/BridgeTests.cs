/*
 * Tests of FoxAgentBridge that hand it a FakeVfp as the application and run a TestBroker on the
 * broker pipe. Most tests call Connect, send request lines to the bridge's inspection pipe through
 * broker.Request, and compare the exact JSON replies and the commands FakeVfp recorded. FakeVfp
 * answers Eval only for keys a test put in Values, so a missing key makes the bridge fail. Each
 * connected test ends with Disconnect, which stops the inspection pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

// Every test that connects uses the one broker pipe name, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FoxAgent.Bridge.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// The exact reply the bridge gives for a plain success.
        /// </summary>
        private const string Ok = "{\"ok\":true}";
        /// <summary>
        /// The folder beside the test binaries; HelloTool.prg in it supplies the scanned "hello"
        /// tool.
        /// </summary>
        private static readonly string ToolsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
        /// <summary>
        /// xUnit creates a new class instance per test, so each test starts with empty Commands and
        /// Values.
        /// </summary>
        private readonly FakeVfp _vfp = new FakeVfp();

        /// <summary>
        /// Needs a TestBroker already listening, and asserts that it accepted the registration. The
        /// instance id "vfp-1" is what each test later passes to Disconnect.
        /// </summary>
        private FoxAgentBridge Connect()
        {
            FoxAgentBridge bridge = new FoxAgentBridge();
            bridge.SetInstance(_vfp);
            bridge.SetToolsFolder(ToolsFolder);
            Assert.Equal(Ok, bridge.Connect("vfp-1", "Orders", 2));
            return bridge;
        }

        [Fact]
        public void SetInstance_ThenGetVersion()
        {
            FoxAgentBridge bridge = new FoxAgentBridge();

            Assert.Equal(Ok, bridge.SetInstance(_vfp));
            // GetVersion answers after SetInstance alone, with no broker or connection.
            Assert.Equal("{\"ok\":true,\"version\":\"1.7.8\"}", bridge.GetVersion());
        }

        [Fact]
        public void Connect_RegistersItsInspectionPipe_AndDisconnect_SendsAHeartbeatAndStopsServing()
        {
            using (TestBroker broker = new TestBroker("{\"Success\":true}"))
            {
                FoxAgentBridge bridge = Connect();

                // The register line is the first envelope. The inspection pipe name has a varying
                // suffix, so only its prefix is checked.
                string register = broker.Envelopes[0];
                Assert.StartsWith("{\"Type\":\"register\",\"Payload\":{\"InstanceId\":\"vfp-1\",\"Application\":\"Orders\"", register);
                Assert.Contains("\"InspectionPipe\":\"foxagent-inspect-", register);
                Assert.EndsWith("\"Role\":2}}", register);
                // Shows the inspection pipe is being served once Connect returns.
                Assert.StartsWith("{\"ok\":true", broker.Request("{\"Type\":\"get_registered_tools\"}"));

                Assert.Equal(Ok, bridge.Disconnect("vfp-1"));
                // Disconnect sends a heartbeat as the second envelope.
                Assert.Equal("{\"Type\":\"heartbeat\",\"Payload\":{\"InstanceId\":\"vfp-1\"}}", broker.Envelopes[1]);
                // With the pipe no longer served, Request fails either on connecting or after its
                // retries.
                Assert.ThrowsAny<Exception>(() => broker.Request("{\"Type\":\"get_tools\"}"));
            }
        }

        [Fact]
        public void Connect_WhenTheBrokerRefusesOrIsAbsent_ReturnsTheError()
        {
            // The broker's Message becomes the bridge's error text unchanged.
            using (new TestBroker("{\"Success\":false,\"Message\":\"Instance limit reached\"}"))
                Assert.Equal("{\"ok\":false,\"error\":\"Instance limit reached\"}", new FoxAgentBridge().Connect("vfp-1", "Orders", 2));

            // The broker has been disposed, so nothing listens; only the error shape is checked,
            // not its text.
            Assert.StartsWith("{\"ok\":false,\"error\":", new FoxAgentBridge().Connect("vfp-1", "Orders", 2));
        }

        [Fact]
        public void Tools_ScannedAndRegistered_AreListed()
        {
            using (TestBroker broker = new TestBroker("{\"Success\":true}"))
            {
                FoxAgentBridge bridge = Connect();
                // RegisterTool reads the name, description, class and parameters from FakeTool's
                // properties.
                Assert.Equal("{\"ok\":true,\"toolName\":\"sum\"}", bridge.RegisterTool(new FakeTool()));

                // The scanned "hello" comes before the registered "sum", and each parameter keeps
                // its type and Required flag.
                Assert.Equal("{\"ok\":true,\"data\":{\"tools\":["
                    + "{\"name\":\"hello\",\"description\":\"Greets someone a number of times\",\"parameters\":["
                    + "{\"name\":\"name\",\"type\":\"string\",\"description\":\"Who to greet\",\"required\":true},"
                    + "{\"name\":\"times\",\"type\":\"number\",\"description\":\"How many greetings\",\"required\":false}]},"
                    + "{\"name\":\"sum\",\"description\":\"Adds two numbers\",\"parameters\":["
                    + "{\"name\":\"a\",\"type\":\"number\",\"description\":\"First addend\",\"required\":true}]}]}}",
                    broker.Request("{\"Type\":\"get_tools\"}"));
                // The count includes both the scanned and the registered tool.
                Assert.StartsWith("{\"ok\":true,\"data\":{\"count\":2,\"tools\":[{\"toolName\":\"hello\"",
                    broker.Request("{\"Type\":\"get_registered_tools\"}"));
                bridge.Disconnect("vfp-1");
            }
        }

        [Fact]
        public void ExecuteTool_CreatesTheToolClassWithTypedParameters_AndReturnsItsResult()
        {
            // Values are keyed by the exact expression text the bridge evaluates, so these four
            // keys must match the fields it reads from the tool's result object.
            _vfp.Values["__fag_result.Success"] = true;
            _vfp.Values["__fag_result.Message"] = "Hello, Ann! Hello, Ann! ";
            _vfp.Values["__fag_result.Error"] = "";
            _vfp.Values["__fag_result.Data"] = null;
            using (TestBroker broker = new TestBroker("{\"Success\":true}"))
            {
                FoxAgentBridge bridge = Connect();

                // A null Data becomes JSON null, and the string and number params arrive as a
                // string and a number.
                Assert.Equal("{\"ok\":true,\"data\":{\"success\":true,\"message\":\"Hello, Ann! Hello, Ann! \",\"data\":null,\"error\":\"\"}}",
                    broker.Request("{\"Type\":\"execute_tool\",\"ToolName\":\"hello\",\"Params\":{\"name\":\"Ann\",\"times\":2}}"));
                string prg = Path.Combine(ToolsFolder, "HelloTool.prg");
                // The tool's .prg is compiled and added to the procedure path before the object is
                // created.
                Assert.Contains("COMPILE '" + prg + "'", _vfp.Commands);
                Assert.Contains("SET PROCEDURE TO '" + prg + "' ADDITIVE", _vfp.Commands);
                // A string param is single-quoted, while a number param is written bare.
                Assert.Contains("= ADDPROPERTY(__fag_params, 'name', 'Ann')", _vfp.Commands);
                Assert.Contains("= ADDPROPERTY(__fag_params, 'times', 2)", _vfp.Commands);
                Assert.Contains("__fag_toolobj = CREATEOBJECT('HelloTool')", _vfp.Commands);
                // An unknown tool name is answered with an error, even with no Params given.
                Assert.Equal("{\"ok\":false,\"error\":\"tool not found: nope\"}",
                    broker.Request("{\"Type\":\"execute_tool\",\"ToolName\":\"nope\"}"));
                bridge.Disconnect("vfp-1");
            }
        }

        [Fact]
        public void SetVariable_StoresTheValue_AndEvalExpression_FormatsItByType()
        {
            // The VARTYPE answer decides the formatting: type N with 2.5 gives the text "2.5".
            _vfp.Values["VARTYPE(__fag_eval)"] = "N";
            _vfp.Values["__fag_eval"] = 2.5;
            using (TestBroker broker = new TestBroker("{\"Success\":true}"))
            {
                FoxAgentBridge bridge = Connect();

                broker.Request("{\"Type\":\"set_variable\",\"VarName\":\"cName\",\"Value\":\"O'Hara\"}");
                broker.Request("{\"Type\":\"set_variable\",\"VarName\":\"nQty\",\"Value\":\"5\",\"ValueType\":\"number\"}");
                // A single quote inside the value is doubled so the single-quoted literal stays
                // whole.
                Assert.Contains("STORE 'O''Hara' TO cName", _vfp.Commands);
                // With ValueType "number", the value is stored unquoted.
                Assert.Contains("STORE 5 TO nQty", _vfp.Commands);
                broker.Request("{\"Type\":\"set_variable\",\"VarName\":\"cNote\",\"Value\":\"Zoë said \\\"hi\\\"\"}");
                // Non-ASCII letters and double quotes pass through unchanged inside the single
                // quotes.
                Assert.Contains("STORE 'Zoë said \"hi\"' TO cNote", _vfp.Commands);
                // FakeVfp has no key "nTotal", so the reply must come from the values set for
                // __fag_eval.
                Assert.Equal("{\"ok\":true,\"data\":{\"result\":\"2.5\",\"type\":\"N\"}}",
                    broker.Request("{\"Type\":\"eval_expression\",\"Expression\":\"nTotal\"}"));
                bridge.Disconnect("vfp-1");
            }
        }

        [Fact]
        public void Replies_WithALineBreakInTheirText_StayOneLineOfJson()
        {
            using (TestBroker broker = new TestBroker("{\"Success\":true}"))
            {
                FoxAgentBridge bridge = Connect();

                // The fake VFP knows no SET('Safety'), so the error carries the exception's stack trace.
                IDictionary<string, object> reply = (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                    broker.Request("{\"Type\":\"get_variables\"}"));
                Assert.Equal(false, reply["ok"]);
                // The newline sits inside the parsed string, so it was escaped within the one
                // reply line that Request read.
                Assert.Contains("\n", (string)reply["error"]);
                bridge.Disconnect("vfp-1");
            }
        }

        [Fact]
        public void GetCursorData_PutsBackTheApplicationsFilterAndRecord_AlsoWhenAReadFails()
        {
            // These answers let the bridge save the table's filter and record number, read one
            // field, and test EOF.
            _vfp.Values["USED('orders')"] = true;
            _vfp.Values["RECNO('orders')"] = 3;
            _vfp.Values["FILTER('orders')"] = "status='open'";
            _vfp.Values["AFIELDS(__fag_flds, 'orders')"] = 1;
            _vfp.Values["__fag_flds[1,1]"] = "QTY";
            _vfp.Values["__fag_flds[1,2]"] = "N";
            _vfp.Values["orders.QTY"] = 5;
            _vfp.Values["EOF('orders')"] = false;
            // The application's own filter and record are put back last.
            string[] restore = { "SET FILTER TO status='open' IN orders", "GO 3 IN orders" };
            using (TestBroker broker = new TestBroker("{\"Success\":true}"))
            {
                FoxAgentBridge bridge = Connect();
                string request = "{\"Type\":\"get_cursor_data\",\"Alias\":\"orders\",\"Filter\":\"qty > 1\",\"MaxRows\":2}";

                // EOF stays false and FakeVfp never moves the record, so MaxRows 2 stops the walk
                // with the same row twice.
                Assert.Equal("{\"ok\":true,\"data\":{\"alias\":\"orders\",\"rows\":[{\"QTY\":5},{\"QTY\":5}],\"count\":2}}",
                    broker.Request(request));
                // The sequence is the request's filter, GO TOP, one SKIP per row read, then the
                // restore.
                Assert.Equal(new[] { "SET FILTER TO qty > 1 IN orders", "GO TOP IN orders", "SKIP IN orders", "SKIP IN orders" }
                    .Concat(restore), _vfp.Commands);

                _vfp.Commands.Clear();
                // Without the EOF key, the first EOF read throws partway through the walk.
                _vfp.Values.Remove("EOF('orders')");
                Assert.StartsWith("{\"ok\":false,\"error\":\"get_cursor_data error:", broker.Request(request));
                // Skip(2) passes over the SET FILTER and GO TOP issued before the failure; the
                // restore still follows.
                Assert.Equal(restore, _vfp.Commands.Skip(2));
                bridge.Disconnect("vfp-1");
            }
        }

        [Fact]
        public void Requests_MissingARequiredField_OrOfUnknownType_AreRefused()
        {
            using (TestBroker broker = new TestBroker("{\"Success\":true}"))
            {
                FoxAgentBridge bridge = Connect();

                Assert.Equal("{\"ok\":false,\"error\":\"Alias is required\"}", broker.Request("{\"Type\":\"get_cursor_data\"}"));
                Assert.Equal("{\"ok\":false,\"error\":\"VarName is required\"}", broker.Request("{\"Type\":\"set_variable\"}"));
                Assert.Equal("{\"ok\":false,\"error\":\"tablePath is required\"}", broker.Request("{\"Type\":\"describe_table\"}"));
                Assert.Equal("{\"ok\":false,\"error\":\"expression is required\"}", broker.Request("{\"Type\":\"eval_vfp\"}"));
                Assert.Equal("{\"ok\":false,\"error\":\"unknown type: bogus\"}", broker.Request("{\"Type\":\"bogus\"}"));
                // No recorded commands shows each request was refused before anything reached VFP.
                Assert.Empty(_vfp.Commands);
                bridge.Disconnect("vfp-1");
            }
        }

        [Fact]
        public void ListTables_RunsTheFoxengineThatTheSettingNames_AndAddsPaths()
        {
            // A unique temp folder holds a shell script named foxengine. It writes its arguments
            // to "<script>.args" and prints one JSON line whose message is 200000 characters long,
            // so the bridge must read all of that output.
            string folder = Path.Combine(Path.GetTempPath(), "bridge-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string script = Path.Combine(folder, "foxengine");
            // Its message is larger than a pipe's buffer.
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n"
                + "printf '{\"status\":\"success\",\"command\":\"table list\",\"message\":\"%s\",\"data\":[\"a.dbf\",\"b.dbf\"]}\\n' "
                + "\"$(head -c 200000 /dev/zero | tr '\\0' x)\"\n");
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            // The bridge finds the program through this variable, not through a fixed path.
            Environment.SetEnvironmentVariable("FOXAGENT_FOXENGINE_PATH", script);
            try
            {
                using (TestBroker broker = new TestBroker("{\"Success\":true}"))
                {
                    FoxAgentBridge bridge = Connect();

                    // Each path is the requested directory joined with a name the program listed.
                    Assert.Equal("{\"ok\":true,\"data\":{\"tables\":[{\"name\":\"a.dbf\",\"path\":\"/data/a.dbf\"},"
                        + "{\"name\":\"b.dbf\",\"path\":\"/data/b.dbf\"}],\"count\":2}}",
                        broker.Request("{\"Type\":\"list_tables\",\"directory\":\"/data\"}"));
                    // The bridge passes the directory as --path after "table list".
                    Assert.Equal("table list --path /data\n", File.ReadAllText(script + ".args"));
                    bridge.Disconnect("vfp-1");
                }
            }
            finally
            {
                // The variable is cleared even if an assertion fails, so later tests are not
                // pointed at the script.
                Environment.SetEnvironmentVariable("FOXAGENT_FOXENGINE_PATH", null);
            }
        }
    }
}
