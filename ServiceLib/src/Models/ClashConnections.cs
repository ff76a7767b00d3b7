/*
 * Property names are lowercase to match the JSON keys; connections may be null.
 */
namespace ServiceLib.Models;

public class ClashConnections
{
    public ulong downloadTotal { get; set; }
    public ulong uploadTotal { get; set; }
    public List<ConnectionItem>? connections { get; set; }
}
