namespace ServiceLib.Aether;

/// <summary>
/// The TLS ClientHello fingerprint: which browser each outbound hides behind.
///
/// Kept verbatim because a DPI classifier matches cipher ORDER, not cipher
/// sets -- "the same handful of ciphers" is not the same fingerprint, and
/// that is the whole point of these lists.
/// </summary>
public sealed record AetherFingerprint
{
    /// <param name="type">The fingerprint's name ("chrome", "semi-python", "go").</param>
    /// <param name="ciphers">TLS 1.0-1.2 cipher suites, OpenSSL names, in wire order.</param>
    /// <param name="grease">Whether the client sends GREASE values.</param>
    /// <param name="groups">Key-exchange groups, in wire order.</param>
    /// <param name="sigalgs">Signature algorithms, in wire order.</param>
    /// <param name="tls13Ciphers">TLS 1.3 cipher suites; <c>null</c> keeps the engine's default.</param>
    /// <param name="keyShares">Key shares advertised; <c>null</c> keeps the engine's default.</param>
    /// <param name="greaseSigalgs">Whether GREASE signature algorithms are sent.</param>
    /// <param name="certCompression">Certificate compressors: brotli, zlib or zstd.</param>
    /// <param name="alps">ALPS protocol code point: "old" or "new".</param>
    /// <param name="trustAnchors">Colon-separated trust-anchor identifiers.</param>
    /// <param name="serverPadding">Server padding target in bytes; <c>null</c> keeps the engine's default.</param>
    /// <param name="echGrease">Client sends an ECH grease extension.</param>
    /// <param name="ocspStapling">Whether OCSP stapling is requested.</param>
    /// <param name="sct">Whether Certificate Transparency timestamps are requested.</param>
    /// <param name="sessionTicket">Client offers a TLS session ticket (RFC 5077).</param>
    /// <param name="permuteExtensions">Whether the extension order is permuted.</param>
    private AetherFingerprint(
                               string type,
                               string ciphers,
                               bool grease,
                               string groups,
                               string sigalgs,
                               string? tls13Ciphers = null,
                               string? keyShares = null,
                               bool greaseSigalgs = false,
                               string? certCompression = null,
                               string? alps = null,
                               string? trustAnchors = null,
                               int? serverPadding = null,
                               bool echGrease = false,
                               bool ocspStapling = true,
                               bool sct = true,
                               bool sessionTicket = true,
                               bool permuteExtensions = true)
    {
        // The constructor is private, so the static fields below are the only fingerprints that
        // can exist, and All and FromString only ever hand out one of them.
        Type = type;
        Ciphers = ciphers;
        Grease = grease;
        Groups = groups;
        Sigalgs = sigalgs;
        Tls13Ciphers = tls13Ciphers;
        KeyShares = keyShares;
        GreaseSigalgs = greaseSigalgs;
        CertCompression = certCompression;
        Alps = alps;
        TrustAnchors = trustAnchors;
        ServerPadding = serverPadding;
        EchGrease = echGrease;
        OcspStapling = ocspStapling;
        Sct = sct;
        SessionTicket = sessionTicket;
        PermuteExtensions = permuteExtensions;
    }

    public string Type { get; }

    public string Ciphers { get; }

    public bool Grease { get; }

    public string Groups { get; }

    public string Sigalgs { get; }

    public string? Tls13Ciphers { get; }

    public string? KeyShares { get; }

    public bool GreaseSigalgs { get; }

    public string? CertCompression { get; }

    public string? Alps { get; }

    public string? TrustAnchors { get; }

    public int? ServerPadding { get; }

    public bool EchGrease { get; }

    public bool OcspStapling { get; }

    public bool Sct { get; }

    public bool SessionTicket { get; }

    public bool PermuteExtensions { get; }

    /// <summary>
    /// Google Chrome. The DEFAULT.
    /// A real browser, so every feature it shows is enabled here.
    /// </summary>
    public static readonly AetherFingerprint Chrome =
        new(type: "chrome",
            ciphers:
            "ALL:!aPSK:!ECDSA+SHA1:!3DES",
            grease: true,
            groups: "X25519MLKEM768:X25519:P-256:P-384",
            sigalgs:
            "mldsa44:mldsa65:mldsa87:" + ChromeEightSigalgs,
            greaseSigalgs: true,
            certCompression: "brotli",
            alps: "new",
            trustAnchors: ChromeTrustAnchors,
            serverPadding: 6000,
            echGrease: true);

    /// <summary>
    /// Google Chrome 120.
    /// </summary>
    public static readonly AetherFingerprint Chrome120 =
        new(type: "chrome-120",
            ciphers: "ALL:!aPSK:!ECDSA+SHA1:!3DES",
            grease: true,
            groups: "X25519:P-256:P-384",
            sigalgs: ChromeEightSigalgs,
            certCompression: "brotli",
            alps: "old",
            echGrease: true);

