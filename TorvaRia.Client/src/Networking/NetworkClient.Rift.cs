/*
 * Drives rift requests from the client. Spins and actions are checked locally against RiftCatalog
 * and the Rift state, numbered by Rift, sent reliably, then marked sent with the current time so
 * HasPendingSpin or HasPendingAction blocks further requests until a reply. Replies are taken only
 * from the current server peer once authenticated, applied to Rift, and followed by a sound.
 */
using System;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;

namespace TorvaRia.Client.Networking;

public sealed partial class NetworkClient
{
    /// <summary>
    /// Seconds from the engine's millisecond tick counter; the same clock is passed to every
    /// pending check and mark.
    /// </summary>
    private static double RiftNow => Godot.Time.GetTicksMsec() / 1000.0;
    public bool SendRiftSpin(byte riftNetworkId, byte batch)
    {
        var now = RiftNow;
        // A spin needs an extractable rift, an allowed batch size and a current spin price from
        // MinimumAetherium to BaseAetherium inclusive; any failure, including no free spin number,
        // sends nothing.
        if (!CanManageInventory || Rift.HasPendingSpin(now) || !RiftCatalog.TryGet(riftNetworkId, out var def) || !def.Extractable
            || !RiftSpinSerializer.IsAllowedBatch(batch) || !Rift.TryGet(out var state) || state.SpinPriceAetherium < RiftCatalog.Generator.Pricing.MinimumAetherium
            || state.SpinPriceAetherium > RiftCatalog.Generator.Pricing.BaseAetherium || !Rift.TryGetNextSpinNumber(out var spinNumber)) return false;
        _serverPeer!.Send(RiftSpinSerializer.Serialize(new RiftSpinRequestPacket(spinNumber, riftNetworkId, batch, state.SpinPriceAetherium)), 0, global::LiteNetLib.DeliveryMethod.ReliableOrdered);
        Rift.MarkSpinSent(spinNumber, now);
        return true;
    }

    public bool SendRiftEnter(byte riftNetworkId) => SendRiftAction(RiftAction.Enter, riftNetworkId);

    public bool SendRiftAction(RiftAction action, byte riftNetworkId)
    {
        var now = RiftNow;
        // An action with no result codes is refused outright.
        if (RiftEnterSerializer.CodesFor(action).Count == 0 || !CanManageInventory || Rift.HasPendingAction(now))
            return false;
        // Player actions are not tied to a rift, so their id is forced to 0; every other action
        // must name a rift known to the catalog.
        if (RiftEnterSerializer.IsPlayerAction(action))
            riftNetworkId = 0;
        else if (!RiftCatalog.TryGet(riftNetworkId, out _))
            return false;
        if ((action is RiftAction.Enter) && !IsInWorld)
            return false;
        // paidLives stays 0 except for BuyLife. There it carries the price of the next life,
        // based on how many lives were already bought at a placed gate.
        uint paidLives = 0;
        if (action == RiftAction.BuyLife)
        {
            // The price is looked up by how many lives were already bought at that gate, so a gate
            // that is not placed or has no price for that count refuses the purchase.
            if (!Rift.TryGetGate(riftNetworkId, out var gate) || !gate.Placed || !RiftCatalog.Lives.TryGetPrice(gate.LivesBought, out var price)
                || !RiftEnterSerializer.IsValidLifePrice((uint)price))
                return false;
            paidLives = (uint)price;
        }
        if (!Rift.TryGetNextActionNumber(action, riftNetworkId, paidLives, out var actionNumber))
            return false;
        _serverPeer!.Send(RiftEnterSerializer.Serialize(new RiftActionRequestPacket(actionNumber, action, riftNetworkId, paidLives)), 0, global::LiteNetLib.DeliveryMethod.ReliableOrdered);
        // Marking after the send records the same number, action, rift and price so the matching
        // reply can be recognised.
        Rift.MarkActionSent(actionNumber, action, riftNetworkId, paidLives, now);
        return true;
    }

    private void HandleRiftState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !RiftStateSerializer.TryDeserialize(data, out var state)) return;
        Rift.Apply(state, RiftNow);
    }

    private void HandleRiftSpinResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        // The sound plays only when Rift accepts the result, so an unmatched reply stays silent.
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !RiftSpinSerializer.TryDeserialize(data, out RiftSpinResultPacket result) || !Rift.ApplySpinResult(result)) return;
        Sound(result.Code == RiftSpinCode.Ok ? "economy/purchase" : "ui/error");
    }

    private void HandleRiftEnterResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !RiftEnterSerializer.TryDeserialize(data, out RiftEnterResultPacket result) || !Rift.ApplyEnterResult(result)) return;
        // A failure always sounds an error; a success sounds only for BuyLife.
        if (result.Code != RiftEnterCode.Ok) Sound("ui/error");
        else if (result.Action == RiftAction.BuyLife) Sound("economy/purchase");
    }

    private void HandleRiftCompletionResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !RiftCompletionSerializer.TryDeserialize(data, out var result)) return;
        // The completion sound plays whatever ApplyCompletion does with the result.
        Rift.ApplyCompletion(result); Sound("economy/purchase");
    }
}
