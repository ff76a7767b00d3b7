/*
 * Builds, as plain strings, the root supervisor shell script and the AppleScript that runs it with
 * administrator privileges, plus the small decision functions StartAsync uses. Every path,
 * argument and environment value is single-quoted through ShQuote. Any input with NUL, LF or CR
 * makes the builder return null, so a partial script is never produced. The supervisor installs a
 * hash-checked copy of the core and a validated config in a root-owned directory. It then loops
 * once a second on the marker files until the app process exits or a stop marker appears.
 */
using System.Text;

namespace ServiceLib.Services;

/// <summary>
/// Pure text construction for the macOS root core: every string that reaches the shell or the AppleScript goes
/// through here, so the quoting rules are unit-testable on any machine.
/// </summary>
public static class GalvimexMacShell
{
    /// <summary>
    /// These root-owned paths are fixed constants, so every supervisor uses the same ones and none
    /// of them comes from input.
    /// </summary>
    public const string RootCoreDir = "/var/root/.ter-core";
    public const string RootCoreExe = "/var/root/.ter-core/core";
    public const string RootConfig = "/var/root/.ter-core/config.json";

    /// <summary>Single-quote `s` for `/bin/sh -c`; returns null when `s` contains a character the launch line must never carry (NUL, LF, CR terminate or keep commands alive behind it).</summary>
    public static string? ShQuote(string s)
    {
        if (Bad(s))
        {
            return null;
        }

        // Inside single quotes only the quote itself needs handling: it closes the quote, adds an
        // escaped quote and reopens, so it's becomes 'it'\''s'.
        return "'" + s.Replace("'", "'\\''") + "'";
    }