    /// <summary>
    /// Mozilla Firefox. A real browser: ECH grease and the stapling features
    /// are on, while session tickets, extension permutation and padding are
    /// left off.
    /// </summary>
    public static readonly AetherFingerprint Firefox =
        new(type: "firefox",
            ciphers:
            "ECDHE-ECDSA-AES128-GCM-SHA256:ECDHE-RSA-AES128-GCM-SHA256:" +
            "ECDHE-ECDSA-CHACHA20-POLY1305:ECDHE-RSA-CHACHA20-POLY1305:" +
            "ECDHE-ECDSA-AES256-GCM-SHA384:ECDHE-RSA-AES256-GCM-SHA384:" +
            "ECDHE-RSA-AES128-SHA:ECDHE-RSA-AES256-SHA:" +
            "AES128-GCM-SHA256:AES256-GCM-SHA384:AES128-SHA:AES256-SHA",
            grease: false,
            groups: "X25519MLKEM768:X25519:P-256:P-384:P-521",
            sigalgs:
            "ecdsa_secp256r1_sha256:ecdsa_secp384r1_sha384:ecdsa_secp521r1_sha512:" +
            "rsa_pss_rsae_sha256:rsa_pss_rsae_sha384:rsa_pss_rsae_sha512:" +
            "rsa_pkcs1_sha256:rsa_pkcs1_sha384:rsa_pkcs1_sha512:" +
            "ecdsa_sha1:rsa_pkcs1_sha1",
            tls13Ciphers: "TLS_AES_128_GCM_SHA256:TLS_CHACHA20_POLY1305_SHA256:TLS_AES_256_GCM_SHA384",
            keyShares: "X25519MLKEM768:X25519:P-256",
            certCompression: "zlib:brotli:zstd",
            echGrease: true,
            sessionTicket: false,
            permuteExtensions: false);

    /// <summary>
    /// SemiPython -- not a real browser, so most of the extended handshake
    /// features are OFF; only the session ticket is offered.
    /// </summary>
    public static readonly AetherFingerprint SemiPython =
        new(type: "semi-python",
            ciphers:
            "ECDHE-ECDSA-AES256-GCM-SHA384:ECDHE-RSA-AES256-GCM-SHA384:" +
            "ECDHE-ECDSA-AES128-GCM-SHA256:ECDHE-RSA-AES128-GCM-SHA256:" +
            "ECDHE-ECDSA-CHACHA20-POLY1305:ECDHE-RSA-CHACHA20-POLY1305:" +
            "ECDHE-ECDSA-AES256-SHA:ECDHE-RSA-AES256-SHA:" +
            "ECDHE-ECDSA-AES128-SHA256:ECDHE-RSA-AES128-SHA256",
            grease: false,
            groups: "X25519MLKEM768:X25519:P-256:P-384:P-521",
            sigalgs:
            "mldsa65:mldsa87:mldsa44:" +
            "ecdsa_secp256r1_sha256:ecdsa_secp384r1_sha384:ecdsa_secp521r1_sha512:ed25519:" +
            "rsa_pss_rsae_sha256:rsa_pss_rsae_sha384:rsa_pss_rsae_sha512:" +
            "rsa_pkcs1_sha256:rsa_pkcs1_sha384:rsa_pkcs1_sha512",
            tls13Ciphers: "TLS_AES_256_GCM_SHA384:TLS_CHACHA20_POLY1305_SHA256:TLS_AES_128_GCM_SHA256",
            greaseSigalgs: false,
            ocspStapling: false,
            sct: false,
            sessionTicket: true,
            permuteExtensions: false);

    /// <summary>
    /// Go's default client hello (not a real browser).
    /// </summary>
    public static readonly AetherFingerprint Go =
        new(type: "go",
            ciphers:
            "ECDHE-ECDSA-AES128-GCM-SHA256:ECDHE-RSA-AES128-GCM-SHA256:" +
            "ECDHE-ECDSA-AES256-GCM-SHA384:ECDHE-RSA-AES256-GCM-SHA384:" +
            "ECDHE-ECDSA-CHACHA20-POLY1305:ECDHE-RSA-CHACHA20-POLY1305:" +
            "ECDHE-ECDSA-AES128-SHA:ECDHE-RSA-AES128-SHA:" +
            "ECDHE-ECDSA-AES256-SHA:ECDHE-RSA-AES256-SHA",
            grease: false,
            groups: "X25519MLKEM768:X25519:P-256:P-384:P-521",
            sigalgs:
            "mldsa44:mldsa65:mldsa87:rsa_pss_rsae_sha256:ecdsa_secp256r1_sha256:ed25519:" +
            "rsa_pss_rsae_sha384:rsa_pss_rsae_sha512:rsa_pkcs1_sha256:rsa_pkcs1_sha384:" +
            "rsa_pkcs1_sha512:ecdsa_secp384r1_sha384:ecdsa_secp521r1_sha512",
            greaseSigalgs: false,
            sessionTicket: false,
            permuteExtensions: false);

