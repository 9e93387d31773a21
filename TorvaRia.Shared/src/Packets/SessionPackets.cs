using System.Diagnostics.CodeAnalysis;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Request to create a new user account. Not authenticated — anyone can send it.
/// </summary>
/// <remarks>
/// <paramref name="Nickname"/> is the public handle shown to other players;
/// <paramref name="Email"/> is the login identifier;
/// <paramref name="Password"/> is the plaintext password and is never included
/// in <see cref="ToString"/>; <paramref name="BirthDate"/> is the player's date
/// of birth; and <paramref name="AcceptedTerms"/> records whether the terms
/// were accepted.
/// </remarks>
public readonly record struct RegisterRequestPacket(
    string Nickname,
    string Email,
    string Password,
    DateOnly BirthDate,
    bool AcceptedTerms,
    string InviteKey = "")
{
    /// <summary>
    /// The header comes from an initializer, so callers cannot set a wrong type. A default instance
    /// skips the initializer and carries a default header.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.RegisterRequest);

    /// <summary>
    /// This returns fixed text so the plaintext password never reaches logs. The record's default
    /// ToString would list every member, Password included.
    /// </summary>
    public override string ToString() => "RegisterRequestPacket";
}

/// <summary>
/// Server response to a <see cref="RegisterRequestPacket"/>.
/// </summary>
/// <remarks>
/// <paramref name="Reason"/> is <see cref="RegisterRejectReason.None"/> when
/// accepted; <paramref name="AccountId"/> is the newly assigned id.
/// </remarks>
public readonly record struct RegisterResponsePacket(
    RegisterRejectReason Reason,
    long AccountId)
{
    /// <summary>
    /// The header type is fixed the same way. Accepted is derived from Reason alone.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.RegisterResponse);

    /// <summary>True when the account was created.</summary>
    public bool Accepted => Reason == RegisterRejectReason.None;
}
