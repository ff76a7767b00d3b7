/*
 * Checks signed release manifests from the configured sources, picks the newest one that verifies,
 * downloads its package into a temporary folder and hands it to the separate update tool.
 * CheckAsync drives the flow: FindReleaseAsync walks AskSourcesAsync over every source and route,
 * then DownloadAsync fetches the package and stores it beside its manifest and signature.
 * FindPending and InstallAsync later verify that stored trio again before StartInstallerAsync
 * launches the tool and exits the app. One semaphore lets only one check or install run at a time,
 * and the reactive properties carry state, progress and errors to the UI. A marker file in the
 * pending folder names a version whose install failed, so that version is reported instead of
 * offered again.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using ServiceLib.Common;
using ServiceLib.Handler.Data;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Resx;
using ServiceLib.Services;

namespace ServiceLib;

/// <summary>
/// Keeps Gardarex current by pulling signed release manifests.
/// Every manifest is checked against the trusted keys, and the package it
/// names is hashed after download.
/// </summary>
public sealed partial class GardarexAppUpdater : ReactiveObject
{
    /// <summary>
    /// One shared instance, so every caller goes through the same gate and sees the same reactive
    /// state.
    /// </summary>
    public static GardarexAppUpdater Instance { get; } = new();

    /// <summary>
    /// Supplies the running version, the sources, the manifest names and the trusted keys;
    /// replacing it changes what every later check compares against.
    /// </summary>
    public GardarexUpdateSettings Settings { get; set; } = GardarexUpdateSettings.FromBuild();

    /// <summary>
    /// Allows one check or install at a time. CheckAsync waits on it only when wait is true and
    /// otherwise gives up at once, while InstallAsync always waits.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    [Reactive]
    public partial EV2pnUpdateState State { get; set; }

    [Reactive]
    public partial string? LatestVersion { get; set; }

    [Reactive]
    public partial string? Progress { get; set; }

    [Reactive]
    public partial string? Error { get; set; }

    /// <summary>
    /// Set only through Fail, and true only when Fail is called with download set.
    /// </summary>
    [Reactive]
    public partial bool DownloadFailed { get; set; }

    /// <summary>
    /// Set only by CheckAsync, when the failure marker names the version just found.
    /// </summary>
    [Reactive]
    public partial bool InstallFailed { get; set; }

    /// <summary>
    /// The build's own version. Used for "what do I have?" and "is this newer
    /// than what I have?".
    /// </summary>
    public string CurrentVersion => Settings.CurrentVersion;

    public bool Supported => Settings.Supported;

    public bool ByWinGet => Settings.ByWinGet;

    /// <summary>
    /// Whether the user has opted into beta releases.
    /// </summary>
    public static bool Beta => ConfigTextHandler.Config?.UiItem?.GardarexBeta ?? false;

    /// <summary>
    /// Holds the downloaded archives, their stored manifests and signatures, any .part files and
    /// the failure marker.
    /// </summary>
    private static string PendingDir => Utils.GetTempPath("GardarexUpdate");

    /// <summary>
    /// Checks the configured sources for a newer release and, when asked to,
    /// downloads it. Something that cannot be found or checked is an error,
    /// never an update.
    /// </summary>
    public async Task CheckAsync(bool download, bool retryFailed = false, CancellationToken cancellationToken = default, bool wait = false)
    {
        // With wait false the zero timeout makes a second concurrent call return at once without
        // touching state; an unsupported build never checks.
        if (!Supported || !await _gate.WaitAsync(wait ? -1 : 0, cancellationToken))
        {
            return;
        }

        // A WinGet-managed install may still check, but it never downloads here.
        download &= !ByWinGet;
        try
        {
            // Clears the previous outcome so the UI shows no old error while a new check runs.
            Error = null;
            DownloadFailed = false;
            InstallFailed = false;
            State = EV2pnUpdateState.Checking;

            // Retrying lifts the marker of a failed install.
            if (retryFailed)
            {
                DeleteFile(Path.Combine(PendingDir, FailedMarker));
            }

            // UpdateViaProxy only sets which route is tried first; both routes are still asked
            // whenever the local proxy runs.
            var (release, sawNothing, sawError) = await FindReleaseAsync(
                ConfigTextHandler.Config.CheckUpdateItem.UpdateViaProxy, cancellationToken);
            //有回复但什么也没发布不是错误，按最新
            if (release is null)
            {
                if (sawNothing)
                {
                    LatestVersion = null;
                    State = EV2pnUpdateState.UpToDate;
                    return;
                }

                // sawError holds only the last route error seen, so when several routes fail, only
                // the final message is shown.
                Fail(sawError ?? "Gardarex releases did not answer.");
                return;
            }

            var version = release.Manifest.Version;
            LatestVersion = version;

            var package = GardarexInfo.UpdatePackage(release.Manifest);
            // A manifest with no update package entry, or a version IsWanted rejects (not newer,
            // or a beta while betas are off), counts as up to date, and unwanted pending files are
            // cleared on the way.
            if (package is null || !IsWanted(version))
            {
                DeleteStalePackages();
                State = EV2pnUpdateState.UpToDate;
                return;
            }

            // A version that already failed to start after it was installed
            // is reported, not offered again.
            if (FailedInstall() is { version: var failedVersion, detail: var detail, restored: var wasRestored }
                && failedVersion == version)
            {
                InstallFailed = true;
                Fail($"Gardarex {version} did not start after it was installed; the previous version was put back.");
                // A marker with only a version line reports rollback as the detail and unknown as
                // the restore state.
                GardarexUpdateReport.SendAsync(ConfigTextHandler.Config, CurrentVersion, version, detail, wasRestored);
                return;
            }

            // A verified pending copy of exactly this version means nothing is left to download.
            if (FindPending() is { Version: var pendingVersion, File: var pending } && pendingVersion == version)
            {
                State = EV2pnUpdateState.Ready;
                return;
            }

            // Reached when a wanted version exists but no verified copy of it is pending.
            State = EV2pnUpdateState.Available;

            if (download)
            {
                await DownloadAsync(release, package, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation the caller asked for returns to Idle; any other
            // OperationCanceledException falls to the general handler and is shown as a failure.
            State = EV2pnUpdateState.Idle;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
            Fail(ex.Message);
        }
        finally
        {
            // Runs on every path after the wait succeeded, including the early returns inside the
            // try.
            _gate.Release();
        }
    }

    /// <summary>
    /// The newest downloaded package that is still wanted, has not failed to
    /// install, and whose stored manifest verifies again.
    /// </summary>
    public (string Version, string File)? FindPending()
    {
        try
        {
            if (!Directory.Exists(PendingDir))
            {
                return default((string, string)?);
            }

            var failed = FailedVersion();
            // The version is the file name after the prefix, so Gardarex-7.2.0.zip gives 7.2.0. The
            // failed version, unwanted versions and archives whose stored manifest no longer
            // verifies or names another version are dropped, and the highest remaining version
            // wins.
            return Directory.GetFiles(PendingDir, $"{PendingPrefix}*.zip")
                .Select(f => (Version: Path.GetFileNameWithoutExtension(f)[PendingPrefix.Length..], File: f))
                .Where(p => p.Version != failed && IsWanted(p.Version) && PendingPackage(p.File, p.Version) is not null)
                .OrderByDescending(p => new SemanticVersion(p.Version))
                .Select(p => ((string Version, string File)?)p)
                .FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Any exception during the lookup means no pending package rather than a thrown error.
            Logging.SaveLog(Tag, ex);
            return default((string, string)?);
        }
    }

    /// <summary>
    /// Checks the pending package once more and hands it to the update tool,
    /// which installs it after the application exits.
    /// </summary>
    public async Task<bool> InstallAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // A WinGet install never installs from the pending folder.
            var pending = ByWinGet ? default((string, string)?) : FindPending();
            if (pending is null)
            {
                return false;
            }

            var (version, file) = pending.Value;
            // Only a version strictly above the running one is installed, unless a local build is
            // returning to the release channel, where IsWanted already allowed a lower release.
            if (!_returningToRelease && new SemanticVersion(version) <= new SemanticVersion(CurrentVersion))
            {
                Fail($"Gardarex {version} is not newer than installed Gardarex {CurrentVersion}.");
                return false;
            }

            // The hash is checked again because the archive has sat on disk since it was
            // downloaded. On failure the archive and its manifest and signature are removed, so
            // the next check downloads it again.
            var package = PendingPackage(file, version);
            if (package is null || !GardarexInfo.VerifyPackage(file, package, out _))
            {
                DeletePackage(file);
                Fail("The downloaded package is damaged.", download: true);
                GardarexUpdateReport.SendAsync(ConfigTextHandler.Config, CurrentVersion, version, "verify",
                    package is null ? "no_manifest" : "damaged");
                return false;
            }

            // Passing Fail routes tool-start failures into the same reactive error state.
            return await StartInstallerAsync(file, version, Fail);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Downloads the release that replaces a local build and installs it.
    /// </summary>
    public async Task<bool> ReturnToReleaseAsync()
    {
        // True only when the check ended in Ready, meaning a verified pending package exists.
        if (!await DownloadReleaseAsync())
        {
            return false;
        }

        // Set again because InstallAsync goes through FindPending and IsWanted, which accept the
        // release version only while this flag is set; DownloadReleaseAsync already cleared it in
        // its finally.
        _returningToRelease = true;
        try
        {
            return await InstallAsync();
        }
        finally
        {
            _returningToRelease = false;
        }
    }

    /// <summary>
    /// Lets a local build download the newest release even when that release
    /// does not compare as newer.
    /// </summary>
    public async Task<bool> DownloadReleaseAsync()
    {
        // Only a local build takes this path; any other build gets false without a check.
        if (!GardarexInfo.IsLocalVersion(CurrentVersion))
        {
            return false;
        }

        _returningToRelease = true;
        try
        {
            // retryFailed lifts the failure marker so a release that failed before can be fetched
            // again. wait makes this call queue behind a running check instead of being skipped.
            await CheckAsync(true, retryFailed: true, wait: true);
            return State is EV2pnUpdateState.Ready;
        }
        finally
        {
            _returningToRelease = false;
        }
    }

    /// <summary>
    /// The tool is started with install, the archive path and this process id. On success the
    /// application exits and true is returned. The bool passed to fail sets DownloadFailed.
    /// </summary>
    public static async Task<bool> StartInstallerAsync(string file, string version, Action<string, bool> fail)
    {
        // A missing tool is reported and nothing is started.
        if (!Utils.UpgradeAppExists(out var updateApp))
        {
            fail(ResUI.UpgradeAppNotExistTip, true);
            return false;
        }

        Logging.SaveLog($"GardarexAppUpdater: installing Gardarex {version}");
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = updateApp,
                WorkingDirectory = Utils.GetBaseDirectory(),
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "install", file, Environment.ProcessId.ToString() }
            });
            // A null process is treated the same as a start that threw.
            if (process is null)
            {
                fail("AmazTool did not start.", true);
                return false;
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
            fail("AmazTool did not start.", true);
            return false;
        }

        // The exit comes only after the process has started.
        await AppManager.Instance.AppExitAsync(true);
        return true;
    }

    /// <summary>
    /// Picks the newest verified manifest among every source and route that
    /// answered. Without one, it tells whether a source said nothing was
    /// published and gives the last error.
    /// </summary>
    private async Task<(Release? Release, bool NothingPublished, string? Error)> FindReleaseAsync(
        bool preferProxy, CancellationToken cancellationToken)
    {
        Release? best = null;
        var nothingPublished = false;
        string? error = null;
        await foreach (var route in AskSourcesAsync(preferProxy, cancellationToken))
        {
            // The comparison is strictly greater, so among equal versions the first route that
            // answered is kept. That route decides the source and route DownloadAsync tries first.
            if (route.Release is { } release && (best is null || new SemanticVersion(release.Manifest.Version) > new SemanticVersion(best.Manifest.Version)))
            {
                best = release;
            }
            // nothingPublished becomes true if any route answered NotFound, and error keeps the
            // last non-null message.
            nothingPublished |= route.NothingPublished;
            error = route.Error ?? error;
        }
        // Once a release is found, both flags are dropped, so routes that failed do not turn the
        // result into an error.
        return best is not null ? (best, false, null) : (null, nothingPublished, error);
    }

    /// <summary>
    /// Json and Signature are kept exactly as received, so they can be stored beside the package
    /// and verified again before install.
    /// </summary>
    private sealed record Release(string Source, bool ViaProxy, GardarexManifest Manifest, byte[] Json, string Signature);

    // One list, in the order the two preferences demand. Which release is
    // installed is decided by the manifests that come back, not by this order.
    private async IAsyncEnumerable<(Release? Release, bool NothingPublished, string? Error)> AskSourcesAsync(
        bool preferProxy, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Null when the local proxy is not running, which leaves only the direct route.
        var proxy = await GardarexHttp.LocalProxyAsync(cancellationToken);
        var manifests = Settings.Manifests(Beta);
        var indexedManifests = manifests.Select((m, i) => (Manifest: m, Index: i));
        foreach (var (Manifest, Index) in indexedManifests)
        {
            var (source, manifestName) = Manifest;
            var host = Uri.TryCreate(source, UriKind.Absolute, out var parsed) ? parsed.Host : source;
            // Every source except the last is asked with the Quick limits, and the last is asked
            // without them.
            var limits = Index < manifests.Count - 1 ? GardarexHttp.Quick : null;
            foreach (var viaProxy in Routes(preferProxy, proxy is not null))
            {
                var proxyUsed = viaProxy ? proxy : null;
                var result = await GardarexHttp.GetAsync(manifestName, proxyUsed, 262144,
                    cancellationToken, limits: limits);
                // NotFound is reported as nothing published, and the remaining routes are still
                // asked.
                if (result.NotFound)
                {
                    yield return (null, true, null);
                    continue;
                }

                if (!result.Ok)
                {
                    yield return (null, false, $"{host}: {result.Error}");
                    continue;
                }

                // The signature is fetched over the same route as the manifest it belongs to.
                var signature = await GardarexHttp.GetAsync($"{manifestName}.sig", proxyUsed,
                    4096, cancellationToken, limits: limits);
                if (!signature.Ok)
                {
                    yield return (null, false, $"{host}: could not read the release signature: {signature.Error}");
                    continue;
                }
                // The signature body is kept as ASCII text, and that same text is written beside
                // the package later.
                var signatureText = Encoding.ASCII.GetString(signature.Body);

                // The body is checked against Settings.Keys; on failure the reason becomes this
                // route's error and the manifest is dropped.
                var manifest = GardarexManifest.ReadVerified(result.Body, signatureText, Settings.Keys, out var reason);
                yield return manifest is null
                    ? (null, false, $"{host}: {reason}")
                    : (new Release(source, viaProxy, manifest, result.Body, signatureText), false, null);
            }
        }
    }

    /// <summary>
    /// A proxy route is tried only when the local listener exists, the
    /// preferred route first.
    /// </summary>
    private static IEnumerable<bool> Routes(bool preferProxy, bool proxyRuns) => proxyRuns
        ? (preferProxy ? [true, false] : [false, true])
        : [false];

    /// <summary>
    /// Fetches the package from the source its manifest came from first and
    /// then from the other sources, each by the available routes, and keeps
    /// the first copy that matches the manifest's hash.
    /// </summary>
    private async Task DownloadAsync(Release release, GardarexManifestFile package, CancellationToken cancellationToken)
    {
        // Progress is cleared so no figure from an earlier download shows.
        State = EV2pnUpdateState.Downloading;
        Progress = null;
        var version = release.Manifest.Version;

        Directory.CreateDirectory(PendingDir);
        // The target name Gardarex-<version>.zip is the pattern FindPending and DeleteStalePackages
        // parse back. The download lands in a .part file, so a half-written archive never matches
        // that pattern.
        var target = Path.Combine(PendingDir, $"{PendingPrefix}{version}.zip");
        var part = target + ".part";

        var proxy = await GardarexHttp.LocalProxyAsync(cancellationToken);
        // With sources A, B and C, a release from B via proxy and the proxy running, the order is
        // B proxy, B direct, A proxy, A direct, C proxy, C direct.
        var routes = Settings.Sources.Where(s => s != release.Source).Prepend(release.Source)
            .SelectMany(s => Routes(release.ViaProxy, proxy is not null).Select(viaProxy => (Source: s, ViaProxy: viaProxy)));

        // Kept when no route leaves a file and no route reports an error.
        var error = "The download did not finish.";
        var done = false;
        var mismatched = false;
        foreach (var (source, viaProxy) in routes)
        {
            // Each attempt starts without a part file, so a leftover from an earlier route cannot
            // be verified as this one.
            DeleteFile(part);
            string? downloadError = null;
            // A new service is made for each route because proxy use is chosen when it is created.
            using var service = await DownloadService.CreateDownloadServiceWithCheck(viaProxy);
            service.UpdateCompleted += (_, args) =>
            {
                if (!args.Success)
                {
                    // The text after the last '|' is the progress.
                    if (args.Msg?.Contains('|') == true)
                    {
                        // A message such as "x | 1MB/5MB" becomes "1MB / 5MB".
                        Progress = args.Msg.Split('|').Last().Trim().Replace("/", " / ");
                    }
                }
            };
            // Only the first error of an attempt is kept.
            service.Error += (_, args) => downloadError ??= args.GetException().Message;
            await service.DownloadFileAsync(new FileDownloadRequest
            {
                FileUrl = GardarexInfo.PackageUrl(source, version, package.Name),
                FilePath = part,
            }, cancellationToken);
            // No part file means this route failed; its error replaces the running one and the
            // next route is tried.
            if (!File.Exists(part))
            {
                error = downloadError ?? error;
                continue;
            }

            if (GardarexInfo.VerifyPackage(part, package, out var mismatch))
            {
                done = true;
                break;
            }

            // The source answered, but not with the package its manifest
            // names; the next source is tried.
            error = mismatch;
            mismatched = true;
        }

        // The report says verify and hash_mismatch if any route returned a wrong package, even
        // when later routes failed to download; otherwise it says download with the last error.
        if (!done)
        {
            DeleteFile(part);
            Fail(error, download: true);
            GardarexUpdateReport.SendAsync(ConfigTextHandler.Config, CurrentVersion, version,
                mismatched ? "verify" : "download", mismatched ? "hash_mismatch" : error);
            return;
        }

        // A verified package replaces the ones that are no longer wanted.
        File.Move(part, target, overwrite: true);
        // The new archive survives this cleanup because its version is wanted. Its manifest and
        // signature are written afterwards, and until both exist PendingPackage rejects the
        // archive.
        DeleteStalePackages();
        await File.WriteAllBytesAsync(ManifestPath(target), release.Json, cancellationToken);
        await File.WriteAllTextAsync(ManifestPath(target) + ".sig", release.Signature, cancellationToken);
        Progress = null;
        State = EV2pnUpdateState.Ready;
        Logging.SaveLog($"GardarexAppUpdater: Gardarex {version} downloaded and verified");
    }

    /// <summary>
    /// Set while a local build returns to the release channel.
    /// </summary>
    private bool _returningToRelease;

    /// <summary>
    /// A version this build is willing to keep or move to: a newer one, a
    /// beta only when betas are wanted, and while a local build returns to the
    /// release channel any release other than the running version.
    /// </summary>
    private bool IsWanted(string version)
    {
        // An unparsable version is never wanted, and neither is a beta while betas are off.
        if (!SemanticVersion.TryParse(version, out var parsed) || parsed is null
            || (GardarexInfo.IsBetaVersion(version) && !Beta))
        {
            return false;
        }

        var installed = new SemanticVersion(CurrentVersion);
        // With a local build during a return to release, a non-local release is wanted even when
        // it compares lower; a version comparing equal to the running one is never wanted.
        return parsed > installed
            || (_returningToRelease && GardarexInfo.IsLocalVersion(CurrentVersion)
                && !GardarexInfo.IsLocalVersion(version) && parsed.CompareTo(installed) != 0);
    }

    /// <summary>
    /// The package entry of the signed manifest stored beside an archive,
    /// verified against the keys again, when it names the same version.
    /// </summary>
    private GardarexManifestFile? PendingPackage(string package, string version)
    {
        try
        {
            var manifestFile = ManifestPath(package);
            // A missing manifest or signature, or a stored manifest over the same size limit used
            // when it was fetched, means no package.
            if (!File.Exists(manifestFile) || !File.Exists(manifestFile + ".sig") || new FileInfo(manifestFile).Length > 262144)
            {
                return null;
            }

            var manifest = GardarexManifest.ReadVerified(File.ReadAllBytes(manifestFile), File.ReadAllText(manifestFile + ".sig"), Settings.Keys, out _);
            // A manifest that verifies but names another version is refused, so an archive cannot
            // use the hash of a different version.
            return manifest?.Version == version ? GardarexInfo.UpdatePackage(manifest) : null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
            return null;
        }
    }

    /// <summary>
    /// Gardarex-1.0.zip maps to Gardarex-1.0.json, and its signature is that path plus .sig.
    /// </summary>
    private static string ManifestPath(string package) => Path.ChangeExtension(package, ".json");

    /// <summary>Marker that names a version whose install failed.</summary>
    public const string FailedMarker = "failed.txt";

    /// <summary>
    /// The version the failure marker names, if any.
    /// </summary>
    private static string? FailedVersion() => FailedInstall()?.version;

    /// <summary>
    /// The version, detail and restore state the failure marker records, one
    /// per line.
    /// </summary>
    internal static (string version, string detail, string restored)? FailedInstall()
    {
        try
        {
            var path = Path.Combine(PendingDir, FailedMarker);
            if (!File.Exists(path))
            {
                return default((string, string, string)?);
            }

            // Blank lines are dropped before indexing, so a marker holding only "1.2.3" and empty
            // lines gives 1.2.3 with the defaults rollback and unknown.
            var lines = File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
            return lines.Count == 0
                ? default((string, string, string)?)
                : (lines[0], lines.ElementAtOrDefault(1) ?? "rollback", lines.ElementAtOrDefault(2) ?? "unknown");
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
            return default((string, string, string)?);
        }
    }

    /// <summary>
    /// Removes packages that are no longer wanted, partial downloads, the
    /// update folder unless it holds a recovery, and a failure marker that the
    /// installed build has caught up with.
    /// </summary>
    private void DeleteStalePackages()
    {
        try
        {
            if (!Directory.Exists(PendingDir))
            {
                return;
            }

            var installed = new SemanticVersion(CurrentVersion);
            foreach (var package in Directory.GetFiles(PendingDir, $"{PendingPrefix}*.zip"))
            {
                // Same prefix slicing as FindPending; IsWanted is re-evaluated with the current
                // version and beta setting.
                var version = Path.GetFileNameWithoutExtension(package)[PendingPrefix.Length..];
                if (!IsWanted(version))
                {
                    DeletePackage(package);
                }
            }

            // Part files are always removed, since a finished download is moved to its final name
            // at once.
            foreach (var partial in Directory.GetFiles(PendingDir, "*.part"))
            {
                DeleteFile(partial);
            }

            // This folder beside the application is kept only while it holds a recovery file.
            var recoveryDir = Path.Combine(Utils.GetBaseDirectory(), ".gardarex-update");
            if (Directory.Exists(recoveryDir) && !File.Exists(Path.Combine(recoveryDir, "recovery")))
            {
                Directory.Delete(recoveryDir, true);
            }

            // A failure of a version no newer than the installed one is stale.
            if (FailedVersion() is { } failedAt && new SemanticVersion(failedAt) <= installed)
            {
                DeleteFile(Path.Combine(PendingDir, FailedMarker));
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
        }
    }

    /// <summary>
    /// Removes the archive together with its stored manifest and signature, so no manifest is left
    /// without its archive.
    /// </summary>
    private static void DeletePackage(string file)
    {
        DeleteFile(file);
        DeleteFile(ManifestPath(file));
        DeleteFile(ManifestPath(file) + ".sig");
    }

    /// <summary>
    /// Errors are logged and swallowed, so cleanup never aborts the caller.
    /// </summary>
    private static void DeleteFile(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
        }
    }

    private string? _lastLoggedError;
    /// <summary>
    /// Always ends in Failed with progress cleared; DownloadFailed reflects only the latest
    /// failure.
    /// </summary>
    private void Fail(string error, bool download = false)
    {
        Error = error;
        DownloadFailed = download;
        Progress = null;
        State = EV2pnUpdateState.Failed;
        if (error != _lastLoggedError)
        {
            // Logged only when the reason changes.
            _lastLoggedError = error;
            Logging.SaveLog($"GardarexAppUpdater: {error}");
        }
    }

    private const string Tag = "GardarexAppUpdater";
    /// <summary>
    /// Must match the name DownloadAsync writes, since pending versions are read back from file
    /// names.
    /// </summary>
    private const string PendingPrefix = "Gardarex-";
}
