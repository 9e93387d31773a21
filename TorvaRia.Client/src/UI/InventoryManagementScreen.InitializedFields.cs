using System.Collections.Generic;
using Godot;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>
/// Inventario 2.0: magazzino, navi negli hangar, equipaggiamento,
/// vendita di pod e oggetti, aste.
/// </summary>
public partial class InventoryManagementScreen : Control
{
    // Versione dell'ultima risposta alla vendita dei pod già mostrata.
    private uint _lastPodSaleVersion = uint.MaxValue;

    // Vendita dell'equipaggiamento da magazzino: ultima risposta già mostrata
    // e messaggio del resoconto.
    private uint _lastItemSaleVersion = uint.MaxValue;
    private string _itemSaleMessage = string.Empty;

    /// <summary>
    /// Keeps the controls of one auction lot's row together with that lot's AuctionId.
    /// </summary>
    private sealed record LotRow(
        long AuctionId, Control Root, TextureRect Icon, Label Name, Label Detail,
        Label Offer, LineEdit Amount, Button Bid, Label Result);

    // Ultima risposta d'asta già mostrata.
    private uint _lastAuctionVersion = uint.MaxValue;
    /// <summary>
    /// -1 marks that no auction second has been shown yet.
    /// </summary>
    private long _auctionShownSecond = -1L;
    private readonly List<LotRow> _lots = new();
    private readonly List<TorvaRia.Shared.Packets.InventoryEntryPacket> _warehouseEntries = new();
    private readonly List<TorvaRia.Shared.Packets.InventoryEntryPacket> _shipEntries = new();
    private readonly List<TorvaRia.Shared.Packets.InventoryEntryPacket> _equipmentEntries = new();
    private string _localMessage = string.Empty;
    private byte _configChoice = 1;
    // Ultima versione di ciascuna scheda ricevuta.
    private uint _lastVersion = uint.MaxValue;
    /// <summary>
    /// These also start at uint.MaxValue, so any reply with a lower version counts as not yet shown
    /// and redraws its tab.
    /// </summary>
    private uint _lastFactionVersion = uint.MaxValue;
    private uint _lastEconomyVersion = uint.MaxValue;
    private uint _lastLaserPurchaseVersion = uint.MaxValue;
    private uint _lastItemCraftVersion = uint.MaxValue;
    private uint _lastShipStatsVersion = uint.MaxValue;
    private Dictionary<long, IReadOnlyList<string>> _places = new();

    private string _soldItemName = string.Empty;

    private readonly List<HangarView> _hangars = new();
    private readonly List<long> _shipPickerIds = new();
    private readonly List<sbyte> _podDestinations = new();

    public InventoryManagementScreen()
    {
    }
}
