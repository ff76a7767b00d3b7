/*
 * Reads the text output of the Windows route print command. It tells whether tunnel routes cover
 * the default route and which interface index a known tunnel adapter has. Both public methods
 * split the output into lines and match by position, keeping no state.
 */
namespace ServiceLib.Common;

public static class BrametiaRouteTableParser
{
    // Windows may cut non-ASCII device names in text output.
    private static readonly string[] WindowsTunInterfaceAliases =
    [
        "Xray Tunnel",
        "xray_tun",
        "singbox_tun",
        "sing-box",
        "Wintun"
    ];

    /// <summary>
    /// The two /1 routes together cover the whole IPv4 space, so both must be present.
    /// </summary>
    public static bool HasWindowsSplitDefaultRoutes(string routePrintOutput)
        => HasRoute(routePrintOutput, "0.0.0.0", "128.0.0.0")
           && HasRoute(routePrintOutput, "128.0.0.0", "128.0.0.0");

    public static int? TryGetWindowsTunInterfaceIndex(string routePrintOutput)
    {
        var lines = routePrintOutput.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < lines.Length; index++)
        {
            var rawLine = lines[index];
            if (!WindowsTunInterfaceAliases.Any(alias => rawLine.Contains(alias, StringComparison.OrdinalIgnoreCase)))
                continue;

            // An interface list line starts with the index followed by dots. A matching line
            // without a leading number is skipped, and null means no line parsed.
            if (int.TryParse(rawLine.Split('.', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim(), out var interfaceIndex))
                return interfaceIndex;
        }

        return null;
    }

    private static bool HasRoute(string routePrintOutput, string destination, string mask)
    {
        var lines = routePrintOutput.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var columns = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (columns.Length < 4)
                continue;

            if (string.Equals(columns[0], destination, StringComparison.OrdinalIgnoreCase)
                && string.Equals(columns[1], mask, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
