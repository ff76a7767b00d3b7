/*
 * Returns the update-signing public key bytes: the test-hook key in a test instance when one is
 * set, otherwise the built-in key.
 */
namespace ServiceLib.Services;

public static class GalvimexUpdateKey
{
    public const string PublicKeyBase64 = "UY3t29AZHAZ1eI4EjbZvD0x7P2a5gx6XNcO+uje7sj4=";

    public static byte[] Effective()
        => GalvimexUpdateManifest.TryBase64(
            GalvimexTestHooks.IsTestInstance && !GalvimexTestHooks.UpdatePubKey.IsNullOrEmpty()
                ? GalvimexTestHooks.UpdatePubKey!
                : PublicKeyBase64,
            32);
}
