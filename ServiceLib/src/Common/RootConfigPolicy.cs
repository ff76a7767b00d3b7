/*
 * Parses a core's JSON config and walks each object and array depth-first, refusing the run at the
 * first value that breaks a rule and handing back a short reason. Walk pushes a Frame for every
 * container onto one shared list and pops it when done, so a rule can ask where a value sits, such
 * as whether an object is an element of the top-level inbounds array. Visit sends nested
 * containers back to Walk and string values to CheckValue; numbers, booleans and nulls pass
 * unchecked. Check accepts only the two kinds that KindOf returns.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ServiceLib.Common;

// Checks a core's JSON config before a run with root rights is authorised. A run is
// refused if any value would let the core:
//   - write a file,
//   - run a script,
//   - read a path outside the install folder,
//   - listen beyond loopback.
// The reason for a refusal is handed back to the user.
public static class RootConfigPolicy
{
    public const string RefusedMarker = "obrolin-core-root: refused";

    /// <summary>
    /// One level of the walk: the property name the container sits under ("[]" for an array element
    /// and for the root) and the container's string type member, or empty.
    /// </summary>
    private sealed record Frame(string Key, string Type);

    /// <summary>
    /// Only the file name counts, so any folder is ignored; null means Check would refuse the core
    /// as unknown.
    /// </summary>
    public static string? KindOf(string coreFile)
    {
        switch (Path.GetFileName(coreFile))
        {
            case "sing-box":
            case "sing-box-client":
                return "sing-box";
            case "xray":
                return "xray";
            default:
                return null;
        }
    }

    /// True when the run may continue; otherwise reason says why.
    public static bool Check(string json, string kind, string installBin, out string reason)
    {
        if (kind != "sing-box" && kind != "xray")
        {
            reason = "unknown core";
            return false;
        }

        JsonDocument document;
        try
        {
            // Comments and trailing commas make parsing fail, and the parser's message becomes
            // part of the refusal reason.
            document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Disallow,
                AllowTrailingCommas = false
            });
        }
        catch (JsonException e)
        {
            reason = "not plain JSON (" + e.Message + ")";
            return false;
        }

        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                reason = "incomplete config";
                return false;
            }

            // The root enters with key "[]" and an empty frame list. Trailing slashes come off
            // installBin so IsInside can append exactly one, and a null result from Walk becomes
            // the empty reason that means pass.
            reason = Walk(document.RootElement, "[]", [], kind, installBin.TrimEnd('/')) ?? "";
            return reason.Length == 0;
        }
    }

    private static string? Walk(JsonElement container, string key, List<Frame> frames, string kind, string here)
    {
        // Only an object whose type member is a string gets a type; arrays, and objects without
        // one, get an empty type.
        var type = container.ValueKind == JsonValueKind.Object
            && container.TryGetProperty("type", out var t)
            && t.ValueKind == JsonValueKind.String
            ? t.GetString() ?? ""
            : "";

        frames.Add(new Frame(key, type));
        try
        {
            switch (container.ValueKind)
            {
                case JsonValueKind.Object:
                    // A v2ray_api object anywhere in a sing-box config is refused without looking
                    // inside it.
                    if (kind == "sing-box" && key == "v2ray_api")
                    {
                        return "v2ray_api";
                    }

                    // Count 3 with these keys means a direct element of the top-level services
                    // array (root, services, element).
                    if (kind == "sing-box" && frames.Count == 3
                        && frames[1].Key == "services" && frames[2].Key == "[]")
                    {
                        return "sing-box services";
                    }

                    // Children are checked before this object's own listen and endpoint rules, so
                    // a refusal found deeper is the one reported.
                    foreach (var member in container.EnumerateObject())
                    {
                        var r = Visit(member.Name, member.Value, frames, kind, here);
                        if (r != null)
                        {
                            return r;
                        }
                    }

                    if (frames.Count == 3 && frames[1].Key == "inbounds" && frames[2].Key == "[]")
                    {
                        // A tun inbound binds to no address; any other inbound must listen on loopback.
                        var protocol = StringMember(container, kind == "xray" ? "protocol" : "type");
                        if (protocol != "tun" && !IsLoopbackListen(StringMember(container, "listen")))
                        {
                            return "inbound not on loopback";
                        }
                    }
                    else
                    {
                        var listen2 = StringMember(container, "listen");
                        if (listen2 is { Length: > 0 } && !IsLoopbackListen(listen2))
                        {
                            return "listener not on loopback";
                        }
                    }

                    if (kind == "sing-box" && frames.Count == 3
                        && frames[1].Key == "endpoints" && frames[2].Key == "[]"
                        && StringMember(container, "type") != "wireguard")
                    {
                        return "sing-box endpoint other than WireGuard";
                    }

                    // Even a WireGuard endpoint is refused if it has a listen_port member,
                    // whatever its value type.
                    if (kind == "sing-box" && frames.Count == 3
                        && frames[1].Key == "endpoints" && frames[2].Key == "[]"
                        && container.TryGetProperty("listen_port", out _))
                    {
                        return "endpoint listen_port";
                    }

                    // A clash_api object must have both a loopback external_controller and a
                    // non-empty secret; a missing external_controller counts as not loopback.
                    if (kind == "sing-box" && key == "clash_api"
                        && !(IsLoopbackListen(StringMember(container, "external_controller"))
                             && !string.IsNullOrEmpty(StringMember(container, "secret"))))
                    {
                        return "control API not on loopback with a secret";
                    }

                    break;
                case JsonValueKind.Array:
                    foreach (var item in container.EnumerateArray())
                    {
                        // Elements have no name: nested containers get the key "[]", and strings
                        // are judged under the array's own key.
                        var r = Visit(null, item, frames, kind, here);
                        if (r != null)
                        {
                            return r;
                        }
                    }

                    break;
            }

            return null;
        }
        finally
        {
            // The list is shared by the whole walk, so popping in finally keeps it balanced on
            // every early return as well as on normal exit.
            frames.RemoveAt(frames.Count - 1);
        }
    }

    private static string? Visit(string? name, JsonElement value, List<Frame> frames, string kind, string here)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
            case JsonValueKind.Array:
                return Walk(value, name ?? "[]", frames, kind, here);
            case JsonValueKind.String:
                // For a string in an array, frames[^1] is the array itself, so each entry of
                // "x":["/a","/b"] is checked as key x.
                return CheckValue(name ?? frames[^1].Key, value.GetString() ?? "", frames, kind, here);
            default:
                return null;
        }
    }

    private static string? CheckValue(string key, string value, List<Frame> frames, string kind, string here)
    {
        // The innermost container that directly holds this string.
        var frame = frames[^1];

        if (kind == "sing-box")
        {
            if (key == "type" && value == "tor")
            {
                return "tor outbound";
            }

            if (key == "output")
            {
                // Any non-empty output is refused; an empty one passes at once.
                return value.Length > 0 ? "log file" : null;
            }

            if (key is "process_path" or "process_path_regex")
            {
                // These return before the final path test, so a value such as "/usr/bin/curl" here
                // is accepted.
                return null;
            }

            // A path inside a transport object, or in an object typed https, h3 or http, is not
            // treated as a file.
            if (key == "path" && (frame.Key == "transport" || frame.Type is "https" or "h3" or "http"))
            {
                return null;
            }

            // For a path in an element of a rule_set array, e.g. with here "/opt/app/bin",
            // "/opt/app/bin/geo.srs" passes, "/etc/geo.srs" and "/opt/app/bin/../x" are refused. A
            // value that is not path-like falls to the final test and passes.
            if (key == "path" && frame.Key == "[]" && frames.Count > 1
                && frames[^2].Key == "rule_set" && IsPathLike(value))
            {
                return IsInside(value, here) ? null : "rule set outside the install folder";
            }
        }
        else
        {
            // xray log access and error may only be empty or "none"; any other value is refused.
            if (key is "access" or "error" && frame.Key == "log" && value is not ("" or "none"))
            {
                return "log file";
            }

            if (key == "script" && value.Length > 0)
            {
                return "Lua script";
            }

            // For example "ext:geo.dat:cn" passes, while "ext:../x.dat:cn" or "ext:/etc/x.dat:cn"
            // is refused.
            if ((value.StartsWith("ext:", StringComparison.OrdinalIgnoreCase)
                 || value.StartsWith("ext-", StringComparison.OrdinalIgnoreCase))
                && (value.IndexOfAny(['/', '\\']) >= 0 || value.Contains("..", StringComparison.Ordinal)))
            {
                return "ext: file outside the asset folder";
            }

            // After the ext check, path and serviceName values are accepted even if they look like
            // paths.
            if (key is "path" or "serviceName")
            {
                return null;
            }
        }

        // Every other string is refused if path-like, e.g. "/var/x" under key cert gives: file
        // path in "cert".
        return IsPathLike(value) ? "file path in \"" + key + "\"" : null;
    }

    private static string? StringMember(JsonElement container, string name)
    {
        // Null when the member is missing or not a string.
        return container.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }

    // 127.x.y.z, "localhost", "::1" or "[::1]", with an optional port; a bare ::1 takes no port.
    private static readonly Regex LoopbackListen = new(
        @"^(127\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}|localhost|::1|\[::1\])(:[0-9]{1,5})?$",
        RegexOptions.CultureInvariant);

    public static bool IsLoopbackListen(string? value)
    {
        // The pattern alone would accept "::1:8080", so that prefix is rejected here; "[::1]:8080"
        // and "localhost:80" pass, and null fails.
        return value != null && LoopbackListen.IsMatch(value) && !value.StartsWith("::1:", StringComparison.Ordinal);
    }

    private static readonly Regex DotDotSegment = new("(^|/)\\.\\.(/|$)", RegexOptions.CultureInvariant);

    internal static bool IsPathLike(string value)
    {
        // && binds before ||, so this is: starts with '/', '@' or '~', or has a whole ".." segment
        // anywhere; "a/../b" is path-like, "a..b" is not.
        return value.Length > 0 && value[0] is '/' or '@' or '~' || DotDotSegment.IsMatch(value);
    }

    /// <summary>
    /// Matches a whole "." or ".." segment.
    /// </summary>
    private static readonly Regex DotSegment = new("(^|/)\\.\\.?(/|$)", RegexOptions.CultureInvariant);

    private static bool IsInside(string value, string here)
    {
        // The trailing slash keeps "/opt/app/binx/f" out when here is "/opt/app/bin", and no "."
        // or ".." segment may appear after the prefix.
        return value.StartsWith(here + "/", StringComparison.Ordinal)
               && !DotSegment.IsMatch(value);
    }
}
