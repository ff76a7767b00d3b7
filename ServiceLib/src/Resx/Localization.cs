namespace ServiceLib.Resx;

/// <summary>Looks up a ResUI string by a key chosen at run time (null when the key is absent).</summary>
public static class Localization
{
    public static string? Get(string key) => ResUI.ResourceManager.GetString(key, ResUI.Culture);
}
