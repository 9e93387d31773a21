/*
 * Keeps one shop purchase in flight at a time, keyed by a fresh Guid; a reply is used only when
 * its RequestId matches, which clears the pending id and stores the result. ShopVersion rises on
 * every change to the pending request, the last result or the shop state, so readers can spot
 * changes by comparing it. Ownership queries read the catalog and the last received shop state.
 */
using System;
using System.Linq;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;

namespace TorvaRia.Client.Networking;

public sealed partial class NetworkClient
{
    /// <summary>
    /// Guid.Empty stands for no purchase in flight.
    /// </summary>
    public bool HasPendingShopPurchase => _pendingShopPurchaseId != Guid.Empty;
    public ShopPurchaseResultPacket? LastShopPurchaseResult => _lastShopPurchaseResult;
    public uint ShopVersion { get; private set; }
    public bool TryGetShopState(out ShopStatePacket state) { state = default; if (!IsAuthenticated || _shopState is null) return false; state = _shopState.Value; return true; }
    /// <summary>
    /// Free arrays are owned even without a shop state; any other array needs its offer id in
    /// OwnedArrayOffers.
    /// </summary>
    public bool OwnsArray(string arrayId) => ShopCatalog.IsFreeArray(arrayId) || ShopCatalog.TryGetArrayOffer(arrayId, out var offer) && TryGetShopState(out var state) && state.OwnedArrayOffers.Contains(offer.Id);
    /// <summary>
    /// Modules are checked against the same OwnedArrayOffers set as arrays.
    /// </summary>
    public bool OwnsTacticalModule(string moduleId) => ShopCatalog.TryGetModuleOffer(moduleId, out var offer) && TryGetShopState(out var state) && state.OwnedArrayOffers.Contains(offer.Id);

    public bool SendShopPurchase(ushort offerId, int quantity)
    {
        // Quantity must lie from 1 to the offer's MaximumQuantity, and an economy state must
        // already be known.
        if (!CanManageInventory || _economyState is null || HasPendingShopPurchase || !ShopCatalog.TryGet(offerId, out var offer) || quantity < 1 || quantity > offer.MaximumQuantity)
            return false;
        var requestId = Guid.NewGuid();
        _serverPeer!.Send(ShopSerializer.Serialize(new ShopPurchaseRequestPacket(requestId, offerId, quantity)), 0, global::LiteNetLib.DeliveryMethod.ReliableOrdered);
        // The previous result is cleared so it is not read as the answer to this request.
        _pendingShopPurchaseId = requestId; _lastShopPurchaseResult = null; ShopVersion++;
        return true;
    }

    private void HandleShopPurchaseResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory || !ShopSerializer.TryDeserialize(data, out ShopPurchaseResultPacket result) || result.RequestId != _pendingShopPurchaseId)
            return;
        _pendingShopPurchaseId = Guid.Empty; _lastShopPurchaseResult = result; ShopVersion++;
        Sound(result.Code == ShopPurchaseCode.Accepted ? "economy/purchase" : "ui/error");
    }

    private void HandleShopState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !ShopSerializer.TryDeserialize(data, out ShopStatePacket state))
            return;
        _shopState = state; ShopVersion++;
    }

    /// <summary>
    /// Clears the pending id, result and state, and still bumps ShopVersion so readers notice the
    /// reset.
    /// </summary>
    private void ResetShopState()
    { _pendingShopPurchaseId = Guid.Empty; _lastShopPurchaseResult = null; _shopState = null; ShopVersion++; }
}
