/*
 * Keeps a PrivateApiItem password encrypted with Windows DPAPI for the current user. The encrypted
 * text is stored as base64 in PasswordProtected, and the plaintext Password field is used only
 * when encryption is not available. SetPassword leaves at most one of the two fields set.
 * GetPassword tries decryption first and then falls back to the plaintext field. MigrateLegacy
 * moves an existing plaintext password into encrypted form. The nested Dpapi class calls crypt32
 * directly: it pins the managed buffers during the call and frees the output the API allocated.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using ServiceLib.Models.Configs;

namespace ServiceLib.Services;

public static class PrivateCredentialStore
{
    /// <summary>
    /// The same entropy bytes must be passed to both protect and unprotect; changing them makes
    /// stored PasswordProtected values undecryptable, and GetPassword then falls back to Password
    /// or null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ralraRia.PrivateApi.Password");

    public static string? GetPassword(PrivateApiItem? item)
    {
        if (item is null)
        {
            return null;
        }

        // If decryption fails (another user's data, corrupt base64, not Windows), control falls
        // through to the plaintext field instead of throwing.
        if (item.PasswordProtected.IsNotEmpty())
        {
            var password = Unprotect(item.PasswordProtected);
            if (password is not null)
            {
                return password;
            }
        }

        return item.Password.IsNotEmpty() ? item.Password : null;
    }

    public static void SetPassword(PrivateApiItem item, string? password)
    {
        if (password.IsNullOrEmpty())
        {
            Clear(item);
            return;
        }

        // Protect returns null when not on Windows or on any error; the plaintext branch below
        // then keeps the password rather than losing it.
        var protectedText = Protect(password);
        if (protectedText is not null)
        {
            item.PasswordProtected = protectedText;
            item.Password = null;
            return;
        }

        item.PasswordProtected = null;
        item.Password = password;
    }

    public static void Clear(PrivateApiItem item)
    {
        item.Password = null;
        item.PasswordProtected = null;
    }

    /// <summary>
    /// Returns true only when a plaintext password was actually moved into encrypted form, because
    /// SetPassword clears Password only after Protect succeeds.
    /// </summary>
    public static bool MigrateLegacy(PrivateApiItem? item)
    {
        if (item is null || item.Password.IsNullOrEmpty())
        {
            return false;
        }

        // Off Windows, Protect always returns null, so SetPassword would just write the plaintext
        // back; returning early reports false without touching the item.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var password = item.Password;
        SetPassword(item, password);
        return item.Password.IsNullOrEmpty();
    }

    private static string? Protect(string plain)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // The UTF-8 bytes are encrypted and then base64-encoded so the result fits a string
            // field; Unprotect reverses these steps in the opposite order.
            return Convert.ToBase64String(Dpapi.Protect(Encoding.UTF8.GetBytes(plain), Entropy));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Protect private password failed", ex);
            return null;
        }
    }

    private static string? Unprotect(string protectedText)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            return Encoding.UTF8.GetString(Dpapi.Unprotect(Convert.FromBase64String(protectedText), Entropy));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Unprotect private password failed", ex);
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static class Dpapi
    {
        /// <summary>
        /// Tells DPAPI to fail rather than show any UI prompt.
        /// </summary>
        private const int CryptProtectUiForbidden = 0x1;

        /// <summary>
        /// Matches the native blob layout, a byte count followed by a pointer, so the struct can be
        /// passed by ref to crypt32.
        /// </summary>
        private struct DataBlob
        {
            public int cbData;
            public nint pbData;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref DataBlob pDataIn, string? szDataDescr,
            ref DataBlob pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(ref DataBlob pDataIn, nint ppszDataDescr,
            ref DataBlob pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("kernel32.dll")]
        private static extern nint LocalFree(nint hMem);

        public static byte[] Protect(byte[] data, byte[] entropy) => Run(data, entropy, protect: true);

        public static byte[] Unprotect(byte[] data, byte[] entropy) => Run(data, entropy, protect: false);

        private static byte[] Run(byte[] data, byte[] entropy, bool protect)
        {
            // Pinning stops the garbage collector from moving the arrays while native code reads
            // through the addresses taken below.
            var dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
            var entropyHandle = GCHandle.Alloc(entropy, GCHandleType.Pinned);
            var output = new DataBlob();
            try
            {
                var inBlob = new DataBlob { cbData = data.Length, pbData = dataHandle.AddrOfPinnedObject() };
                var inEntropy = new DataBlob { cbData = entropy.Length, pbData = entropyHandle.AddrOfPinnedObject() };
                bool ok = protect
                    ? CryptProtectData(ref inBlob, null, ref inEntropy, nint.Zero, nint.Zero, CryptProtectUiForbidden, ref output)
                    : CryptUnprotectData(ref inBlob, nint.Zero, ref inEntropy, nint.Zero, nint.Zero, CryptProtectUiForbidden, ref output);
                if (!ok)
                {
                    // SetLastError on the imports makes GetLastWin32Error return the crypt32
                    // failure code carried by the exception.
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                // The output buffer belongs to the API, so it is copied into a managed array
                // before the finally block releases it.
                var result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                // On failure the output pointer stays zero, so there is nothing to free; the
                // pinned handles are always released.
                if (output.pbData != nint.Zero)
                {
                    LocalFree(output.pbData);
                }
                dataHandle.Free();
                entropyHandle.Free();
            }
        }
    }
}

/// <summary>
/// The optional members default to absent, so callers pass only those a given outcome uses.
/// </summary>
public sealed record PrivateLoginResult(
    EPrivateLoginOutcome Outcome,
    string Message,
    int? RetryAfter = null,
    bool NeedsRenewal = false,
    Models.Dto.PrivateCaptchaField? Captcha = null);

public sealed record PrivateEntryResult(string? Url, bool Unauthorized, string Message);
