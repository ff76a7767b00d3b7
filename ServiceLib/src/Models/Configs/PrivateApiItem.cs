/*
 * A serializable record of one private account's credentials, tokens, login state and time, and
 * the account's service URL set.
 */
using ServiceLib.Models.Dto;

namespace ServiceLib.Models.Configs;

[Serializable]
public class PrivateApiItem
{
    public string Username { get; set; }
    public string Password { get; set; }
    public string AccessToken { get; set; }
    public string Ticket { get; set; }
    public bool IsLoggedIn { get; set; }
    public DateTime? LastLoginTime { get; set; }
    public PrivateUrlConfig UrlConfig { get; set; }
    public string? PasswordProtected { get; set; }
}
