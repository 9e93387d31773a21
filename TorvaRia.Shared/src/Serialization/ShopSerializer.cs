/*
 * Handles three shop packets: a fixed 23-byte purchase request (type, request GUID, offer id,
 * quantity) and a fixed 36-byte purchase result (type, GUID, offer id, code, Solaris and Aetherium
 * cent balances). The third is a variable-length shop state made of a 3-byte header plus 2-byte
 * owned array offer ids. Offers are looked up in ShopCatalog in every check, so the same bytes
 * pass or fail depending on the loaded catalog. Each Serialize throws ArgumentException on invalid
 * input, and each TryDeserialize returns false with a default packet.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ShopSerializer
{
    public const int RequestSize = 23;
    public const int ResultSize = 36;
    public const int StateHeaderSize = 3;

    public static byte[] Serialize(ShopPurchaseRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.ShopPurchaseRequest
            || !ValidRequest(packet.RequestId, packet.OfferId, packet.Quantity))
        {
            throw new ArgumentException("ShopPurchaseRequest non valida.", nameof(packet));
        }

        var data = new byte[RequestSize];
        data[0] = (byte)PacketType.ShopPurchaseRequest;
        // Guid.TryWriteBytes and the Guid span constructor use the same byte order, so the 16
        // bytes round-trip to an equal GUID.
        packet.RequestId.TryWriteBytes(data.AsSpan(1, 16));
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(17, 2), packet.OfferId);
        // Quantity is signed on the wire; ValidRequest keeps it between 1 and the offer's
        // MaximumQuantity.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(19, 4), packet.Quantity);
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out ShopPurchaseRequestPacket packet)
    {
        packet = default;
        if (data.Length != RequestSize || data[0] != (byte)PacketType.ShopPurchaseRequest)
        {
            return false;
        }

        var requestId = new Guid(data.Slice(1, 16));
        var offerId = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(17, 2));
        var quantity = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(19, 4));
        if (!ValidRequest(requestId, offerId, quantity))
        {
            return false;
        }

        packet = new ShopPurchaseRequestPacket(requestId, offerId, quantity);
        return true;
    }

    public static byte[] Serialize(ShopPurchaseResultPacket packet)
    {
        if (packet.Header.Type != PacketType.ShopPurchaseResult
            || packet.RequestId == Guid.Empty
            || !ShopCatalog.TryGet(packet.OfferId, out _)
            || !Enum.IsDefined(packet.Code)
            || packet.Solaris < 0
            || packet.AetheriumCents < 0)
        {
            throw new ArgumentException("ShopPurchaseResult non valido.", nameof(packet));
        }

        var data = new byte[ResultSize];
        data[0] = (byte)PacketType.ShopPurchaseResult;
        packet.RequestId.TryWriteBytes(data.AsSpan(1, 16));
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(17, 2), packet.OfferId);
        data[19] = (byte)packet.Code;
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(20, 8), packet.Solaris);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(28, 8), packet.AetheriumCents);
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out ShopPurchaseResultPacket packet)
    {
        packet = default;
        // The code byte is checked before the other fields are read, so an unknown code rejects
        // the buffer at once.
        if (data.Length != ResultSize
            || data[0] != (byte)PacketType.ShopPurchaseResult
            || !Enum.IsDefined((ShopPurchaseCode)data[19]))
        {
            return false;
        }

        var requestId = new Guid(data.Slice(1, 16));
        var offerId = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(17, 2));
        var solaris = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(20, 8));
        var aetherium = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(28, 8));
        // Balances are signed 64-bit values that must not be negative, and the offer id must still
        // exist in the catalog.
        if (requestId == Guid.Empty || !ShopCatalog.TryGet(offerId, out _)
            || solaris < 0 || aetherium < 0)
        {
            return false;
        }

        packet = new ShopPurchaseResultPacket(
            requestId, offerId, (ShopPurchaseCode)data[19], solaris, aetherium);
        return true;
    }

    public static byte[] Serialize(ShopStatePacket packet)
    {
        if (packet.Header.Type != PacketType.ShopState
            || packet.OwnedArrayOffers is null
            || !ValidState(packet.StandardPods, packet.OwnedArrayOffers))
        {
            throw new ArgumentException("ShopState non valido.", nameof(packet));
        }

        // Example: two owned offers give 3 + 2 * 2 = 7 bytes.
        var data = new byte[StateHeaderSize + packet.OwnedArrayOffers.Count * 2];
        data[0] = (byte)PacketType.ShopState;
        data[1] = packet.StandardPods;
        // ValidState caps the list at 32 entries, so the count fits in one byte.
        data[2] = (byte)packet.OwnedArrayOffers.Count;
        for (var i = 0; i < packet.OwnedArrayOffers.Count; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(
                data.AsSpan(StateHeaderSize + i * 2, 2), packet.OwnedArrayOffers[i]);
        }

        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ShopStatePacket packet)
    {
        packet = default;
        // Because of short-circuit evaluation, the count byte at offset 2 is read only after the
        // length is known to be at least 3.
        if (data.Length < StateHeaderSize || data[0] != (byte)PacketType.ShopState
            || data.Length != StateHeaderSize + data[2] * 2)
        {
            return false;
        }

        var arrays = new ushort[data[2]];
        for (var i = 0; i < arrays.Length; i++)
        {
            arrays[i] = BinaryPrimitives.ReadUInt16LittleEndian(
                data.Slice(StateHeaderSize + i * 2, 2));
        }

        if (!ValidState(data[1], arrays))
        {
            return false;
        }

        packet = new ShopStatePacket(data[1], arrays);
        return true;
    }

    /// <summary>
    /// Example: an offer with MaximumQuantity 5 accepts quantities 1 through 5, while 0, 6, an
    /// unknown offer id or an empty GUID fail.
    /// </summary>
    private static bool ValidRequest(Guid requestId, ushort offerId, int quantity) =>
        requestId != Guid.Empty
        && ShopCatalog.TryGet(offerId, out var offer)
        && quantity >= 1 && quantity <= offer.MaximumQuantity;

    /// <summary>
    /// The pod limit is recomputed on each call as the largest price count among WingPod offers, so
    /// with no WingPod offers only 0 standard pods pass. Each listed array offer must exist, be
    /// owned once and appear only once; HashSet.Add returns false on a repeat.
    /// </summary>
    private static bool ValidState(byte standardPods, IReadOnlyList<ushort> arrays)
    {
        var maximumPods = 0;
        foreach (var offer in ShopCatalog.Offers)
        {
            if (offer.Category == ShopCategory.WingPod)
            {
                maximumPods = Math.Max(maximumPods, offer.Prices.Count);
            }
        }

        if (standardPods > maximumPods || arrays.Count > 32)
        {
            return false;
        }

        var seen = new HashSet<ushort>();
        foreach (var arrayOffer in arrays)
        {
            if (!ShopCatalog.TryGet(arrayOffer, out var offer)
                || !offer.IsOwnedOnce || !seen.Add(arrayOffer))
            {
                return false;
            }
        }

        return true;
    }
}
