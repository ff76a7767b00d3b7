using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text.Json;

namespace ServiceLib;

/// <summary>Role-keyed palette.</summary>
public sealed record GardarexThemeColors(bool Dark, string Ground, string Surface, string Raised, string Line, string Ink, string Soft, string Muted, string Accent, string OnAccent, string AccentText, string Secondary, GardarexThemeArea Area, string Good, string Warn, string Bad, double NeutralHue, double NeutralSaturation);

/// <summary>One brand-stage environment.</summary>
public sealed record GardarexPartnerStage(string Kind, IReadOnlyList<string> Stops, string Art, string Scrim, string Ink, string Soft, string Ghost, string Solid, string OnSolid);
