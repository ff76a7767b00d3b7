namespace ServiceLib.Enums;

/// <summary>
/// The programs that can run a profile; ralraRia and Dalbedex name the app itself on the update screen.
/// </summary>
public enum ECoreType
{
    v2fly = 1,
    Xray = 2,
    v2fly_v5 = 4,
    mieru = 11,
    velocore = 13,
    aether = 14,
    sing_box = 24,
    ralraRia = 100,
    Dalbedex = 101,
}
