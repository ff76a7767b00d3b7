/*
 * Read turns the text into three numbers and a list of pre-release identifiers; the public
 * constructor throws on bad input, while TryParse returns null instead. Equals and every operator
 * go through CompareTo, which compares the numbers first and then the pre-release parts. The build
 * part after "+" is dropped, so versions that differ only there compare equal.
 */
namespace ServiceLib.Common;

/// <summary>
/// A version "major.minor.patch[-pre.release][+build]" (a leading "v" allowed, missing parts 0),
/// ordered as semantic versioning orders it: a pre-release comes before its release.
/// </summary>
public sealed class SemanticVersion : IComparable<SemanticVersion>
{
    /// <summary>
    /// Always three entries, in order major, minor, patch.
    /// </summary>
    private readonly int[] _numbers;
    /// <summary>
    /// Pre-release identifiers split on dots; empty for a release.
    /// </summary>
    private readonly string[] _pre;

    public SemanticVersion(string version)
    {
        if (!Read(version, out _numbers, out _pre))
        {
            throw new FormatException($"Not a version: {version}");
        }
    }

    private SemanticVersion(int[] numbers, string[] pre)
    {
        _numbers = numbers;
        _pre = pre;
    }

    public int Major => _numbers[0];
    public int Minor => _numbers[1];
    public int Patch => _numbers[2];
    public string PreRelease => string.Join('.', _pre);

    public static bool TryParse(string? version, out SemanticVersion? result)
    {
        result = Read(version, out var numbers, out var pre) ? new SemanticVersion(numbers, pre) : null;
        return result != null;
    }

    /// <summary>
    /// Example: "v1.2-beta.1+abc" loses "v", then "+abc", giving pre ["beta","1"] and numbers
    /// [1,2,0]. A fourth number is accepted but ignored, and five parts fail.
    /// </summary>
    private static bool Read(string? version, out int[] numbers, out string[] pre)
    {
        numbers = [0, 0, 0];
        pre = [];
        var text = version?.Trim() ?? string.Empty;
        if (text.StartsWith('v') || text.StartsWith('V'))
        {
            text = text[1..];
        }
        text = text.Split('+')[0];
        var dash = text.IndexOf('-');
        if (dash >= 0)
        {
            pre = text[(dash + 1)..].Split('.');
            text = text[..dash];
            // A dangling or doubled dot, as in "1.0-" or "1.0-a..b", leaves an empty identifier
            // and fails.
            if (pre.Any(p => p.Length == 0))
            {
                return false;
            }
        }
        var parts = text.Split('.');
        // An empty text splits into one empty part, which fails the number parse below, so "" and
        // "v" are rejected.
        if (parts.Length is 0 or > 4)
        {
            return false;
        }
        for (var i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None refuses signs, spaces and separators, and values past int's range
            // fail too; leading zeros such as "01" still parse.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            {
                return false;
            }
            if (i < 3)
            {
                numbers[i] = n;
            }
        }
        return true;
    }

    public int CompareTo(SemanticVersion? other)
    {
        if (other is null)
        {
            return 1;
        }
        for (var i = 0; i < 3; i++)
        {
            var c = _numbers[i].CompareTo(other._numbers[i]);
            if (c != 0)
            {
                return c;
            }
        }
        // a release is newer than any of its pre-releases
        if (_pre.Length == 0 || other._pre.Length == 0)
        {
            // Exactly one side a release: this 1.0.0 against 1.0.0-rc gives 1.CompareTo(0) = 1, so
            // the release is newer; two releases give 0.
            return Math.Sign(other._pre.Length.CompareTo(_pre.Length));
        }
        for (var i = 0; i < Math.Min(_pre.Length, other._pre.Length); i++)
        {
            var a = _pre[i];
            var b = other._pre[i];
            var an = int.TryParse(a, out var ai);
            var bn = int.TryParse(b, out var bi);
            // Numeric identifiers compare as numbers, so "2" is below "10", and they sort before
            // any alphanumeric identifier; two alphanumeric ones compare ordinally.
            var c = an && bn ? ai.CompareTo(bi) : an ? -1 : bn ? 1 : string.CompareOrdinal(a, b);
            if (c != 0)
            {
                return Math.Sign(c);
            }
        }
        // All shared identifiers are equal here, so the longer list is newer: "alpha" is below
        // "alpha.1".
        return _pre.Length.CompareTo(other._pre.Length);
    }

    public override bool Equals(object? obj) => obj is SemanticVersion v && CompareTo(v) == 0;

    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch, PreRelease);

    /// <summary>
    /// Always prints three numbers and drops the build part, so "v1.2+x" prints "1.2.0".
    /// </summary>
    public override string ToString() => $"{Major}.{Minor}.{Patch}{(_pre.Length > 0 ? "-" + PreRelease : string.Empty)}";

    public static bool operator >(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) > 0;
    public static bool operator <(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) < 0;
    public static bool operator >=(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) >= 0;
    public static bool operator <=(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) <= 0;
}
