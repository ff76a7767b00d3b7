/*
 * Checks pack pictures against three slot shapes, reading width and height only from the PNG, JPEG
 * or WebP header. Check gives the verdict and size for one file. Fit sends the pack's logo, light
 * logo, mark and theme background through Set, which loads each file with the caller's read
 * function, measures it with ImageSize and drops it with a note when it is unreadable or the wrong
 * shape. Each slot's rule is a predicate on that measured width and height.
 */
using System.Text;

namespace ServiceLib;

/// <summary>
/// What a partner pack may fill, and what puts a picture out of bounds.
/// </summary>
/// <remarks>
/// <para>
/// Three slots: the <strong>brand logo</strong>, the <strong>brand mark</strong> and the
/// <strong>background</strong> picture. Each has a shape: a logo is wide and short, the mark is square, and
/// a background is a large picture of any shape as long as both sides are at least 640 px and its
/// proportions stay within 3:1. A picture that does not fit is set aside with a note.
/// </para>
/// <para>
/// The reader works on the PNG header and the first frame segment of a JPEG or WebP: it does not validate
/// the rest of the file.
/// </para>
/// </remarks>
public static class GardarexPartnerSlots
{
    /// <summary>
    /// A wide logo: two to eight times as wide as it is tall, and between 32 and 256 px tall.
    /// </summary>
    public static readonly Slot Logo = new(
        "logo",
        "a wide logo, 2:1 to 8:1, 32-256 px tall",
        (w, h) => h is >= 32 and <= 256 && w >= h * 2 && w <= h * 8);

    /// <summary>
    /// A square mark: between 64 and 512 px, and no further from square than one px in twenty.
    /// </summary>
    public static readonly Slot Mark = new(
        "mark",
        "a square mark, 64-512 px",
        (w, h) => w is >= 64 and <= 512 && Math.Abs(w - h) <= w / 20);

    /// <summary>
    /// A background picture: at least 640 px a side, at most 3200, proportions within 3:1.
    /// </summary>
    public static readonly Slot Backdrop = new(
        "backdrop",
        "a background picture, 640-3200 px a side, at most 3:1",
        (w, h) => w is >= 640 and <= 3200 && h is >= 640 and <= 3200 && w <= h * 3 && h <= w * 3);

    /// <summary>Every slot, in the order the editor offers them.</summary>
    public static readonly IReadOnlyList<Slot> All = [Logo, Mark, Backdrop];

    /// <summary>The slot with the given name, or <c>null</c> when there is none.</summary>
    public static Slot ByName(string name) => All.FirstOrDefault(s => s.Name == name);

    /// <summary>Why a file is not usable, or <see cref="Problem.None"/> when it is.</summary>
    public enum Problem
    {
        /// <summary>Usable.</summary>
        None,
        /// <summary>Larger than 1 MiB.</summary>
        TooLarge,
        /// <summary>Not a PNG, JPEG or WebP whose size can be read off its header.</summary>
        NotPicture,
        /// <summary>A picture, but not the shape the slot asks for.</summary>
        WrongSize,
    }

    /// <summary>Checks one file against its slot.</summary>
    public static (Problem Problem, int Width, int Height) Check(Slot slot, byte[] content)
    {
        // The size is read before the length test so that a TooLarge verdict can still report the
        // declared dimensions; an unreadable file reports 0×0.
        var size = ImageSize(content);
        var (w, h) = size ?? (0, 0);

        // 1048576 bytes is 1 MiB, and a file of exactly that length passes.
        if (content.Length > 1048576)
        {
            return (Problem.TooLarge, w, h);
        }

        // A PNG header can yield zero, or a negative value when the top bit is set, so
        // non-positive sides count as not a picture rather than as the wrong size.
        return size is not { } || w <= 0 || h <= 0
            ? (Problem.NotPicture, 0, 0)
            : ((slot.Fits(w, h) ? Problem.None : Problem.WrongSize), w, h);
    }

    /// <summary>
    /// Sets aside every picture that does not fit its slot; the rest of the pack is returned unchanged and
    /// the result names what was done, one line per picture.
    /// </summary>
    public static GardarexPartnerPack Fit(GardarexPartnerPack pack, Func<string, byte[]?> read, out IReadOnlyList<string> problems)
    {
        var notes = new List<string>();
        // The background is checked before the brand pictures, so its note comes first in the
        // list.
        var theme = pack.Theme;
        if (theme is not null)
        {
            // A background picture that is missing or does not fit its slot falls back to solid.
            var background = theme.Background;
            // Only an image background names a file; solid and gradient backgrounds pass through
            // untouched.
            if (background.Kind == GardarexThemeBackgroundKinds.Image
                && Set(background.Art, Backdrop, "theme.background.art", read, notes) is null)
            {
                background = GardarexThemeBackground.Solid;
            }
            // The record is copied even when the background is kept, and the caller's pack and
            // theme are not changed.
            theme = theme with { Background = background };
        }

        // The out list is the same object Set keeps appending to below, so notes from the logo,
        // light logo and mark still reach the caller.
        problems = notes;
        // The initialisers run in the order written, so their notes follow brand.logo, then
        // brand.logoOnLight, then brand.mark.
        return pack with
        {
            Logo = Set(pack.Logo, Logo, "brand.logo", read, notes),
            LogoOnLight = Set(pack.LogoOnLight, Logo, "brand.logoOnLight", read, notes),
            Mark = Set(pack.Mark, Mark, "brand.mark", read, notes),
            Theme = theme,
        };
    }

