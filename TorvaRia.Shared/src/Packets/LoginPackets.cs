/*
 * Declares byte reject codes for password login and registration. Both use None as zero, and the
 * same name can carry different numbers in the two enums.
 */
namespace TorvaRia.Shared.Packets;

public enum LoginRejectReason : byte
{
    None = 0,
    InvalidRequest = 1,
    InvalidCredentials = 2,
    AlreadyAuthenticated = 3,
    ServerError = 4,
    EmailNotVerified = 5,
    AccountBlocked = 6,
    SessionTokenInvalid = 7,
}

/// <summary>
/// AlreadyAuthenticated is 3 in LoginRejectReason but 12 here, so each byte must be read against
/// its own enum.
/// </summary>
public enum RegisterRejectReason : byte
{
    None = 0,
    InvalidRequest = 1,
    NicknameInvalid = 2,
    NicknameTaken = 3,
    NicknameNotAllowed = 4,
    EmailInvalid = 5,
    EmailTaken = 6,
    PasswordInvalid = 7,
    TooYoung = 8,
    BirthDateInvalid = 9,
    TermsNotAccepted = 10,
    TooManyAttempts = 11,
    AlreadyAuthenticated = 12,
    ServerError = 13,
    GoogleExpired = 14,
    InviteKeyInvalid = 15,
    EmailVerificationSent = 16,
}
