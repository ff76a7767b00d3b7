/*
 * Outcomes of a private login attempt, with fixed numeric values.
 */
namespace ServiceLib.Services;

public enum EPrivateLoginOutcome
{
    Success = 0,
    InvalidCredentials = 1,
    Locked = 2,
    CaptchaRequired = 3,
    NetworkError = 4
}
