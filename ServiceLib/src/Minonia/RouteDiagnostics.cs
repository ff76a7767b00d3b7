/*
 * Keeps each account's route delay results as a JSON snapshot of Connection and TCP readings keyed
 * by route. RecordProbe merges one probe's delays into one column and stamps only that column's
 * time. RefreshInventory swaps in the current route list, keeps readings only for routes still
 * listed, and stores the added and removed counts from InventoryChange. Upgrade moves format-1
 * readings onto today's keys. LastMeasured gives per-column times even for older snapshots that
 * have only one shared time. Save writes the snapshot to the path that CacheFile builds.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ServiceLib.Models.Entities;

namespace ServiceLib.Minonia;

/// <summary>
/// 线路检测结果的存取：每个账号一份文件，按线路键记下 Connection 和 TCP 成绩。
/// </summary>
public static class RouteDiagnostics
{
    /// <summary>把线路的连接规格换成定长键，文件的外形不被字段长度影响。</summary>
    private static string Digest(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>显示名和连接参数共同定义线路身份，新连接不能继承旧结果。</summary>
    public static string Key(ProfileItem node) => Digest(node.Remarks + ":" + ConnectionKey(node));

    /// <summary>对比旧清单和当前清单，返回新增和移除的线路数。</summary>
    public static (int added, int removed) InventoryChange(RouteSnapshot? previous, IEnumerable<string> beforeSync, IEnumerable<string> current)
    {
        // 优先用上次保存的清单，没有时用已测线路的键，再没有时用同步前的清单
        var before = previous?.Inventory?.AsEnumerable() ?? previous?.Routes.Keys.AsEnumerable() ?? beforeSync;
        // Sets drop duplicates. For example, before {a, b} and current {b, c, c} give added 1 (c)
        // and removed 1 (a).
        var old = before.ToHashSet();
        var fresh = current.ToHashSet();
        return (fresh.Except(old).Count(), old.Except(fresh).Count());
    }

    /// <summary>
    /// 一列成绩最后一次测得的时间。旧格式没有分列的时间，只要那列有成绩就取整份记录的时间。
    /// <c>tcp</c> 为真取 TCP 的时间，否则取 Connection 的。
    /// </summary>
    public static DateTimeOffset? LastMeasured(RouteSnapshot? snapshot, bool tcp)
    {
        // A missing snapshot has never been measured.
        if (snapshot == null) return null;
        // Format 3 and later store a separate time for each column, so that time is used directly.
        if (snapshot.Format >= 3)
            return tcp ? snapshot.TcpTime : snapshot.ConnectionTime;
        // Older formats share one time, so it counts only if at least one route has a value in the
        // requested column.
        if (!snapshot.Routes.Values.Any(r => (tcp ? r.Tcp : r.Connection).HasValue)) return null;
        return snapshot.Time;
    }

    /// <summary>
    /// 把线路清单换成最新的：只保留仍在清单里的线路的旧成绩，并记下增减数和各列的测得时间。
    /// </summary>
    public static RouteSnapshot RefreshInventory(RouteSnapshot? previous, IEnumerable<string> before, string[] current)
    {
        // The counts are taken against the previous snapshot before its routes are filtered.
        var (added, removed) = InventoryChange(previous, before, current);
        // 没有旧成绩的线路不写进去
        var routes = current.Distinct()
            .Where(key => previous?.Routes.ContainsKey(key) ?? false)
            .ToDictionary(k => k, k => previous!.Routes[k]);
        // Column times pass through LastMeasured, so an older snapshot rewritten as format 3 keeps
        // its effective time for each column.
        return new RouteSnapshot(previous?.Time ?? default, routes, Format: RecordFormat, Added: added, Removed: removed, Inventory: current,
            ConnectionTime: LastMeasured(previous, tcp: false),
            TcpTime: LastMeasured(previous, tcp: true));
    }

    /// <summary>
    /// 记下一次检测的结果，已有的成绩保留；<c>tcp</c> 决定写入 TCP 还是 Connection 那列，
    /// 并只更新那一列的测得时间。
    /// </summary>
    public static RouteSnapshot RecordProbe(RouteSnapshot? previous, Dictionary<string, int> measured, bool tcp, DateTimeOffset time, string[]? baseline)
    {
        // The previous snapshot's dictionary is copied, so it is not changed.
        var routes = new Dictionary<string, RouteReading>(previous?.Routes ?? []);
        foreach (var (key, delay) in measured)
        {
            // A route with no reading starts with both columns null, and "with" keeps the column
            // not being written.
            var reading = routes.GetValueOrDefault(key) ?? new RouteReading(null, null);
            routes[key] = tcp ? reading with { Tcp = delay } : reading with { Connection = delay };
        }
        // The inventory comes from the previous list, else the previous route keys, else the
        // baseline. Only the probed column gets the new time.
        return new RouteSnapshot(time, routes, Format: RecordFormat, Added: previous?.Added, Removed: previous?.Removed, Inventory: previous?.Inventory ?? previous?.Routes.Keys.ToArray() ?? baseline,
            ConnectionTime: tcp ? LastMeasured(previous, tcp: false) : time, TcpTime: tcp ? time : LastMeasured(previous, tcp: true));
    }

    /// <summary>
    /// 线路的连接规格序列化成的稳定键。只含连接相关的字段，不含显示名。
    /// </summary>
    public static string ConnectionKey(ProfileItem node) => Digest(JsonSerializer.Serialize(new
    {
        node.Address,
        node.Port,
        node.ConfigType,
        node.Network,
        node.StreamSecurity,
        node.Password,
        node.Sni,
        node.PublicKey,
        node.ShortId,
        node.SpiderX,
        node.Mldsa65Verify,
        node.Fingerprint,
        node.Username,
        node.Alpn,
        node.AllowInsecure,
        node.Cert,
        node.CertSha,
        node.EchConfigList,
        node.VerifyPeerCertByName,
        node.MuxEnabled,
        node.Finalmask,
        node.ProtoExtra,
        node.TransportExtra,
        node.CoreType,
        node.PreSocksPort,
    }));

    /// <summary>
    /// 把旧格式的结果换成当前键：按已保存的线路重算旧键，找得到的成绩搬到新键下。
    /// </summary>
    public static RouteSnapshot Upgrade(RouteSnapshot old, IEnumerable<ProfileItem> saved)
    {
        // Format 2 and later already use the current keys.
        if (old.Format >= 2) return old;
        var routes = new Dictionary<string, RouteReading>();
        foreach (var node in saved)
        {
            // The format-1 key hashed fewer fields, with Remarks inside the JSON, so it must be
            // rebuilt exactly as it was to match.
            var legacy = Digest(JsonSerializer.Serialize(new
            {
                node.Address,
                node.Port,
                node.ConfigType,
                node.Network,
                node.StreamSecurity,
                node.Remarks,
                node.Password,
                node.Sni,
                node.PublicKey,
            }));
            // Readings whose old key matches no saved profile are dropped.
            if (old.Routes.TryGetValue(legacy, out var cached)) routes[Key(node)] = cached;
        }
        // There are no column times here, so LastMeasured falls back to the shared Time for this
        // format 2 result.
        return new RouteSnapshot(old.Time, routes, Format: 2);
    }

    /// <summary>
    /// 写盘：先写进同目录的临时文件，再替换目标文件，读取时不会读到写到一半的文件。
    /// </summary>
    public static void Save(string path, RouteSnapshot snapshot)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random name in the same folder keeps two concurrent saves from sharing one temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(snapshot));
            // After a successful move the temp file is gone, so the finally block only removes it
            // when writing or moving fails.
            File.Move(temp, path, overwrite: true);
        }
        finally { File.Delete(temp); }
    }

    /// <summary>账号按摘要写成文件名，文件名不含账号原文。</summary>
    public static string CacheFile(string account) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MinoNiaProxy", "route-tests", Digest(account.Trim()) + ".json");

    /// <summary>结果格式的版本。</summary>
    private const int RecordFormat = 3;
}
