/*
 * Calls the serializer up to four times, 40 ms apart, stopping at the first non-empty text; the
 * last result is returned even when it is still null or empty, after at most about 120 ms of
 * pauses.
 */
namespace ServiceLib;

/// <summary>
/// Serializes a configuration, trying again after a short pause while the result is still
/// empty, up to <see cref="Tries"/> attempts in all.
/// </summary>
public static class GardarexConfigSnapshot
{
    private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(40);
    private const int Tries = 4;

    public static async Task<string?> SerializeAsync(Func<string?> serialize)
    {
        var text = serialize();
        for (var tried = 1; tried < Tries && text.IsNullOrEmpty(); tried++)
        {
            await Task.Delay(Pause);
            text = serialize();
        }

        return text;
    }
}
