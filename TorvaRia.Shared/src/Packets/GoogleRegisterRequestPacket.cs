/*
 * Record struct holding a nickname, birth date, terms-acceptance flag and an invite key that
 * defaults to an empty string, tagged with a GoogleRegisterRequest header.
 */
using System;

namespace TorvaRia.Shared.Packets;

public readonly record struct GoogleRegisterRequestPacket(
    string Nickname,
    DateOnly BirthDate,
    bool AcceptedTerms,
    string InviteKey = ""
)
{
    public PacketHeader Header { get; } = new(PacketType.GoogleRegisterRequest);

    /// <summary>
    /// Returns a fixed type name, so none of the field values, such as the nickname or birth date,
    /// appear in the text.
    /// </summary>
    public override string ToString() => "GoogleRegisterRequestPacket";
}
