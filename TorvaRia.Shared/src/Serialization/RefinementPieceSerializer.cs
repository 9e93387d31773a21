/*
 * Converts three refinement packets to fixed-size little-endian frames: a load request, its
 * result, and the per-ship charge state of the three pieces. The request and the result share one
 * 23-byte prefix, written by WriteRequest and read by ReadRequest; the result appends acceptance,
 * reject reason and returned units. Every Serialize validates first and throws on failure. Every
 * TryDeserialize checks length and type byte, rebuilds a candidate and runs the same validator
 * before returning it. Piece and mineral compatibility and the quantity ceiling come from
 * FoundryRefinement.
 */
using System.Buffers.Binary;

using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class RefinementPieceSerializer
{
    /// <summary>
    /// Type byte, 16-byte request id, piece byte, mineral byte and a 32-bit quantity: 23 bytes.
    /// </summary>
    public const int RequestSize = 1 + 16 + 1 + 1 + 4;
    /// <summary>
    /// Adds the accepted flag at offset 23, the reject reason at 24 and the returned units at 25,
    /// for 29 bytes.
    /// </summary>
    public const int ResultSize = RequestSize + 1 + 1 + 4;
    /// <summary>
    /// Type byte, 64-bit ship id, three 5-byte charge slots from offset 9, and the server tick in
    /// the last 8 bytes: 32 bytes.
    /// </summary>
    public const int StateSize = 1 + 8 + (1 + 4) * 3 + 8;
    /// <summary>
    /// Fixes the slot order on the wire: Engines at offset 9, Shields at 14, Weapons at 19. Both
    /// state methods index by this array, so reordering it changes the format.
    /// </summary>
    private static readonly RefinementPiece[] Pieces = [RefinementPiece.Engines, RefinementPiece.Shields, RefinementPiece.Weapons];

    public static byte[] Serialize(RefinementLoadRequestPacket packet)
    {
        if (!IsValidRequest(packet.RequestId, packet.Piece, packet.Mineral, packet.Quantity))
        {
            throw new ArgumentException("Caricamento non valido.", nameof(packet));
        }
        var data = new byte[RequestSize];
        data[0] = (byte)PacketType.RefinementLoadRequest;
        WriteRequest(data, packet.RequestId, packet.Piece, packet.Mineral, packet.Quantity);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out RefinementLoadRequestPacket packet)
    {
        packet = default;
        if (data.Length != RequestSize || data[0] != (byte)PacketType.RefinementLoadRequest)
        {
            return false;
        }
        ReadRequest(data, out var requestId, out var piece, out var mineral, out var quantity);
        if (!IsValidRequest(requestId, piece, mineral, quantity)) return false;
        packet = new RefinementLoadRequestPacket(requestId, piece, mineral, quantity);
        return true;
    }

    public static byte[] Serialize(RefinementLoadResultPacket packet)
    {
        if (!IsValidResult(packet)) throw new ArgumentException("Esito del caricamento non valido.", nameof(packet));
        var data = new byte[ResultSize];
        data[0] = (byte)PacketType.RefinementLoadResult;
        WriteRequest(data, packet.RequestId, packet.Piece, packet.Mineral, packet.Quantity);
        data[RequestSize] = (byte)(packet.Accepted ? 1 : 0);
        data[RequestSize + 1] = (byte)packet.RejectReason;
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(RequestSize + 2), packet.ReturnedUnits);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out RefinementLoadResultPacket packet)
    {
        packet = default;
        // The accepted byte is bounded here so that only 0 and 1 are read, instead of any other
        // value silently becoming false.
        if (data.Length != ResultSize || data[0] != (byte)PacketType.RefinementLoadResult || data[RequestSize] > 1)
            return false;
        ReadRequest(data, out var requestId, out var piece, out var mineral, out var quantity);
        var candidate = new RefinementLoadResultPacket(
            requestId,
            piece,
            mineral,
            quantity,
            data[RequestSize] == 1,
            (ResourceRefineRejectReason)data[RequestSize + 1],
            BinaryPrimitives.ReadInt32LittleEndian(data[(RequestSize + 2)..]));
        if (!IsValidResult(candidate)) return false;
        packet = candidate;
        return true;
    }

    public static byte[] Serialize(RefinementPiecesStatePacket packet)
    {
        if (!IsValidState(packet)) throw new ArgumentException("Stato dei pezzi non valido.", nameof(packet));
        var data = new byte[StateSize];
        data[0] = (byte)PacketType.RefinementPiecesState;
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(1), packet.ShipId);
        for (var index = 0; index < Pieces.Length; index++)
        {
            var charge = packet.Get(Pieces[index]);
            var offset = 9 + index * 5;
            data[offset] = (byte)charge.Mineral;
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(offset + 1), charge.Remaining);
        }
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(StateSize - 8), packet.ServerTick);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out RefinementPiecesStatePacket packet)
    {
        packet = default;
        if (data.Length != StateSize || data[0] != (byte)PacketType.RefinementPiecesState)
            return false;
        var charges = new RefinementPieceCharge[Pieces.Length];
        for (var index = 0; index < Pieces.Length; index++)
        {
            var offset = 9 + index * 5;
            // Mineral and remaining units are taken as raw values; whether they fit the slot's
            // piece is left to IsValidState.
            charges[index] = new RefinementPieceCharge(
                (ResourceType)data[offset],
                BinaryPrimitives.ReadUInt32LittleEndian(data[(offset + 1)..(offset + 5)]));
        }
        var candidate = new RefinementPiecesStatePacket(
            BinaryPrimitives.ReadInt64LittleEndian(data[1..9]),
            charges[0],
            charges[1],
            charges[2],
            BinaryPrimitives.ReadUInt64LittleEndian(data[(StateSize - 8)..]));
        if (!IsValidState(candidate)) return false;
        packet = candidate;
        return true;
    }

    /// <summary>Valida il doppio vincolo autoritativo: materiale compatibile col pezzo ed energia residua.</summary>
    public static bool IsValidCharge(RefinementPiece piece, RefinementPieceCharge charge) => charge.IsEmpty || charge.Remaining > 0
        && Enum.IsDefined(charge.Mineral) && FoundryRefinement.CanLoad(charge.Mineral, piece);

    /// <summary>
    /// Writes at fixed offsets 1 to 22 and leaves byte 0 to the caller. The Guid goes out in the
    /// layout Guid.TryWriteBytes produces, which the Guid span constructor in ReadRequest reads
    /// back the same way.
    /// </summary>
    private static void WriteRequest(Span<byte> data, Guid requestId, RefinementPiece piece, ResourceType mineral, int quantity)
    {
        requestId.TryWriteBytes(data[1..17]);
        data[17] = (byte)piece;
        data[18] = (byte)mineral;
        BinaryPrimitives.WriteInt32LittleEndian(data[19..23], quantity);
    }

    private static void ReadRequest(ReadOnlySpan<byte> data, out Guid requestId, out RefinementPiece piece, out ResourceType mineral, out int quantity)
    {
        requestId = new Guid(data[1..17]);
        piece = (RefinementPiece)data[17];
        mineral = (ResourceType)data[18];
        quantity = BinaryPrimitives.ReadInt32LittleEndian(data[19..23]);
    }

    /// <summary>
    /// An empty request id is rejected, and the quantity must lie between 1 and
    /// FoundryRefinement.MaximumLoadQuantity. Undefined piece or mineral bytes fail before CanLoad
    /// is asked.
    /// </summary>
    private static bool IsValidRequest(Guid requestId, RefinementPiece piece, ResourceType mineral, int quantity)
        => requestId != Guid.Empty && Enum.IsDefined(piece) && Enum.IsDefined(mineral)
            && FoundryRefinement.CanLoad(mineral, piece) && quantity >= 1 && quantity <= FoundryRefinement.MaximumLoadQuantity;

    /// <summary>
    /// Accepted must match a None reason exactly, and a rejected result must return zero units. For
    /// example, accepted with reason None and 40 units passes, while rejected with 40 units fails.
    /// </summary>
    private static bool IsValidResult(RefinementLoadResultPacket packet)
        => IsValidRequest(packet.RequestId, packet.Piece, packet.Mineral, packet.Quantity)
            && Enum.IsDefined(packet.RejectReason) && packet.Accepted == (packet.RejectReason == ResourceRefineRejectReason.None)
            && packet.ReturnedUnits >= 0 && (packet.Accepted || packet.ReturnedUnits == 0) && packet.ReturnedUnits <= 2_000_000_000;

    /// <summary>
    /// The ship id must be positive, and each slot is checked against the piece it sits in. An
    /// empty charge passes in any slot, while a loaded one needs a positive remainder and a mineral
    /// that piece can load.
    /// </summary>
    private static bool IsValidState(RefinementPiecesStatePacket packet)
        => packet.ShipId > 0 && IsValidCharge(RefinementPiece.Engines, packet.Engines)
            && IsValidCharge(RefinementPiece.Shields, packet.Shields)
            && IsValidCharge(RefinementPiece.Weapons, packet.Weapons);
}
