/*
 * Keeps one email and password pair as JSON encrypted with Windows DPAPI for the current user, in
 * a single file under roaming AppData. Save overwrites any earlier pair, Load returns null when
 * the file is missing or cannot be read, decrypted or parsed, and Delete removes the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LantaTix;

public class SavedCredentials
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

public static class CredentialStore
{
    /// <summary>
    /// The file lives beside ralraRia's data under the roaming AppData folder.
    /// </summary>
    private static string CredentialPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ralraRia", "renvetra_cred.dat");

    public static void Save(string email, string password)
    {
        var json = JsonSerializer.Serialize(new SavedCredentials { Email = email, Password = password });
        var data = Encoding.UTF8.GetBytes(json);
        // CurrentUser scope means only the same Windows account can decrypt the file; no extra
        // entropy is passed.
        var encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(CredentialPath)!);
        File.WriteAllBytes(CredentialPath, encrypted);
    }

    public static SavedCredentials? Load()
    {
        if (!File.Exists(CredentialPath)) return null;
        try
        {
            var encrypted = File.ReadAllBytes(CredentialPath);
            var data = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(data);
            return JsonSerializer.Deserialize<SavedCredentials>(json);
        }
        catch
        {
            // A corrupt file, or one written by another account, is treated the same as having no
            // saved credentials.
            return null;
        }
    }

    public static void Delete()
    {
        if (File.Exists(CredentialPath))
            File.Delete(CredentialPath);
    }
}
