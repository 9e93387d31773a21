using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

/// <summary>Client → server. Activate one CPU effect; answered with
/// <see cref="CpuActivateResultPacket"/>.</summary>
public readonly record struct CpuActivateRequestPacket(CpuEffect Effect)
{
    public PacketHeader Header { get; } = new(PacketType.CpuActivateRequest);
}

/// <summary>Server → client.</summary>
public readonly record struct CpuActivateResultPacket(
    CpuEffect Effect, CpuActivateCode Code, ushort ChargesLeft)
{
    /// <summary>
    /// The result repeats Effect, so each reply names the effect it answers; ChargesLeft is
    /// unsigned.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.CpuActivateResult);
}
