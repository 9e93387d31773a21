using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Authoritative state for a collectable resource node.
/// </summary>
/// <remarks>
/// Resources are ordinary sector entities identified by a stable
/// <see cref="ResourceEntityId"/>.
/// </remarks>
public readonly struct ResourceStatePacket
{
    public PacketHeader Header { get; }
    /// <summary>
    /// This id is stable, so later state packets for the same node carry it and receivers can
    /// update by this key.
    /// </summary>
    public uint ResourceEntityId { get; }
    public SectorId SectorId { get; }
    public ResourceType ResourceType { get; }
    public Vector3 Position { get; }
    public bool IsAvailable { get; }

    public ResourceStatePacket(uint resourceEntityId, SectorId sectorId, ResourceType resourceType, Vector3 position, bool isAvailable)
    {
        // The type is fixed here rather than passed in, so the header always matches this struct.
        // default(ResourceStatePacket) skips the constructor and sets no header.
        Header = new PacketHeader(PacketType.ResourceState);
        ResourceEntityId = resourceEntityId;
        SectorId = sectorId;
        ResourceType = resourceType;
        Position = position;
        IsAvailable = isAvailable;
    }
}

/// <summary>
/// Requests collection of a resource node by stable entity id.
/// </summary>
public readonly struct ResourceCollectRequestPacket
{
    public PacketHeader Header { get; }
    /// <summary>
    /// The sender picks this id and the result echoes it to pair replies with requests. It is
    /// 32-bit, unlike the Guid used for refinement.
    /// </summary>
    public uint RequestId { get; }
    public uint ResourceEntityId { get; }

    public ResourceCollectRequestPacket(uint requestId, uint resourceEntityId)
    {
        Header = new PacketHeader(PacketType.ResourceCollectRequest);
        RequestId = requestId;
        ResourceEntityId = resourceEntityId;
    }
}

/// <summary>
/// Authoritative result for a resource collection request.
/// </summary>
/// <remarks>
/// <see cref="RequestId"/> is echoed for request/response correlation.
/// </remarks>
public readonly struct ResourceCollectResultPacket
{
    public PacketHeader Header { get; }
    public uint RequestId { get; }
    public uint ResourceEntityId { get; }
    /// <summary>
    /// Accepted is stored separately, not derived from RejectReason as in the register reply, so
    /// senders must keep the two consistent.
    /// </summary>
    public bool Accepted { get; }
    public ResourceCollectRejectReason RejectReason { get; }

    public ResourceCollectResultPacket(uint requestId, uint resourceEntityId, bool accepted, ResourceCollectRejectReason rejectReason)
    {
        Header = new PacketHeader(PacketType.ResourceCollectResult);
        RequestId = requestId;
        ResourceEntityId = resourceEntityId;
        Accepted = accepted;
        RejectReason = rejectReason;
    }
}

/// <summary>
/// Requests a compound-material mineral refinement transaction.
/// </summary>
public readonly struct ResourceRefineRequestPacket
{
    public PacketHeader Header { get; }
    public Guid RequestId { get; }
    public ResourceRefineRecipe Recipe { get; }

    public ResourceRefineRequestPacket(Guid requestId, ResourceRefineRecipe recipe)
    {
        Header = new PacketHeader(PacketType.ResourceRefineRequest);
        RequestId = requestId;
        Recipe = recipe;
    }
}

/// <summary>
/// Authoritative result for a compound-material refinement request.
/// </summary>
public readonly struct ResourceRefineResultPacket
{
    public PacketHeader Header { get; }
    public Guid RequestId { get; }
    /// <summary>
    /// The requested recipe is echoed back, so a result can be read without holding on to its
    /// request.
    /// </summary>
    public ResourceRefineRecipe Recipe { get; }
    public bool Accepted { get; }
    public ResourceRefineRejectReason RejectReason { get; }

    public ResourceRefineResultPacket(Guid requestId, ResourceRefineRecipe recipe, bool accepted, ResourceRefineRejectReason rejectReason)
    {
        Header = new PacketHeader(PacketType.ResourceRefineResult);
        RequestId = requestId;
        Recipe = recipe;
        Accepted = accepted;
        RejectReason = rejectReason;
    }
}
