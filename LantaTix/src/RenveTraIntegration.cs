using System.Collections.Generic;
using System.Windows;
using ServiceLib.Common;

namespace LantaTix;

public static class RenveTraIntegration
{
    private static LocalHttpServer? _server;

    public static StartupResult? Run()
    {
        Hooks.RegisterToServiceLib();
        var auth = LoginWindow.ShowLogin();
        // A null login result ends startup before any server is created, so callers must handle a
        // null StartupResult.
        if (auth is null) return null;

        _server = new LocalHttpServer();
        // When the server cannot start, startup still goes on and the links below are still built
        // for port 9527, but nothing will answer them.
        if (!_server.Start(auth))
        {
            Logging.SaveLog("RenveTra: the local subscription server could not listen on 127.0.0.1:9527; subscription updates will fail");
            // Clearing the field after disposal leaves Shutdown with nothing to dispose later.
            _server.Dispose();
            _server = null;
        }

        // One entry per package, in package order, so list position matches the index in each
        // link.
        var subs = new List<SubInfo>();
        // The package index i is used in both the link path and the fallback name, so package 2
        // with no name gives "RenveTra pkg 2" and /sub/2?type=ralraria.
        for (int i = 0; i < auth.Packages.Count; i++)
        {
            var pkg = auth.Packages[i];
            subs.Add(new SubInfo
            {
                Name = string.IsNullOrEmpty(pkg.Name) ? $"RenveTra pkg {i}" : pkg.Name,
                RalraRiaUrl = $"http://127.0.0.1:9527/sub/{i}?type=ralraria",
                ClashUrl = $"http://127.0.0.1:9527/sub/{i}?type=clash-meta",
                NodeCount = pkg.NodeCount,
                TrafficGB = pkg.TrafficGB,
                UsageGB = pkg.UsageGB
            });
        }

        return new StartupResult
        {
            UserName = auth.Name,
            Email = auth.Email,
            Subscriptions = subs,
            CachedData = auth
        };
    }

    /// <summary>
    /// Does nothing if Run never started a server, returned early or lost its server; repeated
    /// calls also do nothing after the first.
    /// </summary>
    public static void Shutdown()
    {
        _server?.Dispose();
        _server = null;
    }
}

public class StartupResult
{
    public string UserName { get; set; } = "";
    public string Email { get; set; } = "";
    public List<SubInfo> Subscriptions { get; set; } = new();
    /// <summary>
    /// Run stores the whole login result here, not only the fields copied above.
    /// </summary>
    public CachedData CachedData { get; set; } = new();
}

public class SubInfo
{
    public string Name { get; set; } = "";
    public string RalraRiaUrl { get; set; } = "";
    public string ClashUrl { get; set; } = "";
    /// <summary>
    /// These three values are copied from the package unchanged.
    /// </summary>
    public int NodeCount { get; set; }
    public double TrafficGB { get; set; }
    public double UsageGB { get; set; }
}
