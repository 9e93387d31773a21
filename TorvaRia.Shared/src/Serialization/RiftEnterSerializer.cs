/*
 * Encodes and decodes the two fixed-size rift packets: an action request (type byte, little-endian
 * request number, action, rift network id, little-endian maximum price) and its result (the same
 * first four fields plus one result-code byte). Serialize and TryDeserialize share the same
 * validation, so Serialize throws on any packet that TryDeserialize would reject. Validity rests
 * on per-action tables of allowed result codes, which also decide which actions are known. It also
 * rests on the rift catalog, which checks network ids and life prices.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>
/// I pacchetti di RiftEnter: richiesta di azione e relativo esito, a dimensione fissa.
/// </summary>
public static class RiftEnterSerializer
{
    /// <summary>
    /// 1 type byte + 4 request number + 1 action + 1 network id + 4 maximum price = 11 bytes.
    /// </summary>
    public const int ActionRequestSize = 11;
    /// <summary>
    /// 1 type byte + 4 request number + 1 action + 1 network id + 1 result code = 8 bytes.
    /// </summary>
    public const int EnterResultSize = 8;

    // Esiti che ogni azione può produrre; ciascun percorso ne aggiunge quelli propri.
    private static readonly RiftEnterCode[] CommonCodes =
    {
        RiftEnterCode.Ok, RiftEnterCode.NotAvailable, RiftEnterCode.Busy, RiftEnterCode.ServerError,
        RiftEnterCode.StaleRequest
    };

    /// <summary>
    /// Enter accepts the five common codes plus its own seven, twelve codes in all.
    /// </summary>
    private static readonly RiftEnterCode[] EnterCodes = CommonCodes.Concat(new[]
    {
        RiftEnterCode.LevelTooLow, RiftEnterCode.NotPlaced, RiftEnterCode.InCombat,
        RiftEnterCode.TooFar, RiftEnterCode.SlotsFull, RiftEnterCode.AlreadyInside,
        RiftEnterCode.ShipDamaged
    }).ToArray();

    private static readonly RiftEnterCode[] PrepareJumpCodes = CommonCodes.Concat(new[]
    {
        RiftEnterCode.LevelTooLow, RiftEnterCode.NotComplete, RiftEnterCode.AlreadyPlaced,
        RiftEnterCode.InCombat, RiftEnterCode.AlreadyInside
    }).ToArray();

    private static readonly RiftEnterCode[] BuyLifeCodes = CommonCodes.Concat(new[]
    {
        RiftEnterCode.NotPlaced, RiftEnterCode.AlreadyInside, RiftEnterCode.NotEnoughAetherium,
        RiftEnterCode.LifeLimitReached, RiftEnterCode.PriceChanged
    }).ToArray();

    private static readonly RiftEnterCode[] ChoiceCodes = CommonCodes.Concat(new[]
    {
        RiftEnterCode.NotInside, RiftEnterCode.NotInChoice, RiftEnterCode.TooFarFromPortal
    }).ToArray();

    public static byte[] Serialize(RiftActionRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.RiftActionRequest || !ValidRequest(packet))
        {
            throw new ArgumentException("RiftActionRequest non valida.", nameof(packet));
        }

        byte[] data = new byte[ActionRequestSize];
        data[0] = (byte)PacketType.RiftActionRequest;
        // The request number goes at offsets 1–4 and the maximum price at offsets 7–10, both
        // little-endian.
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1), packet.RequestNumber);
        data[5] = (byte)packet.Action;
        data[6] = packet.RiftNetworkId;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(7), packet.MaxPriceAetherium);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out RiftActionRequestPacket packet)
    {
        // On any failure the caller receives the default packet, never a partly filled one.
        packet = default;
        // The length must match exactly, so a buffer with trailing bytes is rejected rather than
        // truncated.
        if (data.Length != ActionRequestSize || data[0] != (byte)PacketType.RiftActionRequest)
        {
            return false;
        }

        // The byte-to-enum casts accept any value; an undefined action is caught by ValidRequest,
        // because CodesFor returns an empty list for it.
        var parsed = new RiftActionRequestPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            (RiftAction)data[5],
            data[6],
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(7, 4)));
        if (!ValidRequest(parsed))
        {
            return false;
        }

        packet = parsed;
        return true;
    }

    public static byte[] Serialize(RiftEnterResultPacket packet)
    {
        if (packet.Header.Type != PacketType.RiftEnterResult || !ValidResult(packet))
        {
            throw new ArgumentException("RiftEnterResult non valido.", nameof(packet));
        }

        byte[] data = new byte[EnterResultSize];
        data[0] = (byte)PacketType.RiftEnterResult;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1), packet.RequestNumber);
        data[5] = (byte)packet.Action;
        data[6] = packet.RiftNetworkId;
        data[7] = (byte)packet.Code;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out RiftEnterResultPacket packet)
    {
        packet = default;
        if (data.Length != EnterResultSize || data[0] != (byte)PacketType.RiftEnterResult)
        {
            return false;
        }

        // An undefined result code survives the cast but fails the Contains check in ValidResult.
        var parsed = new RiftEnterResultPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            (RiftAction)data[5],
            data[6],
            (RiftEnterCode)data[7]);
        if (!ValidResult(parsed))
        {
            return false;
        }

        packet = parsed;
        return true;
    }

    /// <summary>
    /// An empty list marks an action as unknown, and ValidTarget rejects it on that basis.
    /// </summary>
    public static IReadOnlyList<RiftEnterCode> CodesFor(RiftAction action) => action switch
    {
        RiftAction.Enter => EnterCodes,
        RiftAction.PrepareJump => PrepareJumpCodes,
        RiftAction.BuyLife => BuyLifeCodes,
        RiftAction.Continue or RiftAction.ExitSave => ChoiceCodes,
        RiftAction.ArmMultiplier or RiftAction.DisarmMultiplier => CommonCodes,
        _ => Array.Empty<RiftEnterCode>()
    };

    /// <summary>
    /// Multiplier actions target no rift, so their network id must be 0 instead of a catalog entry.
    /// </summary>
    public static bool IsPlayerAction(RiftAction action)
        => action is RiftAction.ArmMultiplier or RiftAction.DisarmMultiplier;

    /// <summary>Accetta un prezzo compreso tra il primo e l'ultimo acquisto consentito.</summary>
    public static bool IsValidLifePrice(uint price)
    {
        RiftLifeRules life = RiftCatalog.Lives;
        // A zero or negative purchase limit allows no price at all, and it keeps the shift count
        // below from going negative.
        if (life.MaxPurchases <= 0)
        {
            return false;
        }

        // The price doubles with each purchase. For example, FirstPrice 100 and MaxPurchases 4
        // give 100 << 3 = 800, so prices 100 through 800 pass.
        long maximum = life.FirstPrice << (life.MaxPurchases - 1);
        return price >= life.FirstPrice && price <= maximum;
    }

    internal static bool IsKnownRift(byte networkId) => RiftCatalog.TryGet(networkId, out _);

    private static bool ValidTarget(RiftAction action, byte networkId) =>
        CodesFor(action).Count > 0 &&
        (IsPlayerAction(action) ? networkId == 0 : IsKnownRift(networkId));

    /// <summary>
    /// Request number 0 is never valid. Only BuyLife carries a price, and every other action must
    /// send 0 in that field.
    /// </summary>
    private static bool ValidRequest(RiftActionRequestPacket packet)
        => packet.RequestNumber != 0 &&
           ValidTarget(packet.Action, packet.RiftNetworkId) &&
           (packet.Action == RiftAction.BuyLife
               ? IsValidLifePrice(packet.MaxPriceAetherium)
               : packet.MaxPriceAetherium == 0);

    /// <summary>
    /// A result is valid only if its code appears in the list that CodesFor gives for its action.
    /// </summary>
    private static bool ValidResult(RiftEnterResultPacket packet)
        => packet.RequestNumber != 0 &&
           ValidTarget(packet.Action, packet.RiftNetworkId) &&
           CodesFor(packet.Action).Contains(packet.Code);
}
