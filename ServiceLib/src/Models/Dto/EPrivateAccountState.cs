/*
 * The states of an account, from not logged in and ok to several failure states.
 */
namespace ServiceLib.Models.Dto;

public enum EPrivateAccountState
{
    NotLoggedIn,
    Ok,
    Expired,
    TrafficExhausted,
    Disabled,
    NotActivated,
    Unauthorized,
    Failed,
}
