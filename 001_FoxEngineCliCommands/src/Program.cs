using System.CommandLine;
using FoxEngine.Cli.Commands;

var rootCommand = new RootCommand("foxengine");
rootCommand.AddCommand(TableCommand.Build());
return await rootCommand.InvokeAsync(args);
