// Stand-in for velocore, ralraRia's Windows-only built-in proxy core, which cannot be had here.
// Usage: velocore -f <config>. It reads the INI config ralraRia writes, serves mixed SOCKS5/HTTP
// on mixed-listen (DIRECT, and socks5 proxies relayed through their server; other protocols cannot
// be spoken by the stand-in and fail to dial), routes by [Rule] and the mode, and answers the
// control protocol on the named pipe "ralraria-velo-<sha24 of the lower-cased config path>":
// frames of a 4-byte little-endian length plus UTF-8 JSON, {id,method,params} -> {id,ok,data,error},
// events {event,data}. Delays are measured by an HTTP GET of proxy-test-url through DIRECT and
// socks5 outbounds, by a TCP connect to the server for every other protocol.
using System.Security.Cryptography;
using System.Text;

namespace VeloStandIn;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var index = Array.IndexOf(args, "-f");
        if (index < 0 || index + 1 >= args.Length)
        {
            Log('E', "usage: velocore -f <config>");
            return 2;
        }
        var path = Path.GetFullPath(args[index + 1]);
        var core = new Core(path);
        Log('I', $"velocore stand-in starting, config {path}");
        if (!core.Load(File.ReadAllText(path), out var error))
        {
            Log('C', "config rejected: " + error);
            return 1;
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Log('I', "stopping: process exit");
        await core.StartListenerAsync();
        var pipe = "ralraria-velo-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant())))[..24];
        await new Control(core, pipe).RunAsync();
        return 0;
    }

    private static readonly object Gate = new();

    public static void Log(char level, string message)
    {
        lock (Gate)
        {
            Console.Out.WriteLine($"{level} {DateTime.Now:HH:mm:ss.fff} {message}");
            Console.Out.Flush();
        }
    }
}
