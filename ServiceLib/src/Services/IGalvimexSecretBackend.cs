/*
 * Contract for one secret storage backend, which turns plain values into reference strings and
 * later resolves or removes the references it owns.
 */
namespace ServiceLib.Services;

// One storage backend: recognises its own refs, protects, unprotects, removes.
public interface IGalvimexSecretBackend
{
    string Prefix { get; }

    /// On failure returns null.
    string? Protect(string plain, string? currentRef);

    /// Null if this backend does not own the ref, it is corrupt, or it is missing.
    string? Unprotect(string reference);

    void Remove(string reference);
}
