namespace TorvaRia.Shared.Packets;

/// <summary>
/// Server→client — <see cref="PacketType.ClanPendingEntry"/>. One row of the client's
/// pending-applications / pending-invites cache, keyed by
/// <c>(ClanId, ApplicantUsername, Kind)</c>.
/// </summary>
/// <param name="Revision">Clan revision this row belongs to.</param>
/// <param name="Kind">Distinguishes applications from invitations.</param>
/// <param name="ClanId">Target clan.</param>
/// <param name="ClanTag">Tag of the target clan.</param>
/// <param name="ApplicantUsername">Username of the row's applicant or invitee.</param>
public readonly record struct ClanPendingEntryPacket(
    uint Revision,
    ClanPendingKind Kind,
    long ClanId,
    string ClanName,
    string ClanTag,
    string ApplicantUsername)
{
    /// <summary>
    /// Header is not a positional member, so deconstruction skips it; a default instance skips this
    /// initializer and leaves Header at its default value.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.ClanPendingEntry);
}
