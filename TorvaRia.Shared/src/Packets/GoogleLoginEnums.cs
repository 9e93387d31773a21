/*
 * Defines byte codes for starting a Google sign-in and for its outcome, with Ready and LoggedIn as
 * zero, which is each enum's default value.
 */
namespace TorvaRia.Shared.Packets;

public enum GoogleLoginStartStatus : byte
{
    Ready = 0,
    NotConfigured = 1,
    TooManyAttempts = 2,
    AlreadyAuthenticated = 3,
    InvalidRequest = 4,
}

public enum GoogleLoginOutcome : byte
{
    LoggedIn = 0,
    RegistrationRequired = 1,
    EmailInUse = 2,
    Denied = 3,
    Expired = 4,
    AlreadyConnected = 5,
    ServerError = 6,
    ConfirmationRequired = 7,
    AccountBlocked = 8,
}
