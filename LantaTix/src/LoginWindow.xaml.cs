/*
 * Runs the sign-in dialog and produces the subscription data the rest of the client starts from.
 * On load it tries stored credentials, and falls back to the on-disk subscription cache when the
 * server is unreachable or the request throws. Manual login goes through DoLogin, which adds a
 * captcha once the server asks for one. On success, OnLoginSuccess fetches two subscription URLs
 * per package, builds and saves the cache and the credentials, then closes the dialog. ShowLogin
 * opens the window modally and reads ResultData, which is non-null only after an online login or
 * an offline fallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace LantaTix
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Id of the captcha image currently shown. RefreshCaptcha replaces it on each load, and
        /// DoLogin sends it with the typed answer.
        /// </summary>
        private string? _captchaId;
        /// <summary>
        /// Gates ResultData and the close warning in OnClosing.
        /// </summary>
        private bool _loginSuccess;
        private CachedData? _cachedData;
        private string? _loginEmail;
        private string? _loginPassword;
        /// <summary>
        /// Per window instance, so auto-login followed by manual retries raises the
        /// outdated-version popup at most once.
        /// </summary>
        private bool _versionPopupShown;

        private readonly ApiClient _api = new();

        /// <summary>
        /// A dialog closed without success yields null. _cachedData is only assigned alongside
        /// _loginSuccess or right before it is set.
        /// </summary>
        public CachedData? ResultData => _loginSuccess ? _cachedData : null;

        public LoginWindow()
        {
            InitializeComponent();
            // Auto-login is deferred to Loaded so the controls exist and the window is visible
            // while it waits.
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            var cred = CredentialStore.Load();
            // Auto-login needs both a stored email and a stored password; otherwise the handler
            // only focuses the email box.
            if (cred != null && !string.IsNullOrEmpty(cred.Email) && !string.IsNullOrEmpty(cred.Password))
            {
                txtEmail.Text = cred.Email;
                txtPassword.Password = cred.Password;
                SetStatus("Auto-login...", false);
                // The Enter handler also checks IsEnabled, so disabling the button blocks a second
                // login from starting during auto-login.
                btnLogin.IsEnabled = false;

                try
                {
                    // ConfigureAwait(true) keeps the continuation on the UI thread, which the
                    // following control updates require.
                    var result = await _api.LoginAsync(cred.Email, cred.Password).ConfigureAwait(true);
                    // The version check runs before the success check, so an outdated client is
                    // warned even when login fails.
                    CheckVersionAndPromptIfOutdated(result);
                    if (result.Success)
                    {
                        await OnLoginSuccess(result, cred.Email, cred.Password);
                        return;
                    }

                    // Server unreachable → use cache
                    if (!result.ServerReachable)
                    {
                        // Only an unreachable server falls back to the cache; a rejected login
                        // does not. The cache counts only if some package has NodeCount > 0.
                        var cache = SubCacheManager.Load();
                        if (SubCacheManager.IsValid(cache))
                        {
                            _cachedData = cache;
                            _loginSuccess = true;
                            SetStatus("Offline mode (using cached data)", false);
                            // The one-second pause lets the offline status show before
                            // DialogResult closes the dialog.
                            await Task.Delay(1000).ConfigureAwait(true);
                            DialogResult = true;
                            return;
                        }
                    }

                    // A failed login against a reachable server, or one with no usable cache,
                    // keeps the window open and re-enables manual login.
                    SetStatus(result.ErrorMessage ?? "", true);
                    btnLogin.IsEnabled = true;
                }
                catch
                {
                    // Network error → use cache
                    var cache = SubCacheManager.Load();
                    // Any exception gets the same cache fallback as an unreachable server.
                    if (SubCacheManager.IsValid(cache))
                    {
                        _cachedData = cache;
                        _loginSuccess = true;
                        SetStatus("Offline mode (using cached data)", false);
                        await Task.Delay(1000).ConfigureAwait(true);
                        DialogResult = true;
                        return;
                    }
                    SetStatus("Network error. Please try again.", true);
                    btnLogin.IsEnabled = true;
                }
            }
            // Reached when there are no stored credentials or auto-login failed; every successful
            // path returns before this.
            txtEmail.Focus();
        }

        private async void OnLogin(object sender, RoutedEventArgs e)
        {
            await DoLogin();
        }

        private async void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // With the captcha visible, Enter in the password box moves to the captcha field
                // instead of submitting an attempt without it.
                if (sender == txtPassword && captchaPanel.Visibility == Visibility.Visible)
                {
                    txtCaptcha.Focus();
                    return;
                }
                // Ignores Enter while a login is in progress, since DoLogin disables the button
                // for its whole run.
                if (!btnLogin.IsEnabled)
                    return;
                await DoLogin();
            }
        }

        private async Task DoLogin()
        {
            // The email is trimmed but the password is not, so spaces in the password are kept.
            var email = txtEmail.Text.Trim();
            var password = txtPassword.Password;

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                SetStatus("Email and password required", true);
                return;
            }

            string? captchaId = null;
            string? captcha = null;

            // A captcha is required only while its panel is visible. The id can be missing if no
            // image ever loaded.
            if (captchaPanel.Visibility == Visibility.Visible)
            {
                captcha = txtCaptcha.Text.Trim();
                captchaId = _captchaId;
                if (string.IsNullOrEmpty(captcha) || string.IsNullOrEmpty(captchaId))
                {
                    SetStatus("Please enter captcha", true);
                    return;
                }
            }

            // The finally block re-enables the button on every path, including after a success has
            // already set DialogResult.
            btnLogin.IsEnabled = false;
            SetStatus("Logging in...", false);

            try
            {
                var result = await _api.LoginAsync(email, password, captchaId, captcha).ConfigureAwait(true);

                CheckVersionAndPromptIfOutdated(result);

                if (result.Success)
                {
                    await OnLoginSuccess(result, email, password);
                    return;
                }

                // Loads a fresh image first, then still shows the server's error message beneath
                // it.
                if (result.CaptchaRequired)
                {
                    await ShowCaptcha();
                }

                SetStatus(result.ErrorMessage ?? "Login failed", true);
            }
            catch (Exception ex)
            {
                // Any four dotted numbers in the exception text are cut down to the last number
                // before display.
                SetStatus("Login error: " + RedactIp(ex.Message), true);
            }
            finally
            {
                btnLogin.IsEnabled = true;
            }
        }

        /// <summary>
        /// After login succeeds, fetch ALL subscriptions and cache them.
        /// </summary>
        private async Task OnLoginSuccess(LoginResult result, string email, string password)
        {
            _loginEmail = email;
            _loginPassword = password;

            SetStatus("Fetching subscriptions...", false);

            var data = result.Data!;
            // A null package list counts as zero packages, which produces a cache with no
            // packages.
            var packageCount = data.Packages?.Count ?? 0;

            // Build cache model
            var cached = new CachedData
            {
                Name = data.Name ?? "",
                Email = data.Email ?? "",
            };

            // The loop index is the package index passed to FetchSubscriptionAsync, so it must
            // follow the order of the server's package list.
            for (var i = 0; i < packageCount; i++)
            {
                var pkg = data.Packages![i];
                var cachedPkg = new CachedPackage
                {
                    Name = pkg.Name,
                    TrafficGB = pkg.TrafficGB,
                    UsageGB = pkg.UsageGB,
                    NodeCount = pkg.NodeCount,
                };

                // Fetch ralraRia subscription
                try
                {
                    // Both fetches share one try, so if the ralraRia fetch throws, the Clash fetch
                    // is skipped for that package. The package is still added with empty URLs.
                    var ralrariaUrl = await _api.FetchSubscriptionAsync(i, "ralraria").ConfigureAwait(true);
                    // An empty result leaves the default empty string in the cached package.
                    if (!string.IsNullOrEmpty(ralrariaUrl))
                        cachedPkg.SubRalraRia = ralrariaUrl;

                    var clashUrl = await _api.FetchSubscriptionAsync(i, "clash-meta").ConfigureAwait(true);
                    if (!string.IsNullOrEmpty(clashUrl))
                        cachedPkg.SubClash = clashUrl;
                }
                catch
                {
                    // Individual subscription fetch failed — still save what we have
                }

                // The package is added even when its fetches failed, so its name, traffic and node
                // count are still cached.
                cached.Packages.Add(cachedPkg);
            }

            // Cache and save login info
            if (SubCacheManager.IsValid(cached))
            {
                SubCacheManager.Save(cached);
                _cachedData = cached;
            }
            else
            {
                // If the fresh data has no package with nodes, an earlier valid disk cache is
                // preferred. Otherwise the fresh data is kept so ResultData still carries the name
                // and email.
                var disk = SubCacheManager.Load();
                if (SubCacheManager.IsValid(disk))
                    _cachedData = disk;
                else
                    _cachedData = cached;
            }

            // Credentials are stored only after an online login, never on the offline path.
            CredentialStore.Save(email, password);
            _loginSuccess = true;
            DialogResult = true;
        }

        private async Task ShowCaptcha()
        {
            // Nothing in this window hides the panel again, so every later attempt requires a
            // captcha.
            captchaPanel.Visibility = Visibility.Visible;
            await RefreshCaptcha();
        }

        private async void OnRefreshCaptcha(object sender, RoutedEventArgs e)
        {
            await RefreshCaptcha();
        }

        private async Task RefreshCaptcha()
        {
            try
            {
                // Disabled while the request runs so refresh clicks cannot overlap; the finally
                // block restores it.
                btnRefreshCaptcha.IsEnabled = false;
                var captcha = await _api.GetCaptchaAsync();
                // If the response lacks an id or an image, the previous image and id stay in
                // place.
                if (captcha?.CaptchaId != null && captcha.Image != null)
                {
                    _captchaId = captcha.CaptchaId;
                    var dataUrl = captcha.Image;
                    // Only a PNG data-URL prefix is stripped. Any other prefix makes
                    // FromBase64String throw, and the catch below reports it.
                    if (dataUrl.StartsWith("data:image/png;base64,", StringComparison.Ordinal))
                        dataUrl = dataUrl.Substring("data:image/png;base64,".Length);
                    var bytes = Convert.FromBase64String(dataUrl);
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes everything during EndInit, so the stream is no longer needed
                    // and the bitmap can be frozen.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = new MemoryStream(bytes);
                    bitmap.EndInit();
                    bitmap.Freeze();
                    captchaImage.Source = bitmap;
                    txtCaptcha.Text = "";
                    txtCaptcha.Focus();
                }
            }
            catch (Exception ex)
            {
                // Shows only the exception type name, not its message.
                SetStatus("验证码加载失败: " + ex.GetType().Name, true);
            }
            finally
            {
                btnRefreshCaptcha.IsEnabled = true;
            }
        }

        /// <summary>
        /// Once per process: when the server's minimum version is newer than ClientVersion,
        /// show a popup with download URL and offer to open it in the default browser.
        /// </summary>
        private void CheckVersionAndPromptIfOutdated(LoginResult result)
        {
            if (_versionPopupShown)
                return;
            if (string.IsNullOrEmpty(result.MinVersion))
                return;

            Version? server;
            Version? client;
            // ParseSemver returns null on bad input; the try only guards anything unexpected, and
            // either way no popup appears.
            try
            {
                server = ParseSemver(result.MinVersion);
                client = ParseSemver(RenveTraConfig.ClientVersion);
            }
            catch
            {
                return;
            }

            if (server == null || client == null)
                return;
            // Example: a server minimum of "1.2" becomes 1.2.0 and a client version of "1.1.9"
            // stays 1.1.9. Since 1.1.9 < 1.2.0, the popup is shown. Equal versions return here.
            if (client >= server)
                return;

            // Set before showing the popup, and only once the client is known to be older.
            _versionPopupShown = true;

            var url = (result.DownloadUrl ?? "").Trim();
            // Only http and https URLs are offered for opening; anything else gets the no-URL
            // message.
            var hasUrl = url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                         || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

            var lines = new List<string>
            {
                "客户端现在有最新版本，您正在使用旧版本，旧版本会影响使用，请您到官网下载最新版本。",
                "",
                "当前版本：" + RenveTraConfig.ClientVersion,
                "要求版本：" + result.MinVersion
            };
            if (hasUrl)
            {
                lines.Add("下载地址：" + url);
                lines.Add("");
                lines.Add("点【是】立即用浏览器打开下载页");
                lines.Add("点【否】继续使用旧版本");
            }
            else
            {
                lines.Add("");
                lines.Add("（服务端未提供有效的下载地址，请联系发布方）");
            }

            var text = string.Join("\n", lines);
            // The Yes/No choice appears only when there is a URL to open; otherwise the box offers
            // just OK.
            var options = hasUrl ? MessageBoxButton.YesNo : MessageBoxButton.OK;
            var r = MessageBox.Show(text, "客户端版本提示", options, MessageBoxImage.Warning);
            if (hasUrl && r == MessageBoxResult.Yes)
            {
                try
                {
                    // UseShellExecute hands the URL to the default browser. Failures are ignored
                    // so the login flow continues.
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Parses "major.minor" or "major.minor.patch".
        /// </summary>
        private static Version? ParseSemver(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;
            var parts = s.Trim().Split('.');
            if (parts.Length is < 2 or > 3)
                return null;
            if (!int.TryParse(parts[0], out var major))
                return null;
            if (!int.TryParse(parts[1], out var minor))
                return null;
            // Defaulting the patch to 0 makes "1.2" compare equal to "1.2.0".
            var patch = 0;
            if (parts.Length == 3 && !int.TryParse(parts[2], out patch))
                return null;
            return new Version(major, minor, patch);
        }

        /// <summary>
        /// Some HttpRequestException messages embed the server IP. Reduce any IPv4 address
        /// to its last octet before showing the message to users.
        /// </summary>
        private static string? RedactIp(string? msg)
        {
            if (string.IsNullOrEmpty(msg))
                return msg;
            // "$1" is the captured last group, so the whole match is replaced by its final number.
            return IpV4Regex.Replace(msg, "$1");
        }

        private void SetStatus(string text, bool isError)
        {
            txtStatus.Text = text;
            if (isError)
                txtStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xe9, 0x45, 0x60));
            else
                txtStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x7e, 0xc8, 0xe3));
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The warning appears only when there has been no success and no cache file exists.
            // Answering No cancels the close.
            if (!_loginSuccess && !SubCacheManager.HasCache)
            {
                var result = MessageBox.Show(
                    "You haven't imported any subscription yet. Closing now means you won't be able to use the proxy.\n\nAre you sure you want to close?",
                    "RenveTra",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (result == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }
            }
            // Reached only when closing proceeds; the cancelled path returns before disposing.
            _api.Dispose();
            base.OnClosing(e);
        }

        /// <summary>
        /// Static helper to show login and return cached data if successful.
        /// </summary>
        public static CachedData? ShowLogin()
        {
            var window = new LoginWindow();
            // Blocks until the window closes, whether through DialogResult or by the user.
            window.ShowDialog();
            return window.ResultData;
        }

        /// <summary>
        /// Matches any four dot-separated groups of one to three digits, including values above
        /// 255. Only the last group is captured.
        /// </summary>
        private static readonly Regex IpV4Regex = new(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.(\d{1,3})\b", RegexOptions.Compiled);
    }
}
