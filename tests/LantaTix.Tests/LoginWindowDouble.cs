namespace LantaTix;

/// <summary>
/// Test double of the WPF login window (which cannot open here), so RenveTraIntegration.Run can
/// be compiled and run: it hands Run whatever the test's own login produced (null = the window
/// was closed without a login). It checks nothing itself.
/// </summary>
public class LoginWindow
{
    public static Func<CachedData?>? Login { get; set; }

    public static CachedData? ShowLogin() => Login?.Invoke();
}
