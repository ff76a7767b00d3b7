/*
 * Two immutable records: a tunnel state snapshot compared against an earlier one, and a request
 * outcome whose factories fix the Ok and Changed flags.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace ServiceLib;

public sealed record GardarexControlState(
    bool Connected,
    bool Tun,
    string Server,
    string Route,
    long Requests = 0,
    bool Failed = false)
{
    /// <summary>
    /// When this state is Failed, Connected and Tun are ignored, so a drop to disconnected returns
    /// false unless Requests, Server or Route also differ.
    /// </summary>
    public bool ChangedBySomeoneSince(GardarexControlState left) =>
        Requests != left.Requests
        || Server != left.Server
        || Route != left.Route
        || !Failed && (Connected != left.Connected || Tun != left.Tun);
}

public sealed record GardarexControlResult(
    bool Ok,
    bool Changed,
    string Message,
    string? Code = null,
    string? Detail = null)
{
    /// <summary>
    /// Done sets Ok and Changed, Already sets only Ok, and Fail sets neither and leaves Detail
    /// null.
    /// </summary>
    public static GardarexControlResult Done(string message, string? detail = null) =>
        new(true, true, message, null, detail);

    public static GardarexControlResult Already(string message) =>
        new(true, false, message, null, null);

    public static GardarexControlResult Fail(string code, string message) =>
        new(false, false, message, code);
}
