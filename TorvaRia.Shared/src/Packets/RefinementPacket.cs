using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// A ship's per-piece refinement-queue state.
///
/// One <see cref="RefinementPieceCharge"/> per piece type; the queues are
/// independent per piece.
/// </summary>
public readonly record struct RefinementPiecesStatePacket(
    long ShipId,
    RefinementPieceCharge Engines,
    RefinementPieceCharge Shields,
    RefinementPieceCharge Weapons,
    ulong ServerTick)
{
    /// <summary>Returns the charge for the given piece type.</summary>
    public RefinementPieceCharge Get(RefinementPiece piece) => piece switch
    {
        RefinementPiece.Engines => Engines,
        RefinementPiece.Shields => Shields,
        RefinementPiece.Weapons => Weapons,
        _ => default
    };
}

/// <summary>
/// One piece's remaining queue, all of which shares a single mineral type. Empty
/// when <see cref="Mineral"/> is the default ResourceType (0) and
/// <see cref="Remaining"/> is 0.
/// </summary>
public readonly record struct RefinementPieceCharge(ResourceType Mineral, uint Remaining)
{
    /// <summary>
    /// Both conditions must hold. A charge that still names a mineral with 0 units left, or names
    /// no mineral with units remaining, does not count as empty.
    /// </summary>
    public bool IsEmpty => Mineral == default && Remaining == 0;
}

/// <summary>
/// Authoritative result for a request to load a piece's refinement queue.
/// </summary>
public readonly record struct RefinementLoadResultPacket(
    System.Guid RequestId,
    RefinementPiece Piece,
    ResourceType Mineral,
    int Quantity,
    bool Accepted,
    ResourceRefineRejectReason RejectReason,
    int ReturnedUnits);
