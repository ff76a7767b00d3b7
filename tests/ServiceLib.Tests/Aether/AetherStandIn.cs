/*
 * Walks up from the test binaries to the folder holding the solution file and builds stubs/aether
 * in Debug when neither Debug nor Release output exists. It then copies the aether* files into the
 * bin folder for the aether core type, once per process. WriteKeys and ClearKeys create and delete
 * the known key files in the work and renewal folders, and Profile builds an unsaved Aether
 * ProfileItem with a random remark.
 */
using System.Diagnostics;
using ServiceLib.Aether;

namespace ServiceLib.Tests.Aether;

/// <summary>
/// Puts the stand-in core (stubs/aether) where CoreInfoManager looks for the aether core, and
/// manages the key files in the core's work folder.
/// </summary>
internal static class AetherStandIn
{
    /// <summary>
    /// The default Lazy mode is thread-safe, so Install runs once even when several test classes
    /// call Ensure at the same time.
    /// </summary>
    private static readonly Lazy<string> _installed = new(Install);

    public static string Ensure() => _installed.Value;

    private static string Install()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "ralraRia.sln")))
        {
            root = root.Parent;
        }
        var project = Path.Combine(root!.FullName, "stubs", "aether");
        var built = new[] { "Debug", "Release" }.Select(c => Path.Combine(project, "bin", c, "net10.0"))
            .FirstOrDefault(dir => File.Exists(Path.Combine(dir, "aether.dll")));
        if (built is null)
        {
            // Standard output is read to the end before waiting, so the build cannot stall on a
            // full output pipe.
            using var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{project}\" -c Debug") { UseShellExecute = false, RedirectStandardOutput = true })!;
            build.StandardOutput.ReadToEnd();
            build.WaitForExit();
            built = Path.Combine(project, "bin", "Debug", "net10.0");
        }
        var target = Utils.GetBinPath(string.Empty, ECoreType.aether.ToString());
        foreach (var file in Directory.GetFiles(built, "aether*"))
        {
            var copy = new FileInfo(Path.Combine(target, Path.GetFileName(file)));
            // A copy as new as the build stays (a core left running keeps its program busy).
            if (!copy.Exists || copy.LastWriteTimeUtc < File.GetLastWriteTimeUtc(file))
            {
                File.Copy(file, copy.FullName, overwrite: true);
            }
        }
        return target;
    }

    public static void WriteKeys(params string[] files)
    {
        Directory.CreateDirectory(AetherPaths.WorkDir);
        foreach (var file in files)
        {
            // Each named file gets the same body, so the tests tell key files apart only by their
            // names.
            File.WriteAllText(Path.Combine(AetherPaths.WorkDir, file), "device_id = \"0123456789ab\"\nipv4 = \"172.16.0.2\"\nipv6 = \"2606:4700::2\"\n");
        }
    }

    public static void ClearKeys()
    {
        foreach (var dir in new[] { AetherPaths.WorkDir, AetherPaths.RenewalDir })
        {
            Directory.CreateDirectory(dir);
            foreach (var file in AetherPaths.KeyFiles)
            {
                // File.Delete does nothing for a missing file, so clearing can run before and
                // after every test without checks.
                File.Delete(Path.Combine(dir, file));
            }
        }
    }

    /// <summary>An Aether profile with the given protocol and extras.</summary>
    public static ProfileItem Profile(string protocol, Func<ProtocolExtraItem, ProtocolExtraItem>? extra = null)
    {
        var profile = new ProfileItem { ConfigType = EConfigType.Aether, Remarks = "aether-" + Guid.NewGuid().ToString("N")[..8] };
        var settings = new ProtocolExtraItem { AetherProtocol = protocol };
        profile.SetProtocolExtra(extra is null ? settings : extra(settings));
        return profile;
    }
}
