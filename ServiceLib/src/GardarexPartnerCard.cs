namespace ServiceLib;

/// <summary>
/// One section of the partner's info panel: a title and its text.
/// </summary>
public sealed record GardarexPartnerCard(string Title, string Text);
