/*
 * Checks the hangar's placement rules against one fixed inventory: which equip and unequip moves
 * are refused, with which message, and which entries the warehouse still shows for a given ship
 * and config. A null refusal means the move is allowed.
 */
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Xunit;

namespace TorvaRia.Tests.Inventory;

// The hangar's equip and unequip arrows follow these rules before SendInventoryTransfer.
public class EquipPlacementTests
{
    // Laser 11 sits in the warehouse and on ship 7 (config 1, slot 2); pod 21 fills bay slot 0,
    // pod 22 is only in the warehouse.
    private static readonly InventoryEntryPacket[] Entries =
    [
        new(InventoryEntryKind.WeaponModule, 3002, 1, 11, 0, -1),
        new(InventoryEntryKind.WeaponModule, 3002, 1, 11, 7, 2, ConfigIndex: 1),
        new(InventoryEntryKind.WingPodModule, 5003, 1, 21, 0, -1),
        new(InventoryEntryKind.WingPodModule, 5003, 1, 21, InventoryEntryPacket.PodBayShipId, 0),
        new(InventoryEntryKind.WingPodModule, 5004, 1, 22, 0, -1),
        new(InventoryEntryKind.Material, 1002, 50, 0, 0, -1),
    ];

    /// <summary>
    /// Laser 11 is refused in its own slot 2 on ship 7, config 1, but allowed in slot 3. Module 99
    /// is in no entry. Ship -1 addresses the bay here: pod 21 is already there and holds slot 0, so
    /// pod 22 fits only slot 1.
    /// </summary>
    [Theory]
    [InlineData(11, 7, 2, 1, "Già montato qui.")]
    [InlineData(11, 7, 3, 1, null)]
    [InlineData(99, 7, 3, 1, "Oggetto non più nel magazzino.")]
    [InlineData(21, -1, 1, 0, "Questo drone è già nella baia.")]
    [InlineData(22, -1, 0, 0, "Slot occupato da un drone: un drone della baia non si sposta.")]
    [InlineData(22, -1, 1, 0, null)]
    public void EquipRefusal(int module, int ship, int slot, int config, string? refusal)
        => Assert.Equal(refusal, EquipPlacement.EquipRefusal(Entries, module, new EquipPlace(ship, (short)slot, -1, (byte)config)));

    /// <summary>
    /// Only the bay place with no pod slot gets WingPodNotRemovableText; the other rows must get
    /// null.
    /// </summary>
    [Theory]
    [InlineData(-1, 0, -1, true)]
    [InlineData(-1, 0, 0, false)]
    [InlineData(7, 2, -1, false)]
    public void OnlyABayDroneCannotBeUnequipped(int ship, int slot, int podSlot, bool refused)
        => Assert.Equal(refused ? EquipPlacement.WingPodNotRemovableText : null,
            EquipPlacement.UnequipRefusal(Entries, new EquipPlace(ship, (short)slot, (sbyte)podSlot, 0)));

    [Fact]
    public void WarehouseHidesCopiesMountedOnTheShownShipAndConfigOrInTheBay()
    {
        var visible = new List<InventoryEntryPacket>();
        // For ship 7, config 1, the laser's warehouse copy is hidden because it is mounted there,
        // and pod 21 is hidden as a bay pod. The return matches the count hidden: 2 here, and 1
        // for config 2, where only pod 21 is hidden.
        Assert.Equal(2, EquipPlacement.BuildWarehouse(Entries, 7, 1, visible));
        Assert.Equal([22L, 0L], visible.Select(entry => entry.ModuleId));
        visible.Clear();
        Assert.Equal(1, EquipPlacement.BuildWarehouse(Entries, 7, 2, visible));
        Assert.Equal([11L, 22L, 0L], visible.Select(entry => entry.ModuleId));
    }
}
