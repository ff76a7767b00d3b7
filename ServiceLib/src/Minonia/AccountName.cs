/*
 * Turns a typed sign-in name into the login email by appending the configured suffix, and strips
 * that suffix off again for display.
 */
namespace ServiceLib.Minonia;

/// <summary>
/// Logging in accepts both the email and the bare username. Joining the user
/// and the configured suffix yields the email; anything that already carries
/// an '@' is an email and goes through untouched.
/// </summary>
public static class AccountName
{
    public static string ToLogin(string input, string? suffix = null)
    {
        suffix ??= MinoniaConfig.AccountSuffix;
        string trimmed = (input ?? string.Empty).Trim();
        if (trimmed.Length == 0 || string.IsNullOrEmpty(suffix) || trimmed.Contains('@'))
        {
            return trimmed;
        }
        return trimmed + suffix;
    }

    public static string Display(string account, string? suffix = null)
    {
        suffix ??= MinoniaConfig.AccountSuffix;
        string trimmed = (account ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(suffix) && trimmed.Length > suffix.Length &&
            trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return trimmed[..^suffix.Length];
        }
        return trimmed;
    }
}
