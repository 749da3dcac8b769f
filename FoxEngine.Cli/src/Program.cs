using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;
using FoxEngine.Cli.Commands;

var rootCommand = new RootCommand("foxengine");
rootCommand.AddCommand(TableCommand.Build());
rootCommand.AddCommand(EvalCommand.Build());

// The elevated relaunch passes --log-file and prints that file, so the output goes there instead.
var logFileOption = new Option<string?>("--log-file", "Write the output to this file instead of stdout");
rootCommand.AddGlobalOption(logFileOption);
var parseResult = new CommandLineBuilder(rootCommand).UseDefaults().Build().Parse(args);
if (parseResult.GetValueForOption(logFileOption) is { } logFile)
    Console.SetOut(new StreamWriter(logFile) { AutoFlush = true });
return await parseResult.InvokeAsync();
