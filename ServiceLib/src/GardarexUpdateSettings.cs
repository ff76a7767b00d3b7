namespace ServiceLib;

/// <summary>
/// Los ajustes con que se buscan actualizaciones de Gardarex.
/// </summary>
public sealed record GardarexUpdateSettings(
    IReadOnlyList<string> Sources,
    IReadOnlyList<string> Keys,
    bool Supported,
    string CurrentVersion,
    bool ByWinGet = false,
    IReadOnlyList<string>? BetaSources = null)
{
    /// <summary>
    /// Un lote desde <see cref="GardarexInfo"/>: fuentes, claves, compilación y las fuentes beta.
    /// </summary>
    public static GardarexUpdateSettings FromBuild() => new(
        GardarexInfo.UpdateSources,
        GardarexInfo.UpdateKeys,
        GardarexInfo.SelfUpdateSupported,
        GardarexInfo.Version,
        GardarexWinGet.IsInstall(),
        GardarexInfo.BetaSources);

    /// <summary>
    /// Los manifiestos a consultar: con canal beta, primero los de las fuentes beta y después los estables
    /// de cada fuente.
    /// </summary>
    public IReadOnlyList<(string Source, string Url)> Manifests(bool beta) =>
        (beta
            ? (BetaSources ?? []).Select(s => (Source: s, Url: GardarexInfo.BetaManifestUrl(s)))
            : [])
        .Concat(Sources.Select(s => (Source: s, Url: GardarexInfo.ManifestUrl(s))))
        .ToList();
}
