// The enums of the Gardarex family: the values its files name, in the order the wire and the
// status text rely on (the wire strings are the ToString() names).
namespace ServiceLib.Enums;

/// <summary>What the command line and MCP may do: nothing (default), read, or change the connection.</summary>
public enum EV2pnControlLevel { Off, ReadOnly, Control }

public enum EV2pnControlNotice { Connected, Disconnected, ServerChanged, ModeChanged, RouteChanged, Reverted }

/// <summary>The three Gardarex routing presets.</summary>
public enum EV2pnPreset { All, RussiaDirect, BlockedOnly }

/// <summary>The overall state shown for a connection.</summary>
public enum EV2pnVerdict { Off, KillSwitch, CoreStopped, CoreFailed, Reconnecting, Connecting, Checking, LocalOnly, VpnConnected, ProxyConnected, CheckProblem }

public enum EV2pnVerdictKind { Safe, Checking, Warn, Unsafe }

public enum EV2pnProtection { Off, LocalOnly, Protected }

/// <summary>Why the core is not running.</summary>
public enum EV2pnFailure { None, StartFailed, KeepsStopping }

public enum EV2pnFailureCause { Unknown, PortBusy, BadConfig, CoreMissing, NoRights }

public enum EV2pnCoreState { Stopped, Starting, Running, Restarting, Down, Failed }

public enum EV2pnAutoAction { None, RecheckSoon, Search }

public enum EV2pnBlockVerdict { Unknown, Fine, NoInternet, Whitelist, ServerBlocked, Freeze, ProxyCut }

public enum EV2pnUpdateState { Idle, Checking, UpToDate, Available, Downloading, Ready, Failed }

/// <summary>The outcome of a subscription's last update.</summary>
public enum EV2pnSubUpdateResult { None, Ok, NotNetwork, Unreachable, Empty, Invalid, Failed, DeviceLimit, DeviceNotAccepted }

public enum EV2pnAdvice { KnownProtocol, NoTls, Udp, RealityRawTcp, BigBrandSni, NonStandardPort, Ech }

public enum GardarexChoiceReason { Fastest, Steadiest, LeastLoaded, ByPartner }

public enum GardarexReviewState { NotReviewed, Changed, Invalid, Ready }

/// <summary>Who signed a partner listing: the root keys (default) or a hub key.</summary>
public enum GardarexPartnerSigner { Root, Hub }

public enum GardarexLoginState { Waiting, Done, Failed }

public enum GardarexLoginProblem { None, NoAnswer, Used, Expired, Refused }
