using System.Runtime.InteropServices;

namespace ServiceLib.Services;

/// <summary>
/// Interfaces that carry an IPv4 default route (0.0.0.0/0), best metric first, read from the
/// Windows routing table (iphlpapi GetIpForwardTable).
/// </summary>
public static class WindowsDefaultRoutes
{
    private const int RowInts = 14; // MIB_IPFORWARDROW: 14 DWORDs
    private const int Dest = 0, Mask = 1, IfIndex = 4, Metric1 = 9;

    [DllImport("iphlpapi.dll")]
    private static extern int GetIpForwardTable(IntPtr table, ref int size, bool order);

    public static IReadOnlyList<int> Interfaces()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }
        var size = 0;
        GetIpForwardTable(IntPtr.Zero, ref size, false);
        if (size <= 0)
        {
            return [];
        }
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (GetIpForwardTable(buffer, ref size, false) != 0)
            {
                return [];
            }
            var count = Marshal.ReadInt32(buffer);
            var routes = new List<(int Index, uint Metric)>();
            for (var i = 0; i < count; i++)
            {
                var row = buffer + 4 + i * RowInts * 4;
                int Field(int n) => Marshal.ReadInt32(row, n * 4);
                if (Field(Dest) == 0 && Field(Mask) == 0)
                {
                    routes.Add((Field(IfIndex), (uint)Field(Metric1)));
                }
            }
            return routes.OrderBy(r => r.Metric).Select(r => r.Index).Distinct().ToList();
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
