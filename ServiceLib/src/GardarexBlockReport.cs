/*
 * Result records of a blocking check: one probe per test, with a nullable outcome, milliseconds
 * and detail, and a report joining the verdict, per-area outcomes and all probes.
 */
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Models;

namespace ServiceLib;

public sealed record GardarexProbe(string Name, bool? Ok, int Ms = 0, string? Detail = null);

public sealed record GardarexBlockReport(
    EV2pnBlockVerdict Verdict,
    bool DirectChecked,
    bool? RussianSites,
    bool? ForeignSites,
    bool? ServerReachable,
    bool? QuicWorks,
    bool? ProxySmall,
    bool? ProxyLarge,
    long LargeBytes,
    IReadOnlyList<GardarexProbe> Probes);
