/*
 * Produces and checks ECDSA P-256 signatures over SHA-256, creates new key pairs, and turns JSON
 * nodes into the exact bytes that get signed. Json must produce the bytes for both signing and
 * verifying, because any change in indentation, escaping or member order changes the bytes and
 * breaks the signature.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceLib;

/// <summary>
/// ECDSA P-256 sealing for partner packs. Private keys are exchanged as PKCS#8 PEM,
/// public keys as base64 SubjectPublicKeyInfo.
/// </summary>
public static class GardarexPartnerSigning
{
    /// <summary>
    /// Signatures are DER sequences, base64-encoded, not fixed-width r and s values.
    /// </summary>
    public static string Sign(ECDsa key, byte[] data)
        => Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    public static bool Verify(string publicKey, byte[] data, string signature)
        => GardarexManifest.VerifySignature(data, signature, [publicKey]);

    public static string PublicKey(ECDsa key)
        => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    /// <summary>A fresh P-256 pair: PEM private (PKCS#8) and base64 public key.</summary>
    public static (string Private, string Public) NewKey()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKeyPem() + Environment.NewLine, PublicKey(key));
    }

    /// <summary>
    /// Canonical bytes of a pack or a signed inner record: indented UTF-8 with relaxed
    /// escaping, members in the order they were written, followed by one trailing LF.
    /// </summary>
    public static byte[] Json(JsonNode node)
    {
        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            // The writer is disposed before the LF is written, which flushes its buffered output
            // into the stream; otherwise the LF would land before the JSON.
            node.WriteTo(writer);
        }
        stream.Write("\n"u8);
        return stream.ToArray();
    }
}
