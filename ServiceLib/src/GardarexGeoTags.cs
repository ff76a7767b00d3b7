/*
 * Answers whether a named geosite or geoip list is present in the bundled .dat files by pulling
 * only the list names out of their protobuf encoding. Has resolves the file in the bin directory
 * and asks Names. Names serves a cached set while the file's last-write time is unchanged, and
 * otherwise parses the file with Read. Read walks the top-level fields with Varint and Skip, and
 * for each field-1 entry takes the first length-delimited string inside it. A missing or
 * unreadable file yields null, which Has treats as the list being present.
 */
using System.Text;
using ServiceLib.Common;

namespace ServiceLib;

/// <summary>
/// Which geo-lists the bundled copies contain, read from geosite.dat / geoip.dat the way a
/// provider ships them — there is no general dat reader here, only these few levels: the
/// file is a list of list entries (field 1) whose tag (field 1) is the name.
/// </summary>
public static class GardarexGeoTags
{
    private static readonly Lock Gate = new();
    /// <summary>
    /// Maps a file path, ignoring case, to the write time it was read at and the names it held. It
    /// is only touched under Gate.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Modified, HashSet<string> Names)> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the named list is in the copy that ships with this app. An unreadable or absent file is not
    /// evidence that a list is missing.</summary>
    public static bool Has(string kind, string name) => Names(Utils.GetBinPath(kind + ".dat")) is not { } names || names.Contains(name);

    /// <summary>The list names in a geo file. Null when the file cannot be read.</summary>
    /// <remarks>Keyed on the file's timestamp so a geodata update that keeps the same size still shows, without re-reading
    /// the file on every call.</remarks>
    public static HashSet<string>? Names(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var written = File.GetLastWriteTimeUtc(path);
            // The lock is not held while the file is read, so two callers can parse the same file
            // at once, and the later store wins.
            using (Gate.EnterScope())
            {
                if (Cache.TryGetValue(path, out var hit) && hit.Modified == written)
                {
                    return hit.Names;
                }
            }

            var names = Read(File.ReadAllBytes(path));
            using (Gate.EnterScope())
            {
                Cache[path] = (written, names);
            }

            return names;
        }
        catch (Exception ex)
        {
            // Any failure, including an OverflowException from a corrupt length inside Read, is
            // logged and reported as unreadable.
            Logging.SaveLog(nameof(GardarexGeoTags), ex);
            return null;
        }
    }

    /// <summary>Every level is length-delimited, so a field nothing here reads is skipped by length rather than by content.</summary>
    public static HashSet<string> Read(ReadOnlySpan<byte> data)
    {
        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pos = 0;
        while (pos < data.Length)
        {
            // A protobuf key is the field number shifted left by three, with the wire type in the
            // low three bits.
            var tag = Varint(data, ref pos);
            var wire = (int)(tag & 7);
            if (wire != 2)
            {
                Skip(data, ref pos, wire);
                continue;
            }

            // checked makes a length beyond int range throw instead of wrapping into a negative
            // slice.
            var size = checked((int)Varint(data, ref pos));
            var next = checked(pos + size);
            // An entry that runs past the end of the data is not read, and setting pos to next
            // then ends the loop.
            if (tag >> 3 == 1 && next <= data.Length)
            {
                var entry = data.Slice(pos, size - 0);
                var inner = 0;
                // 10 is the key for field 1 with wire type 2, that is (1 << 3) | 2, so only an
                // entry that starts with a length-delimited field 1 gives a name.
                if (inner < entry.Length && Varint(entry, ref inner) == 10)
                {
                    var len = checked((int)Varint(entry, ref inner));
                    if (checked(inner + len) <= entry.Length)
                    {
                        _ = tags.Add(Encoding.UTF8.GetString(entry.Slice(inner, len)));
                    }
                }
            }

            pos = next;
        }

        return tags;
    }

    /// <summary>Front of a 64-bit varint, pos advancing past it.</summary>
    /// <param name="data">The bytes to read from</param>
    /// <param name="pos">Where to read next; moved on by the bytes consumed</param>
    private static ulong Varint(ReadOnlySpan<byte> data, ref int pos)
    {
        ulong value = 0;
        // Each byte carries seven bits, lowest group first. The shift limit stops after ten bytes,
        // and running out of data returns what was gathered so far.
        for (var shift = 0; pos < data.Length && shift < 64; shift += 7)
        {
            var b = data[pos++];
            value |= (ulong)(b & 0x7f) << shift;
            if ((b & 0x80) == 0)
            {
                break;
            }
        }

        return value;
    }

    private static void Skip(ReadOnlySpan<byte> data, ref int pos, int wire)
    {
        switch (wire)
        {
            case 0:
                _ = Varint(data, ref pos);
                break;
            case 1:
                // A fixed 64-bit or 32-bit value is stepped over. pos may pass the end, which
                // stops the caller's loop.
                pos += 8;
                break;
            case 5:
                pos += 4;
                break;
            default:
                // Wire types not handled here have no length to skip by, so the rest of the data
                // is abandoned.
                pos = data.Length;
                break;
        }
    }
}
