/*
 * Drives the app updater against signed release manifests served on loopback, then checks manifest
 * rules, package hashes, version order and the URLs built for updates and bug reports. Keys come
 * from GardarexPartnerSigning, with the private PEM loaded into an ECDsa so tests can sign bytes
 * themselves. Each manifest is checked, together with its .sig file, against a list of public
 * keys.
 */
using System.Security.Cryptography;
using System.Text;

namespace ServiceLib.Tests.Gardarex;

/// <summary>The update check against signed manifests served on loopback, and package verification.</summary>
public sealed class UpdateTests
{
    /// <summary>
    /// Returns the signing key along with the public key text that is passed to the code under test
    /// as a trusted key.
    /// </summary>
    private static (ECDsa Key, string Public) NewKey()
    {
        var (priv, pub) = GardarexPartnerSigning.NewKey();
        var key = ECDsa.Create();
        key.ImportFromPem(priv);
        return (key, pub);
    }

    /// <summary>
    /// Builds a one-file manifest for a Windows x64 zip of size 3. Any sha that is not 64
    /// characters long is replaced by 64 'a's, so the hash field stays well formed.
    /// </summary>
    private static string Manifest(string version, string sha = "") =>
        $$"""{"version":"{{version}}","files":[{"name":"Gardarex-windows-x64.zip","size":3,"sha256":"{{(sha.Length == 64 ? sha : new string('a', 64))}}"}]}""";

    [Fact]
    public async Task TheCheckBelievesOnlyAManifestSignedByAnUpdateKey()
    {
        using var server = new LoopbackServer();
        var (key, pub) = NewKey();
        var (other, _) = NewKey();
        var good = Encoding.UTF8.GetBytes(Manifest("1.4.0"));
        // The good and forged sources serve identical manifest bytes; only the signing key
        // differs.
        server.Files["/good/latest/download/release.json"] = good;
        server.Put("/good/latest/download/release.json.sig", GardarexPartnerSigning.Sign(key, good));
        server.Files["/forged/latest/download/release.json"] = good;
        server.Put("/forged/latest/download/release.json.sig", GardarexPartnerSigning.Sign(other, good));

        // The settings carry one source, the one trusted key, a flag, and the installed version
        // 1.2.0.
        GardarexAppUpdater Updater(string source) => new() { Settings = new([$"{server.Url}/{source}"], [pub], true, "1.2.0") };

        var updater = Updater("good");
        await updater.CheckAsync(download: false);
        Assert.Equal("1.4.0", updater.LatestVersion);
        // no package for this platform (Linux) → nothing to install
        Assert.Equal(EV2pnUpdateState.UpToDate, updater.State);

        var forged = Updater("forged");
        await forged.CheckAsync(download: false);
        Assert.Equal(EV2pnUpdateState.Failed, forged.State);
        // A manifest signed by any other key leaves LatestVersion null and the state Failed.
        Assert.Contains("not signed by a trusted key", forged.Error);
        Assert.Null(forged.LatestVersion);

        // Nothing is served under /nothing, yet the check reports UpToDate rather than Failed.
        var empty = Updater("nothing");
        await empty.CheckAsync(download: false);
        Assert.Equal(EV2pnUpdateState.UpToDate, empty.State);
    }

    [Fact]
    public void ManifestRulesSettingsAndPackageVerification()
    {
        var (key, pub) = NewKey();
        var content = "zip"u8.ToArray();
        var sha = Convert.ToHexStringLower(SHA256.HashData(content));
        var json = Encoding.UTF8.GetBytes(Manifest("2.0.0-beta.1", sha));
        var manifest = GardarexManifest.ReadVerified(json, GardarexPartnerSigning.Sign(key, json), [pub], out var reason);
        Assert.NotNull(manifest);
        // The signature covers the exact bytes, so one trailing space makes the check fail.
        Assert.Null(GardarexManifest.ReadVerified([.. json, (byte)' '], GardarexPartnerSigning.Sign(key, json), [pub], out reason));
        var unsignedVersion = Encoding.UTF8.GetBytes("""{"version":"x","files":[]}""");
        // A correctly signed manifest is still refused when its version cannot be read as a
        // version, and the reason names that field.
        Assert.Null(GardarexManifest.ReadVerified(unsignedVersion, GardarexPartnerSigning.Sign(key, unsignedVersion), [pub], out reason));
        Assert.Contains("version", reason);

        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, content);
        // The lookup by file name ignores case.
        var package = manifest!.File("gardarex-windows-x64.zip")!;
        Assert.True(GardarexInfo.VerifyPackage(file, package, out _));
        File.WriteAllBytes(file, "zap"u8.ToArray());
        // The text zap has the same size as zip but a different hash, so verification fails and
        // reports the file as damaged.
        Assert.False(GardarexInfo.VerifyPackage(file, package, out var error));
        Assert.Contains("damaged", error);
        File.Delete(file);

        // A release ranks above its pre-release, and pre-release numbers compare as numbers, so
        // beta.10 is above beta.9.
        Assert.True(new SemanticVersion("2.0.0") > new SemanticVersion("2.0.0-beta.2"));
        Assert.True(new SemanticVersion("2.0.0-beta.10") > new SemanticVersion("2.0.0-beta.9"));
        Assert.True(GardarexInfo.IsBetaVersion("2.0.0-beta.1") && !GardarexInfo.IsBetaVersion("2.0.0-local.3"));
        var settings = new GardarexUpdateSettings(["https://a.test"], [pub], true, "1.0.0", BetaSources: ["https://b.test"]);
        // With beta on, the beta source's beta path comes before the main source's latest path.
        Assert.Equal(["https://b.test/beta/download/release.json", "https://a.test/latest/download/release.json"], settings.Manifests(true).Select(m => m.Url));
        // Package URLs put the version, prefixed with v, under /download.
        Assert.Equal("https://a.test/download/v1.2.0/Gardarex-macos-arm64.zip",
            GardarexInfo.PackageUrl("https://a.test", "1.2.0", GardarexInfo.PackageName(System.Runtime.InteropServices.Architecture.Arm64, System.Runtime.InteropServices.OSPlatform.OSX)!));
    }

    [Fact]
    public void ABugReportOfALongNonAsciiLogStaysUnderTheUrlLimit()
    {
        // Each Cyrillic letter escapes to several percent codes, so 400 such lines would far
        // exceed the limit unless the log is cut.
        var log = string.Concat(Enumerable.Repeat("сбой: нет связи с узлом\r\n", 400));
        var url = GardarexInfo.BugReportUrl(log);
        Assert.True(url.Length < 8192, $"{url.Length} characters");
        // The logs parameter keeps the start of the log and ends with a newline and an ellipsis
        // marking the cut. A short log is passed whole.
        Assert.StartsWith(Uri.EscapeDataString("сбой: нет"), url.Split("&logs=")[1]);
        Assert.EndsWith(Uri.EscapeDataString("\n…"), url);
        Assert.EndsWith(Uri.EscapeDataString("short log"), GardarexInfo.BugReportUrl("short log"));
    }
}
