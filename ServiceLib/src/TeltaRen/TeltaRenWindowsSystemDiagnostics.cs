/*
 * Runs Windows network diagnostics and turns each finding into a TeltaRenDiagnosticCheck record
 * with a category, status, code, label, message and elapsed milliseconds. InspectAsync runs four
 * system inspections in parallel: permissions and proxy policy, adapters, firewall, and services.
 * ReadBoundedAsync wraps each one with a per-category gate and a five-second limit, so a stuck
 * query cannot be started twice. The other public methods each run one probe on demand: loopback
 * TCP/UDP, route lookup, system DNS resolution and DNS cache flush. Each probe is bounded by its
 * own linked timeout. Messages fingerprint hosts, adapter ids and rule names instead of printing
 * them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;

namespace ServiceLib.TeltaRen;

public static class TeltaRenWindowsSystemDiagnostics
{
    /// <summary>
    /// Win32 call that reports the index of the interface the system routing table would use for a
    /// destination given as raw sockaddr bytes; a return of 0 means success.
    /// </summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetBestInterfaceEx(byte[] destination, out uint index);

    /// <summary>
    /// One single-slot semaphore per category name, shared by all callers for the life of the
    /// process, so two concurrent or overlapping runs of the same category never query the system
    /// at once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> InspectionGates = new();

    /// <summary>
    /// Returns the checks of all four categories flattened into one array; off Windows it returns a
    /// single skipped check instead.
    /// </summary>
    public static async Task<IReadOnlyList<TeltaRenDiagnosticCheck>> InspectAsync(string coreExecutable, CancellationToken token)
    {
        if (!OperatingSystem.IsWindows())
        {
            return [new TeltaRenDiagnosticCheck("windows", "skipped", "NOT_WINDOWS", "Windows 系统检查", "当前不是 Windows", 0)];
        }

        // The lambdas guard the Windows-only inspections and yield an empty list off Windows;
        // adapters needs no guard because InspectAdapters only uses cross-platform APIs.
        var tasks = new[]
        {
            ReadBoundedAsync("permissions", () => OperatingSystem.IsWindows() ? InspectPermissions() : [], token),
            ReadBoundedAsync("adapters", InspectAdapters, token),
            ReadBoundedAsync("firewall", () => OperatingSystem.IsWindows() ? InspectFirewall(coreExecutable) : [], token),
            ReadBoundedAsync("services", () => OperatingSystem.IsWindows() ? InspectServices() : [], token)
        };
        // Task.WhenAll keeps input order, so the output is grouped as permissions, adapters,
        // firewall, then services, whichever finishes first.
        return (await Task.WhenAll(tasks)).SelectMany(x => x).ToArray();
    }

    /// <summary>
    /// Runs one inspection on the thread pool behind its category gate and never throws for
    /// inspection errors or timeouts. Each problem becomes an unknown check: BUSY if the gate is
    /// held, UNAVAILABLE if inspect throws, TIMEOUT after five seconds. Cancellation of token still
    /// propagates as an exception.
    /// </summary>
    private static async Task<IReadOnlyList<TeltaRenDiagnosticCheck>> ReadBoundedAsync(string category, Func<IReadOnlyList<TeltaRenDiagnosticCheck>> inspect, CancellationToken token)
    {
        var gate = InspectionGates.GetOrAdd(category, _ => new SemaphoreSlim(1, 1));
        // A zero wait returns false at once when another call still holds the gate, so callers get
        // a BUSY check instead of queuing behind a hung query.
        if (!await gate.WaitAsync(0, token))
        {
            return [new TeltaRenDiagnosticCheck(
                category,
                "unknown",
                "SYSTEM_CHECK_BUSY",
                CategoryLabel(category),
                "上次系统查询尚未返回，未重复启动查询",
                0)];
        }
        var timer = Stopwatch.StartNew();
        // The gate is released inside the worker, not in this method, so after a timeout it stays
        // held until the abandoned inspect finally returns; until then every new call for this
        // category reports BUSY.
        var task = Task.Run(() =>
        {
            try
            {
                return inspect();
            }
            catch (Exception ex)
            {
                return [new TeltaRenDiagnosticCheck(
                    category,
                    "unknown",
                    "SYSTEM_CHECK_UNAVAILABLE",
                    CategoryLabel(category),
                    TeltaRenDiagnosticProbes.ErrorCode(ex),
                    0)];
            }
            finally
            {
                gate.Release();
            }
        });
        try
        {
            // WaitAsync only stops waiting; the worker task keeps running after a timeout or
            // cancellation.
            return await task.WaitAsync(TimeSpan.FromSeconds(5), token);
        }
        catch (TimeoutException)
        {
            // Only the timeout case reports the elapsed time, which will be slightly over 5000 ms.
            return [new TeltaRenDiagnosticCheck(
                category,
                "unknown",
                "SYSTEM_CHECK_TIMEOUT",
                CategoryLabel(category),
                "系统查询超过 5 秒；此项未验证",
                timer.ElapsedMilliseconds)];
        }
    }

    /// <summary>
    /// Maps the four category keys to display labels; any other key is shown as it stands.
    /// </summary>
    private static string CategoryLabel(string category) => category switch
    {
        "permissions" => "权限与代理策略",
        "adapters" => "网卡配置",
        "firewall" => "Windows 防火墙",
        "services" => "系统服务",
        _ => category
    };

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<TeltaRenDiagnosticCheck> InspectPermissions()
    {
        var checks = new List<TeltaRenDiagnosticCheck>();
        // The identity is disposed at the end of the method; the principal built from it is only
        // used on the next line.
        using var identity = WindowsIdentity.GetCurrent();
        // The membership check for the Administrators role decides between ADMIN_TOKEN and
        // STANDARD_TOKEN; both are reported as info, never as a failure.
        var elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        checks.Add(new TeltaRenDiagnosticCheck("runtime", "info", "RUNTIME_CONTEXT", "运行环境", $"Windows {Environment.OSVersion.Version}；系统 {RuntimeInformation.OSArchitecture}；进程 {RuntimeInformation.ProcessArchitecture}；.NET {Environment.Version}", 0));
        checks.Add(new TeltaRenDiagnosticCheck("privilege", "info", elevated ? "ADMIN_TOKEN" : "STANDARD_TOKEN", "运行权限", elevated ? "管理员令牌；不代表可以绕过企业策略或安全软件" : "普通用户令牌；普通系统代理不要求管理员，防火墙等系统修改可能需要授权", 0));
        try
        {
            // Opening with writable=true asks for write access without writing anything: null
            // means the key is missing, and a denial surfaces as one of the two caught exceptions.
            using var proxyKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
            checks.Add(new TeltaRenDiagnosticCheck("proxy_permission", proxyKey == null ? "unknown" : "pass", proxyKey == null ? "PROXY_KEY_MISSING" : "PROXY_KEY_WRITABLE", "代理写入权限", proxyKey == null ? "未找到当前用户代理设置" : "可打开代理设置的写入句柄；实际写入后仍须核验", 0));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            checks.Add(new TeltaRenDiagnosticCheck("proxy_permission", "fail", "PROXY_WRITE_DENIED", "代理写入权限", "当前用户无权写入代理设置；需要管理员或设备管理方处理权限", 0));
        }
        // Checks the same two policy paths under both HKCU and HKLM, producing exactly two
        // proxy_policy checks whose labels are prefixed with the hive name.
        foreach (var (hive, label) in new[] { (Microsoft.Win32.Registry.CurrentUser, "用户"), (Microsoft.Win32.Registry.LocalMachine, "计算机") })
        {
            using var key = hive.OpenSubKey(@"Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings");
            using var ieKey = hive.OpenSubKey(@"Software\Policies\Microsoft\Internet Explorer\Control Panel");
            // ProxySettingsPerUser equal to 0 is read as proxy set per machine; a missing value or
            // a non-int value counts as false.
            var computerProxy = key?.GetValue("ProxySettingsPerUser") is int per && per == 0;
            // Any non-zero int Proxy value under the Control Panel policy counts as the proxy UI
            // being restricted.
            var uiRestricted = ieKey?.GetValue("Proxy") is int ui && ui != 0;
            checks.Add(new TeltaRenDiagnosticCheck("proxy_policy", computerProxy || uiRestricted ? "warning" : "info", computerProxy || uiRestricted ? "PROXY_POLICY_PRESENT" : "PROXY_POLICY_NOT_FOUND", label + "代理策略", $"按计算机设置代理={computerProxy}；代理界面限制={uiRestricted}。这里只检查已知注册表策略，不代表全部企业策略。", 0));
        }
        // Only variable names are kept, never their values; a variable set to whitespace counts as
        // unset.
        var proxyVariables = new[] { "HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY", "NO_PROXY" }.Where(x => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(x))).ToArray();
        checks.Add(new TeltaRenDiagnosticCheck("proxy_environment", "info", "PROXY_ENVIRONMENT", "环境变量代理", proxyVariables.Length == 0 ? "当前进程没有常见代理环境变量" : "已设置 " + string.Join(", ", proxyVariables) + "；可能影响使用默认代理的请求；不记录变量值", 0));
        var executableDirectory = new Uri(Path.GetFullPath(AppContext.BaseDirectory));
        var temporaryDirectory = new Uri(Path.GetFullPath(Path.GetTempPath()));
        if (temporaryDirectory.IsBaseOf(executableDirectory))
        {
            checks.Add(new TeltaRenDiagnosticCheck("install_location", "warning", "TEMPORARY_INSTALL_LOCATION", "安装位置", "程序在临时目录运行；请确认已经完整解压，临时目录可能被清理", 0));
        }
        return checks;
    }

    /// <summary>
    /// Produces one check per active non-loopback adapter, or a single NO_ACTIVE_ADAPTER warning
    /// when none qualify. A failure reading one adapter becomes an unknown check for it alone, and
    /// the loop carries on with the rest.
    /// </summary>
    private static IReadOnlyList<TeltaRenDiagnosticCheck> InspectAdapters()
    {
        var checks = new List<TeltaRenDiagnosticCheck>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            try
            {
                var properties = adapter.GetIPProperties();
                var addresses = properties.UnicastAddresses.Select(x => x.Address).ToArray();
                var ipv4 = addresses.Count(x => x.AddressFamily == AddressFamily.InterNetwork);
                var ipv6 = addresses.Count(x => x.AddressFamily == AddressFamily.InterNetworkV6);
                // VPN adapters can legitimately have no default gateway, so the gateway is not
                // checked. A usable adapter has at least one non-loopback, non-link-local address.
                var usable = addresses.Any(x => !IPAddress.IsLoopback(x) && !IsLinkLocal(x) && !x.Equals(IPAddress.Any) && !x.Equals(IPAddress.IPv6Any));
                checks.Add(new TeltaRenDiagnosticCheck(
                    "adapter",
                    usable ? "info" : "warning",
                    usable ? "ADAPTER_ADDRESS_PRESENT" : "ADAPTER_LINK_LOCAL_ONLY",
                    "活动网卡",
                    $"网卡指纹 {TeltaRenDiagnosticProbes.Fingerprint(adapter.Id)}；类型 {adapter.NetworkInterfaceType}；IPv4={ipv4}，IPv6={ipv6}，DNS={properties.DnsAddresses.Count}；{(usable ? "存在非链路本地地址" : "未取得非链路本地地址，请检查 DHCP/网络接入")}。不以默认网关是否存在判断 VPN 可用性。",
                    0));
            }
            catch (Exception ex) { checks.Add(new TeltaRenDiagnosticCheck("adapter", "unknown", "ADAPTER_QUERY_FAILED", "活动网卡", TeltaRenDiagnosticProbes.ErrorCode(ex), 0)); }
        }
        // Every adapter that passed the filter added exactly one check, success or failure, so an
        // empty list here means no adapter was Up.
        if (checks.Count == 0)
        {
            checks.Add(new TeltaRenDiagnosticCheck("adapter", "warning", "NO_ACTIVE_ADAPTER", "活动网卡", "没有处于启用状态的非回环网卡，请检查网络连接", 0));
        }
        return checks;
    }

    public static bool IsLinkLocal(IPAddress address)
    {
        // Any family other than IPv6 is judged on its first two bytes, so this expects a four-byte
        // IPv4 address there.
        var bytes = address.GetAddressBytes();
        return address.AddressFamily == AddressFamily.InterNetworkV6
            ? address.IsIPv6LinkLocal
            : bytes[0] == 169 && bytes[1] == 254;
    }

    /// <summary>
    /// Reads Windows Firewall state through the HNetCfg.FwPolicy2 COM object. It reports the local
    /// policy state and each active profile. It also lists enabled block rules whose program path
    /// equals this process or the core executable, within the active profiles. COM objects are
    /// released in finally blocks even when reading fails; exceptions outside the per-rule loop
    /// escape to ReadBoundedAsync.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<TeltaRenDiagnosticCheck> InspectFirewall(string coreExecutable)
    {
        dynamic? manager = null;
        dynamic? rules = null;
        var checks = new List<TeltaRenDiagnosticCheck>();
        try
        {
            // Passing true makes a missing ProgID throw, which ReadBoundedAsync turns into
            // SYSTEM_CHECK_UNAVAILABLE.
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!;
            manager = Activator.CreateInstance(type);
            // A bit mask of the currently active profile types; it filters both the per-profile
            // loop and the rule matching below.
            int profiles = manager.CurrentProfileTypes;
            int local = manager.LocalPolicyModifyState;
            checks.Add(new TeltaRenDiagnosticCheck(
                "firewall_policy",
                local == 0 ? "info" : "warning",
                local == 0 ? "FIREWALL_LOCAL_POLICY" : "FIREWALL_POLICY_RESTRICTED",
                "防火墙策略",
                $"活动配置={profiles}；本地策略生效状态={local}（0=可生效，1=组策略覆盖，2=入站被阻止）；不等于当前进程有修改权限",
                0));
            // Tests each of the three profile flag bits against the mask; e.g. profiles=5 inspects
            // profiles 1 and 4 and skips 2.
            foreach (var profile in new[] { 1, 2, 4 }.Where(x => (x & profiles) != 0))
            {
                bool enabled = manager.FirewallEnabled[profile];
                int defaultOutbound = manager.DefaultOutboundAction[profile];
                // A profile is flagged as a warning only when it is enabled and its default
                // outbound action is 0, which the message renders as block.
                checks.Add(new TeltaRenDiagnosticCheck("firewall_profile", enabled && defaultOutbound == 0 ? "warning" : "info", "FIREWALL_PROFILE", "防火墙配置", $"配置 {profile}：启用={enabled}；默认出站={(defaultOutbound == 0 ? "阻止" : "允许")}。默认阻止时需检查对应允许规则，不能仅凭此项认定已拦截。", 0));
            }
            rules = manager.Rules;
            // Full paths compared case-insensitively; the null and whitespace filter on the next
            // line keeps an empty core path or an unknown process path out of the set.
            var allowedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in new[] { Environment.ProcessPath, coreExecutable }.Where(x => !String.IsNullOrWhiteSpace(x)))
                allowedPaths.Add(Path.GetFullPath(candidate!));
            int matchingBlocks = 0, unreadableRules = 0;
            // Each rule is cast with dynamic and released in its own finally. One unreadable rule
            // only raises unreadableRules and never aborts the scan.
            foreach (var item in (System.Collections.IEnumerable)rules)
            {
                try
                {
                    dynamic rule = item;
                    // Skips rules that are disabled, whose action is not 0 (block), or that share
                    // no profile bit with the active profiles.
                    if (!(bool)rule.Enabled || (int)rule.Action != 0 || ((int)rule.Profiles & profiles) == 0) continue;
                    string? application = (string?)rule.ApplicationName;
                    // Rule paths may contain environment variables, so %ProgramFiles%\x\core.exe
                    // is expanded and normalised before the case-insensitive match against
                    // allowedPaths.
                    if (String.IsNullOrWhiteSpace(application) || !allowedPaths.Contains(Path.GetFullPath(Environment.ExpandEnvironmentVariables(application)))) continue;
                    matchingBlocks++;
                    checks.Add(new TeltaRenDiagnosticCheck("firewall_rule", "warning", "FIREWALL_BLOCK_CANDIDATE", "程序阻止规则", $"规则指纹 {TeltaRenDiagnosticProbes.Fingerprint((string?)rule.Name)}；方向={(int)rule.Direction}；协议={(int)rule.Protocol}。规则匹配程序路径与活动配置，但仍需核对接口、地址及端口范围；未自动禁用规则。", 0));
                }
                catch { unreadableRules++; }
                finally { ReleaseCom(item); }
            }
            // Always added once after the scan, so the total of matched and unreadable rules is
            // reported even when both are zero; any unreadable rule makes this check unknown.
            checks.Add(new TeltaRenDiagnosticCheck("firewall_scope", unreadableRules > 0 ? "unknown" : "info", "FIREWALL_SCOPE_LIMIT", "防火墙检查范围", $"程序路径匹配的阻止规则={matchingBlocks}；无法读取的规则={unreadableRules}。未检查所有全局/IPsec/WFP/第三方安全软件过滤器；没有匹配规则不等于没有拦截。", 0));
            return checks;
        }
        finally
        {
            // Rules is released before the manager it came from; both calls accept null in case
            // creation failed part way.
            ReleaseCom(rules);
            ReleaseCom(manager);
        }
    }

    private static void ReleaseCom(object? value)
    {
        // FinalReleaseComObject drops every runtime reference to the COM object at once, so the
        // object must not be used after this call; non-COM values are ignored.
        if (OperatingSystem.IsWindows() && value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<TeltaRenDiagnosticCheck> InspectServices()
    {
        var checks = new List<TeltaRenDiagnosticCheck>();
        // The query names exactly five services; the count check below relies on that number.
        using var searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT Name, State, StartMode FROM Win32_Service WHERE Name='BFE' OR Name='MpsSvc' OR Name='Dnscache' OR Name='Dhcp' OR Name='W32Time'");
        // The WMI timeout of four seconds stays under the five-second limit in ReadBoundedAsync,
        // so a slow WMI call is more likely to fail here than to leave the category gate held.
        searcher.Options.Timeout = TimeSpan.FromSeconds(4);
        using var results = searcher.Get();
        foreach (ManagementObject service in results)
        {
            // Each returned ManagementObject is disposed as soon as its three properties have been
            // read.
            using (service)
            {
                var name = Convert.ToString(service["Name"]);
                var state = Convert.ToString(service["State"]);
                var startMode = Convert.ToString(service["StartMode"]);
                // This lists relevant Windows services and their state, but does not evaluate whether
                // the stopped services are actually required. Static-IP networks do not need DHCP, the
                // system time service may be stopped on a healthy offline/VM system, etc.
                checks.Add(new TeltaRenDiagnosticCheck("service", state == "Running" ? "info" : "warning", "SYSTEM_SERVICE_STATE", "网络相关服务", $"{name}：{state}，启动方式 {startMode}。停止不必然导致故障（例如静态 IP 不依赖 DHCP）；未擅自更改系统服务。", 0));
            }
        }
        // Any service that is missing from the result, e.g. not installed, brings the count below
        // five and adds one unknown check that does not say which service was absent.
        if (checks.Count != 5)
        {
            checks.Add(new TeltaRenDiagnosticCheck("services", "unknown", "SYSTEM_SERVICES_INCOMPLETE", "系统服务", "没有返回全部五项服务状态，缺失项未验证", 0));
        }
        return checks;
    }

    /// <summary>
    /// Sends 16 random bytes over loopback on ports chosen by the system, and passes only if the
    /// same bytes come back. A mismatch, error or the internal 3-second timeout returns a fail
    /// check; only cancellation of the caller's token propagates.
    /// </summary>
    public static async Task<TeltaRenDiagnosticCheck> LoopbackAsync(bool udp, CancellationToken token)
    {
        // 3-second timeout so a hung loopback probe cannot stall diagnostics.
        token.ThrowIfCancellationRequested();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        var check = udp ? "loopback_udp" : "loopback_tcp";
        var timer = Stopwatch.StartNew();
        try
        {
            var payload = RandomNumberGenerator.GetBytes(16);
            if (udp)
            {
                // Binding both sockets to port 0 lets the OS pick free ports, so the probe never
                // collides with a fixed port.
                using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                await client.SendAsync(payload, (IPEndPoint)server.Client.LocalEndPoint!, timeout.Token);
                var received = await server.ReceiveAsync(timeout.Token);
                // A mismatched datagram is turned into an IOException so the shared catch reports
                // it as LOOPBACK_FAILED.
                if (!received.Buffer.SequenceEqual(payload)) throw new IOException();
            }
            else
            {
                using var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                using var client = new TcpClient();
                // Connect runs before Accept; the pending connection sits in the listener backlog
                // until AcceptTcpClientAsync takes it.
                await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, timeout.Token);
                using var server = await listener.AcceptTcpClientAsync(timeout.Token);
                await client.GetStream().WriteAsync(payload, timeout.Token);
                var received = new byte[payload.Length];
                // ReadExactlyAsync waits for all 16 bytes, so a TCP segment split across reads
                // cannot cause a false mismatch.
                await server.GetStream().ReadExactlyAsync(received, timeout.Token);
                if (!received.SequenceEqual(payload)) throw new IOException();
            }
            return new TeltaRenDiagnosticCheck(check, "pass", "LOOPBACK_OK", udp ? "本地 UDP" : "本地 TCP", "随机回环端口收发通过；不代表核心进程被允许，也不代表节点出站可用", timer.ElapsedMilliseconds);
        }
        catch (Exception ex) when (!token.IsCancellationRequested) { return new TeltaRenDiagnosticCheck(check, "fail", "LOOPBACK_FAILED", udp ? "本地 UDP" : "本地 TCP", TeltaRenDiagnosticProbes.ErrorCode(ex), timer.ElapsedMilliseconds); }
    }

    /// <summary>
    /// Returns one route check per distinct resolved address, an empty list off Windows, or a
    /// single unknown check when resolution yields nothing or fails. Cancellation of token
    /// propagates.
    /// </summary>
    public static async Task<IReadOnlyList<TeltaRenDiagnosticCheck>> RoutesAsync(string host, CancellationToken token)
    {
        // Re-resolve for the route lookup and bound it with the same 3-second timeout.
        token.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            var addresses = IPAddress.TryParse(host, out var literal)
                ? new[] { literal }
                : await Dns.GetHostAddressesAsync(host, timeout.Token);
            if (addresses.Length == 0) return [new TeltaRenDiagnosticCheck("target_route", "unknown", "TARGET_DNS_EMPTY", "目标系统路由", "域名没有返回地址，无法查询路由", 0)];
            return addresses.Distinct().Select(address =>
            {
                // Serialising an endpoint with port 0 yields the sockaddr layout for the address
                // family, which is copied byte by byte into the array the native call expects.
                var endpoint = new IPEndPoint(address, 0).Serialize();
                var destination = new byte[endpoint.Size];
                for (var i = 0; i < destination.Length; i++) destination[i] = endpoint[i];
                // The interface index is printed even on failure, where it carries no meaning;
                // only result tells success (0) from a system error code.
                var result = GetBestInterfaceEx(destination, out var interfaceIndex);
                return new TeltaRenDiagnosticCheck("target_route", result == 0 ? "info" : "warning", result == 0 ? "TARGET_ROUTE_FOUND" : "TARGET_ROUTE_UNAVAILABLE", "目标系统路由", $"{address.AddressFamily}/{TeltaRenDiagnosticProbes.Fingerprint(address.ToString())}；接口索引={interfaceIndex}；系统错误={result}。路由存在不等于节点可达，未自动删除其他 VPN 路由。", 0);
            }).ToArray();
        }
        catch (Exception ex) when (!token.IsCancellationRequested) { return [new TeltaRenDiagnosticCheck("target_route", "unknown", "TARGET_ROUTE_QUERY_FAILED", "目标系统路由", TeltaRenDiagnosticProbes.ErrorCode(ex), 0)]; }
    }

    /// <summary>
    /// Pass means at least one address came back; a literal IP always passes with one address and
    /// no DNS query. The timer covers the lookup, and any failure short of caller cancellation
    /// becomes SYSTEM_DNS_FAILED.
    /// </summary>
    public static async Task<TeltaRenDiagnosticCheck> ResolveAsync(string host, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var timer = Stopwatch.StartNew();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            var addresses = IPAddress.TryParse(host, out var address) ? new[] { address } : await Dns.GetHostAddressesAsync(host, timeout.Token);
            return new TeltaRenDiagnosticCheck("system_dns", addresses.Length > 0 ? "pass" : "fail", addresses.Length > 0 ? "SYSTEM_DNS_OK" : "SYSTEM_DNS_EMPTY", "系统域名解析", $"目标指纹 {TeltaRenDiagnosticProbes.Fingerprint(host)}；返回 IPv4={addresses.Count(x => x.AddressFamily == AddressFamily.InterNetwork)}，IPv6={addresses.Count(x => x.AddressFamily == AddressFamily.InterNetworkV6)}；不等于地址正确或节点可达", timer.ElapsedMilliseconds);
        }
        catch (Exception ex) when (!token.IsCancellationRequested) { return new TeltaRenDiagnosticCheck("system_dns", "fail", "SYSTEM_DNS_FAILED", "系统域名解析", TeltaRenDiagnosticProbes.ErrorCode(ex), timer.ElapsedMilliseconds); }
    }

    /// <summary>
    /// Runs the system's ipconfig.exe with /flushdns under a 5-second limit and reports its exit
    /// code. A non-zero exit or a start failure is a warning, not a failure.
    /// </summary>
    public static async Task<TeltaRenDiagnosticCheck> FlushDnsCacheAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows()) return new TeltaRenDiagnosticCheck("dns_cache", "skipped", "NOT_WINDOWS", "DNS 缓存刷新", "当前不是 Windows", 0);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        // The full path from the System folder is used, and arguments go through ArgumentList
        // without a shell.
        using var process = new Process { StartInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ipconfig.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, ArgumentList = { "/flushdns" } } };
        bool started = false;
        try
        {
            // started is set only after Start returns, so the finally block never touches a
            // process that was never launched.
            started = process.Start();
            if (!started) throw new InvalidOperationException();
            // Both pipes are drained concurrently with the exit wait, so a full output buffer
            // cannot keep the child from exiting.
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var error = process.StandardError.ReadToEndAsync(timeout.Token);
            await Task.WhenAll(output, error, process.WaitForExitAsync(timeout.Token));
            return new TeltaRenDiagnosticCheck("dns_cache", process.ExitCode == 0 ? "info" : "warning", process.ExitCode == 0 ? "DNS_CACHE_FLUSHED" : "DNS_CACHE_FLUSH_FAILED", "DNS 缓存刷新", $"命令退出码={process.ExitCode}；是否修复以之后的解析和联网复测为准。未更改 DNS 服务器或 hosts 文件。", 0);
        }
        catch (Exception ex) when (!token.IsCancellationRequested) { return new TeltaRenDiagnosticCheck("dns_cache", "warning", "DNS_CACHE_FLUSH_FAILED", "DNS 缓存刷新", TeltaRenDiagnosticProbes.ErrorCode(ex), 0); }
        finally
        {
            // Runs on every exit path, including timeout and caller cancellation: an unfinished
            // process tree is killed and given up to two more seconds. Any error here is swallowed
            // so it cannot replace the result.
            if (started)
            {
                try
                {
                    if (!process.HasExited) process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2));
                }
                catch { }
            }
        }
    }
}
