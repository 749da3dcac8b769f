// A small working replacement for the FoxAgent broker, which is not here. It listens on the pipe
// "foxagent-broker" for one JSON line per connection: "register" records InstanceId -> InspectionPipe,
// "heartbeat" answers for a registered instance and fails for an unknown one. Every line typed on its
// standard input (such as {"Type":"get_tools"}) is forwarded to each registered instance's inspection
// pipe, and the reply line is printed.
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

const string BrokerPipe = "foxagent-broker";
var utf8 = new UTF8Encoding(false);
var instances = new ConcurrentDictionary<string, string>();

_ = Task.Run(async () =>
{
    while (true)
    {
        using var pipe = new NamedPipeServerStream(BrokerPipe, PipeDirection.InOut);
        await pipe.WaitForConnectionAsync();
        try
        {
            var reader = new StreamReader(pipe, utf8);
            var writer = new StreamWriter(pipe, utf8) { AutoFlush = true };
            await writer.WriteLineAsync(Answer(await reader.ReadLineAsync() ?? ""));
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            Console.Error.WriteLine("broker: " + ex.Message);
        }
    }
});

Console.WriteLine($"broker: listening on {BrokerPipe}; type a request line to forward it");
while (Console.ReadLine() is { } line)
{
    foreach (var (instanceId, inspectionPipe) in instances)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", inspectionPipe, PipeDirection.InOut);
            pipe.Connect(3000);
            var writer = new StreamWriter(pipe, utf8) { AutoFlush = true };
            writer.Write(line + "\n");
            Console.WriteLine($"{instanceId}: {new StreamReader(pipe, utf8).ReadLine()}");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            Console.WriteLine($"{instanceId}: unreachable on {inspectionPipe}: {ex.Message}");
        }
    }
}

string Answer(string envelope)
{
    using var doc = JsonDocument.Parse(envelope);
    var type = doc.RootElement.GetProperty("Type").GetString();
    var payload = doc.RootElement.GetProperty("Payload");
    var instanceId = payload.GetProperty("InstanceId").GetString() ?? "";
    switch (type)
    {
        case "register":
            instances[instanceId] = payload.GetProperty("InspectionPipe").GetString() ?? "";
            Console.WriteLine($"broker: registered {instanceId} ({payload.GetProperty("Application")}) on {instances[instanceId]}");
            return """{"Success":true}""";
        case "heartbeat" when instances.ContainsKey(instanceId):
            Console.WriteLine($"broker: heartbeat from {instanceId}");
            return """{"Success":true}""";
        case "heartbeat":
            return Failure($"Unknown instance: {instanceId}");
        default:
            return Failure($"Unknown envelope type: {type}");
    }
}

static string Failure(string message) =>
    JsonSerializer.Serialize(new Dictionary<string, object> { ["Success"] = false, ["Message"] = message });