    /// <summary>The file, or <c>null</c> with a note when it cannot be read as a picture or does not fit its slot.</summary>
    static string? Set(string? file, Slot slot, string role, Func<string, byte[]?> read, List<string> notes)
    {
        // An absent picture is not a fault and adds no note.
        if (file is null)
        {
            return null;
        }

        // A null from read, as for a file that is not there, gets the same note as content whose
        // size cannot be read.
        var content = read(file);
        (int, int) size;
        if (content is not null && ImageSize(content) is { } s)
        {
            size = s;
        }
        else
        {
            notes.Add($"{role} {file}: not a PNG, JPEG or WebP Gardarex can read the size of");
            return null;
        }

        // Unlike Check, this path has no 1 MiB limit and no zero test; every slot's range starts
        // at 32 px or more, so a non-positive side fails Fits.
        if (!slot.Fits(size.Item1, size.Item2))
        {
            // For example a 100×104 mark fits because 4 ≤ 100/20 = 5 in integer division, while
            // 100×106 gets this note with the slot's description.
            notes.Add($"{role} {file} is {size.Item1}×{size.Item2}; the slot takes {slot.Description}");
            return null;
        }

        return file;
    }

    /// <summary>The (width, height) a PNG, JPEG or WebP declares, read off its header, or <c>null</c> when it is none of the three.</summary>
    /// <remarks>
    /// Reads the format's own header rather than decoding. JPEG is the one that needs a loop, because its
    /// dimensions sit in a segment whose predecessors have to be skipped; WebP keeps its dimensions in a
    /// different place for each of its three encodings.
    /// </remarks>
    public static (int Width, int Height)? ImageSize(byte[] b)
    {
        try
        {
            // PNG: the signature and the IHDR chunk, with the dimensions as its first eight bytes.
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
            {
                // IHDR follows the eight-byte signature with its length and type, so width sits at
                // byte 16 and height at byte 20, both four bytes and big-endian.
                return (BigEndian(b, 16), BigEndian(b, 20));
            }

            // JPEG: markers introduce segments; the frame headers hold the dimensions after the segment
            // length and the precision byte.
            if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                // The bound i + 9 < b.Length keeps i + 8, the last byte a frame header read needs,
                // inside the array.
                for (var i = 2; i + 9 < b.Length;)
                {
                    // Bytes that are not a marker start are skipped one at a time until the next
                    // 0xFF.
                    if (b[i] != 0xFF)
                    {
                        i++;
                        continue;
                    }

                    var marker = b[i + 1];
                    // The two-byte segment length counts itself and the body but not the marker,
                    // hence the 2 + length step below.
                    var length = (b[i + 2] << 8) | b[i + 3];
                    // C0–CF are the start-of-frame markers, except C4, C8 and CC, which share the
                    // range but are not frame headers.
                    var frame = marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC);
                    if (frame)
                    {
                        // After the marker come length (2), precision (1), height (2) and width
                        // (2), so height is read at i+5 and width at i+7, and width is returned
                        // first.
                        return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
                    }

                    i += 2 + length;
                }

                return null;
            }

            // WebP: the container, then one of its three chunk types, whose dimensions are read by its
            // own rules (14-bit pairs for the lossy one, packed 14+14 minus-one for the lossless one,
            // 24-bit minus-one pairs for the extended one).
            if (b.Length >= 30 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
                && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50)
            {
                // Bytes 12–15 name the first chunk and its payload starts at 20, so each
                // encoding's fields sit at fixed offsets; for VP8X, for example, a 1920 px canvas
                // stores 1919 little-endian in bytes 24–26.
                return Encoding.ASCII.GetString(b, 12, 4) switch
                {
                    "VP8 " => (((b[27] << 8) | b[26]) & 0x3FFF, ((b[29] << 8) | b[28]) & 0x3FFF),
                    "VP8L" => (1 + (((b[22] & 0x3F) << 8) | b[21]), 1 + (((b[24] & 0x0F) << 10) | (b[23] << 2) | ((b[22] & 0xC0) >> 6))),
                    "VP8X" => (1 + (b[24] | (b[25] << 8) | (b[26] << 16)), 1 + (b[27] | (b[28] << 8) | (b[29] << 16))),
                    _ => null,
                };
            }
        }
        catch (IndexOutOfRangeException)
        {
            // A file shorter than the header its signature promised is not a picture.
        }

        // Reached for any other format, a JPEG with no frame header before the bound, or a short
        // file caught above.
        return null;
    }

    /// <summary>
    /// Reads four bytes most significant first; a top bit of 1 gives a negative int.
    /// </summary>
    static int BigEndian(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

    /// <summary>One picture a pack may carry, with what its size has to be.</summary>
    public sealed record Slot(string Name, string Description, Func<int, int, bool> Fits);
}
