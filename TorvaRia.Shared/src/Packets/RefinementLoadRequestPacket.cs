using System;
using System.Buffers;
using System.Buffers.Binary;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Client request to load an owned mineral into a refinery piece.
/// </summary>
public readonly record struct RefinementLoadRequestPacket(
    Guid RequestId,
    RefinementPiece Piece,
    ResourceType Mineral,
    int Quantity);