    /// <summary>Escape `s` for an AppleScript double-quoted string literal, or null when it carries a character that does not belong inside one (NUL, LF, CR).</summary>
    public static string? AppleScriptEscape(string s)
    {
        if (Bad(s))
        {
            return null;
        }

        // Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        // not doubled again; a"b\ becomes a\"b\\.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static bool Bad(string s) => s == null || s.IndexOfAny(['\0', '\n', '\r']) >= 0;

    private static readonly System.Text.RegularExpressions.Regex EnvName =
        new("^[A-Za-z_][A-Za-z0-9_]*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex Sha256Hex =
        new("^[0-9a-f]{64}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// The core argument template ("run -c {0}") split on spaces, each argument with {0} replaced and
    /// ShQuoted separately, so the core receives them as separate arguments. Returns null on an unsafe character.
    /// </summary>
    public static List<string>? BuildArgv(string template, string configPath)
    {
        if (Bad(template) || Bad(configPath))
        {
            return null;
        }

        var list = new List<string>();
        // Because the template is split on spaces, a template argument cannot contain a space. The
        // config path is substituted after the split, so a path with spaces still stays one quoted
        // argument.
        foreach (var raw in template.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var q = ShQuote(raw.Replace("{0}", configPath));
            if (q == null)
            {
                return null;
            }

            list.Add(q);
        }

        return list;
    }

    /// <summary>
    /// The single root supervisor the osascript runs detached. A loop, not a fire-and-forget launch: it stops
    /// the core on a halt file, restarts it on a reload file, clears the pid file when the core exits, and
    /// stops everything when TER exits or a stop file appears. State lives only in pid files, so a crashed UI
    /// leaves nothing inconsistent to repair, and the admin prompt shows once per TER session instead of once per node.
    /// </summary>
    public static string BuildSupervisor(int appPid, string workDir, string coreExe, string argvTemplate,
        string configPath, IEnumerable<KeyValuePair<string, string>> env, string logFile, string pidFile,
        string supPidFile, string stopFile, string haltFile, string reloadFile, IEnumerable<string>? orphanPaths,
        string? coreSha256 = null)
    {
        // A missing or malformed hash is refused: the script compares it verbatim.
        if (appPid <= 1 || coreSha256 == null || !Sha256Hex.IsMatch(coreSha256))
        {
            return null;
        }

        var execQ = ShQuote(coreExe);
        var logQ = ShQuote(logFile);
        var pidQ = ShQuote(pidFile);
        var supQ = ShQuote(supPidFile);
        var stopQ = ShQuote(stopFile);
        var haltQ = ShQuote(haltFile);
        var reloadQ = ShQuote(reloadFile);
        // The core is always pointed at the root-owned config copy; only vc reads the user's
        // config path.
        var argvList = BuildArgv(argvTemplate, RootConfig);
        var cfgSrcQ = ShQuote(configPath);
        // The validator JavaScript is passed as one quoted osascript argument. It requires a JSON
        // object with non-empty inbounds and outbounds, and deletes external UI keys at any depth
        // and the log output, access and error paths. It points cache_file.path into the workdir
        // and writes the result atomically.
        var cfgJsQ = ShQuote(ConfigValidatorJs);
        var cfgDstQ = ShQuote(RootConfig);
        var wdQ = ShQuote(RootWorkDir);
        if (execQ == null || logQ == null || pidQ == null || supQ == null || stopQ == null
            || haltQ == null || reloadQ == null || argvList == null || cfgSrcQ == null
            || cfgJsQ == null)
        {
            return null;
        }

        // Environment rides into the script as `env NAME='value'` immediately before the core. Names must look like
        // shell identifiers, and values meet the same NUL/LF/CR rule as every other quoted argument.
        var envSb = new StringBuilder();
        foreach (var kv in env)
        {
            // Variables with an empty value are left out of the env prefix rather than set to
            // empty.
            if (string.IsNullOrEmpty(kv.Value))
            {
                continue;
            }

            var v = ShQuote(kv.Value);
            if (!EnvName.IsMatch(kv.Key) || v == null)
            {
                return null;
            }

            envSb.Append(kv.Key).Append('=').Append(v).Append(' ');
        }

        var execRootQ = ShQuote(RootCoreExe);
        var coreDirQ = ShQuote(RootCoreDir);
        // With one variable A=1 and template "run -c {0}" the command is env A='1'
        // '/var/root/.ter-core/core' 'run' '-c' '/var/root/.ter-core/config.json'.
        var runCmd = (envSb.Length > 0 ? "env " + envSb : "")
                     + execRootQ
                     + (argvList.Count > 0 ? " " + string.Join(' ', argvList) : "");

        // A core left running as root by an older TER session whose pid file is gone would survive any
        // relaunch and run a second tunnel: the sweep runs at supervisor start, before the first core pid
        // file is written. Each path is ShQuoted into a test on `comm=`; the supervisor itself and children
        // of the TER process are skipped.
        var deadMatcher = new List<string>();
        // Distinct avoids duplicate tests when the core path equals an orphan path. The installed
        // root path is always included.
        foreach (var fp in (orphanPaths ?? Enumerable.Empty<string>()).Append(coreExe).Append(RootCoreExe).Distinct())
        {
            var q = ShQuote(fp);
            if (q == null)
            {
                return null;
            }

            deadMatcher.Add("[ \"$c\" = " + q + " ]");
        }

        // oc takes a label for the log line and a kill option: empty for SIGTERM on the first
        // pass, -9 on the second. It skips the supervisor shell itself ($$) and any process whose
        // parent is the app.
        var orphanFn = "oc() { ps -axo pid=,ppid=,comm= | while read -r p pp c; do "
                       + (deadMatcher.Count > 0 ? "if " + string.Join(" || ", deadMatcher) + "; then " : "if false; then ")
                       + "[ \"$p\" != \"$$\" ] && [ \"$pp\" != \"" + appPid + "\" ]"
                       + " && { echo \"ter: stopping a leftover core (pid $p) $1\" >&3; kill $2 $p 2>/dev/null; }; fi; done; }";

        var sb = new StringBuilder();
        // The log is opened on descriptor 3 for the whole script. It is removed first and then
        // opened with noclobber, so the script exits if something recreates that path in between.
        sb.Append("cd / || exit 1; umask 022; C=; rm -f ").Append(logQ)
          .Append("; set -C; exec 3>").Append(logQ).Append(" || exit 1; set +C; ");
        // The supervisor pid file is also created with noclobber, in a subshell. If two
        // supervisors race, only one can create it and the other exits.
        sb.Append("rm -f ").Append(supQ).Append("; ( set -C; echo $$ >").Append(supQ)
          .Append(" ) 2>/dev/null || exit 1; ");
        sb.Append(orphanFn).Append("; ");
        // Install the bundled core into the root-owned dir next to the generated config. The copy is hash-checked
        // before it replaces the installed core, so a file changed between verification and copy never runs as root.
        sb.Append("mkdir -p ").Append(coreDirQ).Append(' ').Append(wdQ)
          .Append(" && chown root:wheel ").Append(coreDirQ).Append(' ').Append(wdQ)
          .Append(" && chmod 755 ").Append(coreDirQ).Append(' ').Append(wdQ)
          .Append(" && rm -f ").Append(coreDirQ).Append("/core.new")
          .Append(" && cp ").Append(execQ).Append(' ').Append(coreDirQ).Append("/core.new")
          .Append(" && chown root:wheel ").Append(coreDirQ).Append("/core.new")
          .Append(" && chmod 755 ").Append(coreDirQ).Append("/core.new")
          .Append(" && [ \"$(/usr/bin/shasum -a 256 ").Append(coreDirQ).Append("/core.new | /usr/bin/cut -d' ' -f1)\" = ")
          .Append(coreSha256).Append(" ]")
          .Append(" && mv -f ").Append(coreDirQ).Append("/core.new ").Append(execRootQ)
          .Append(" || { echo \"ter: core checksum mismatch, refusing to run\" >&3; rm -f ")
          .Append(coreDirQ).Append("/core.new ").Append(supQ).Append("; exit 1; }; ");
        // JavaScript config validation before copy: an unreadable file, non-object JSON or a config without
        // inbounds/outbounds never reaches the root core. The .new temporary sits next to the destination for the atomic mv.
        sb.Append("vc() { rm -f ").Append(cfgDstQ).Append(".new; /usr/bin/osascript -l JavaScript -e ")
          .Append(cfgJsQ).Append(' ').Append(cfgSrcQ).Append(' ').Append(cfgDstQ).Append(".new ").Append(wdQ)
          .Append(" >&3 2>&3 && chown root:wheel ").Append(cfgDstQ).Append(".new")
          .Append(" && chmod 644 ").Append(cfgDstQ).Append(".new && mv -f ")
          .Append(cfgDstQ).Append(".new ").Append(cfgDstQ)
          .Append(" || { echo \"ter: config refused (unreadable, not valid JSON or no inbounds/outbounds)\" >&3; rm -f ")
          .Append(cfgDstQ).Append(".new; return 1; }; }; ");
        // sc stops the current core C: SIGTERM, up to three one-second waits while kill -0 still
        // succeeds, then SIGKILL. It then clears C and the core pid file; with no core it returns
        // at once.
        sb.Append("sc() { [ -n \"$C\" ] || return 0; kill $C 2>/dev/null; n=0; while kill -0 $C 2>/dev/null && [ $n -lt 3 ]; do sleep 1")
          .Append("; n=$((n+1)); done; ")
          .Append("kill -9 $C 2>/dev/null; C=; rm -f ").Append(pidQ).Append("; }; ");
        // st validates and copies the config again through vc, then starts the core in the
        // background from the root workdir with its output on descriptor 3. If the pid file cannot
        // be created exclusively, the new core is stopped and st fails.
        sb.Append("st() { rm -f ").Append(pidQ).Append("; vc || return 1; cd ").Append(wdQ).Append(" || return 1; ")
          .Append(runCmd).Append(" >&3 2>&3 </dev/null & C=$!; ")
          .Append("( set -C; echo $C >").Append(pidQ).Append(" ) 2>/dev/null || { sc; return 1; }; }; ");

        // Runs two sweeps a second apart, the second with SIGKILL, and drops stale halt and reload
        // markers before the first start. If the first start fails, the supervisor pid file is
        // removed and the script exits.
        sb.Append("oc first ''; sleep 1; oc again -9; rm -f ").Append(haltQ).Append(' ').Append(reloadQ).Append("; st || { rm -f ")
          .Append(supQ).Append("; exit 1; }; ");

        // The loop runs only while the app process exists and no stop marker is present; leaving
        // it runs sc on the core.
        sb.Append("while kill -0 ").Append(appPid).Append(" 2>/dev/null && [ ! -e ").Append(stopQ).Append(" ]; do ");
        sb.Append("if [ -e ").Append(haltQ).Append(" ]; then rm -f ").Append(haltQ).Append("; sc; fi; ");
        // A reload copies the config again but not the core binary, which is installed only once
        // per supervisor.
        sb.Append("if [ -e ").Append(reloadQ).Append(" ]; then rm -f ").Append(reloadQ).Append("; sc; st; fi; ");
        // A core that exited by itself is forgotten and its pid file removed, which HasExited and
        // the StartAsync polls observe. It is not restarted until the next reload.
        sb.Append("if [ -n \"$C\" ] && ! kill -0 $C 2>/dev/null; then C=; rm -f ").Append(pidQ).Append("; fi; ");
        sb.Append("sleep 1; done; sc; rm -f ").Append(supQ).Append("; exec 3>&-");
        return sb.ToString();
    }

    /// <summary>
    /// The full osascript -e script: detach the supervisor from the shell (so the prompt returns
    /// immediately) and hold the native admin auth dialog on it. `prompt` is TER's localized sentence for
    /// the dialog, shown under the standard macOS admin header; values that would break the literal make it
    /// return null.
    /// </summary>
    public static string BuildAppleScript(string supervisor, string prompt)
    {
        var supQ = ShQuote(supervisor);
        var promptEsc = AppleScriptEscape(prompt);
        if (supQ == null || promptEsc == null)
        {
            return null;
        }

        // The whole sh line is escaped again for the AppleScript string: shell single quotes
        // inside, an AppleScript literal outside. Sending output to /dev/null and ending with &
        // lets do shell script return without waiting for the loop.
        var line = AppleScriptEscape("/bin/sh -c " + supQ + " >/dev/null 2>&1 &");
        if (line != null)
        {
            return "do shell script \"" + line + "\" with administrator privileges" +
                   " with prompt \"" + promptEsc + "\"";
        }

        return null;
    }

    /// <summary>
    /// How StartAsync brings the core up: Reuse reloads the core under the running supervisor, Authorize
    /// launches a new supervisor behind the admin prompt. NewCoreReady requires the live pid to differ from
    /// the pre-reload one so a stale pid file can never satisfy the poll.
    /// </summary>
    public enum StartMode
    {
        Reuse,
        Authorize
    }

    public static StartMode ChooseStart(bool supervisorAlive, string? runningSignature, string wantedSignature)
    {
        // A null running signature always gives Authorize, even when a supervisor is alive.
        return supervisorAlive && runningSignature != null && runningSignature == wantedSignature
            ? StartMode.Reuse
            : StartMode.Authorize;
    }

    public static bool NewCoreReady(int oldPid, int currentPid, bool currentAlive)
    {
        // With oldPid 500: a pid file still reading 500 gives false; a new live pid 512 gives
        // true; -1 from a missing file gives false.
        return currentPid > 1 && currentAlive && currentPid != oldPid;
    }

    /// <summary>
    /// Maps the osascript outcome: exit 0 is success; -128 / "User canceled" mean the user dismissed the
    /// admin dialog, which is not an error and must not be reported as one.
    /// </summary>
    public static AuthResult Classify(int exitCode, string stderr)
    {
        if (exitCode == 0)
        {
            return AuthResult.Ok;
        }

        // -128 is AppleScript's user-cancelled error number; both that number and the English text
        // are checked.
        if (stderr.Contains("(-128)", StringComparison.Ordinal) ||
            stderr.Contains("User canceled", StringComparison.OrdinalIgnoreCase))
        {
            return AuthResult.Cancelled;
        }

        return AuthResult.Failed;
    }

    public enum AuthResult
    {
        Ok,
        Cancelled,
        Failed,
    }

    /// <summary>Private working directory of the root core.</summary>
    public const string RootWorkDir = "/var/root/.ter-core/work";

    /// <summary>
    /// Hard gate between the unprivileged config and what the root core is allowed to read: valid JSON object
    /// with non-empty inbound/outbound arrays; external UI and log file settings are dropped and the cache file
    /// is pinned inside the private root workdir. Arguments: config, output, workdir.
    /// </summary>
    public const string ConfigValidatorJs = """
        ObjC.import('Foundation');function run(a){var src=a[0],dst=a[1],wd=a[2];var s=$.NSString.stringWithContentsOfFileEncodingError(src,4,$());if(!s||s.isNil())throw new Error('config unreadable');var c=JSON.parse(ObjC.unwrap(s));if(!c||typeof c!=='object'||Array.isArray(c))throw new Error('config is not an object');if(!Array.isArray(c.inbounds)||!c.inbounds.length||!Array.isArray(c.outbounds)||!c.outbounds.length)throw new Error('config has no inbounds/outbounds');var D={external_ui:1,external_ui_download_url:1,external_ui_download_detour:1};function w(o){if(!o||typeof o!=='object')return;if(Array.isArray(o)){o.forEach(w);return}for(var k in o){if(D[k]){delete o[k];continue}w(o[k])}}w(c);if(c.log&&typeof c.log==='object'){if(typeof c.log.output==='string'&&c.log.output!=='')delete c.log.output;['access','error'].forEach(function(k){if(typeof c.log[k]==='string'&&c.log[k]!==''&&c.log[k]!=='none')delete c.log[k]})}if(c.experimental&&typeof c.experimental==='object'&&c.experimental.cache_file&&typeof c.experimental.cache_file==='object')c.experimental.cache_file.path=wd+'/cache.db';var out=$(JSON.stringify(c));if(!out.writeToFileAtomicallyEncodingError(dst,true,4,$()))throw new Error('cannot write');return 'ok'}
        """;
}
