// Runs the RenveTra sign-in stand-in: dotnet run --project stubs/RenveTraApi -- --port 8650 --accounts accounts.json
using System.Text.Json;
using RenveTraApi;

var port = 8650;
string? accounts = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port")
    {
        port = int.Parse(args[i + 1]);
    }
    else if (args[i] == "--accounts")
    {
        accounts = args[i + 1];
    }
}
if (accounts is null)
{
    Console.Error.WriteLine("usage: RenveTraApi --port 8650 --accounts accounts.json (see accounts.sample.json)");
    return 2;
}
var setup = JsonSerializer.Deserialize<ServerSetup>(File.ReadAllText(accounts), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
using var server = new RenveTraApiServer(port, setup);
Console.WriteLine($"RenveTra stand-in on {server.BaseUrl} with {setup.Accounts.Count} account(s); Ctrl+C ends it.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
return 0;
