using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

/// <summary>Server → Client: result of a login attempt.</summary>
public struct LoginResponsePacket
{
    public PacketHeader Header { get; set; }
    /// <summary>True when the login succeeded.</summary>
    public bool Accepted { get; set; }
    /// <summary>Explains the failure when not accepted.</summary>
    public LoginRejectReason RejectReason { get; set; }
    /// <summary>Account identifier.</summary>
    public long AccountId { get; set; }

    /// <summary>
    /// Arguments are stored as given; nothing ties RejectReason or AccountId to accepted, so
    /// callers pick meaningful values for each outcome.
    /// </summary>
    public LoginResponsePacket(bool accepted, LoginRejectReason rejectReason, long accountId)
    {
        Header       = new PacketHeader(PacketType.LoginResponse);
        Accepted     = accepted;
        RejectReason = rejectReason;
        AccountId    = accountId;
    }
}