    /// <summary>
    /// Chrome's eight classic signature algorithms, in wire order.
    /// </summary>
    private const string ChromeEightSigalgs =
        "ecdsa_secp256r1_sha256:rsa_pss_rsae_sha256:rsa_pkcs1_sha256:" +
        "ecdsa_secp384r1_sha384:rsa_pss_rsae_sha384:rsa_pkcs1_sha384:" +
        "rsa_pss_rsae_sha512:rsa_pkcs1_sha512";

    /// <summary>
    /// Chrome's trust anchors, as its certificate_authorities extension carries them.
    /// </summary>
    private const string ChromeTrustAnchors =
        "44947.2.1:44947.2.6:44947.2.13:44947.2.14:44947.2.15:44947.2.18:" +
        "44947.2.19:44947.2.20:52580.200109.1.7:52580.200109.1.8:" +
        "52580.200109.1.9:52580.200109.1.10:52580.200109.1.11:52580.200109.1.12:" +
        "52580.200109.1.13:52580.200109.1.18:52580.200109.1.19:11129.9.1:" +
        "11129.9.4:11129.9.5:11129.9.6:11129.9.7:11129.9.8:11129.9.10:" +
        "11129.9.11:11129.9.12:11129.9.13:11129.9.15";

    /// <summary>All named fingerprints; "chrome" is the default.</summary>
    public static System.Collections.Generic.IReadOnlyList<AetherFingerprint> All { get; } =
    [
        Chrome, Chrome120, Firefox, SemiPython, Go,
    ];

    /// <summary>
    /// The fingerprint as engine command-line arguments. Defaults the engine
    /// already matches are omitted so the command line stays short and the
    /// engine keeps its own default should either side change one.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Arguments
    {
        get
        {
            // Ciphers, groups and sigalgs have no nullable default, so every fingerprint always
            // emits these three, each followed by its colon-separated list.
            List<string> arguments = ["--tls-ciphers", Ciphers];

            // A null optional field emits no flag at all, which leaves the engine's own default in
            // force rather than an empty list.
            if (Tls13Ciphers is not null)
            {
                arguments.AddRange(["--tls13-ciphers", Tls13Ciphers]);
            }

            arguments.AddRange(["--tls-groups", Groups]);

            if (KeyShares is not null)
            {
                arguments.AddRange(["--tls-key-shares", KeyShares]);
            }

            arguments.AddRange(["--tls-sigalgs", Sigalgs]);

            if (CertCompression is not null)
            {
                arguments.AddRange(["--tls-cert-compression", CertCompression]);
            }

            if (Alps is not null)
            {
                arguments.AddRange(["--tls-alps", Alps]);
            }

            if (TrustAnchors is not null)
            {
                arguments.AddRange(["--tls-trust-anchors", TrustAnchors]);
            }

            // Only Chrome sets a padding; for it this emits "--tls-server-padding 6000".
            if (ServerPadding is { } padding)
            {
                // Invariant culture keeps the number as plain ASCII digits whatever the user's
                // locale, so the engine can parse it.
                arguments.AddRange(["--tls-server-padding", padding.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
            }

            // The boolean flags are emitted only when they differ from the constructor default, so
            // GREASE, OCSP stapling, SCT, session tickets and permutation are treated as on unless
            // turned off. GREASE sigalgs and ECH grease are off unless turned on. For Firefox this
            // yields --disable-grease, --enable-ech-grease, --disable-session-ticket and
            // --disable-extension-permutation.
            if (!Grease)
            {
                arguments.Add("--disable-grease");
            }

            if (GreaseSigalgs)
            {
                arguments.Add("--enable-grease-sigalgs");
            }

            if (EchGrease)
            {
                arguments.Add("--enable-ech-grease");
            }

            if (!OcspStapling)
            {
                arguments.Add("--disable-ocsp-stapling");
            }

            if (!Sct)
            {
                arguments.Add("--disable-sct");
            }

            if (!SessionTicket)
            {
                arguments.Add("--disable-session-ticket");
            }

            if (!PermuteExtensions)
            {
                arguments.Add("--disable-extension-permutation");
            }

            return arguments;
        }
    }

    /// <summary>
    /// The match is exact and case-sensitive. An unknown, differently cased or empty type silently
    /// becomes Chrome instead of failing.
    /// </summary>
    public static AetherFingerprint FromString(string type)
        => All.FirstOrDefault(fingerprint => fingerprint.Type == type) ?? Chrome;

    public override string ToString() => Type;
}
