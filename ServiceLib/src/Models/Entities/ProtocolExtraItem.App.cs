namespace ServiceLib.Models.Entities;

public partial record ProtocolExtraItem
{
    /// <summary>
    /// A sing-box outbound server whose JSON is an endpoint (set on the custom-config edit page).
    /// </summary>
    public bool? SingboxEndpoint { get; init; }
}
