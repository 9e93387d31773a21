/*
 * Defines byte codes for inventory entry kinds, equip and unequip actions, and the reasons a
 * transfer is rejected.
 */
namespace TorvaRia.Shared.Packets;

/// <summary>
/// Kinds start at 1, so a zeroed byte names no entry kind.
/// </summary>
public enum InventoryEntryKind : byte
{
    Material = 1,
    Consumable = 2,
    WeaponModule = 3,
    EquipmentModule = 4,
    OwnedShip = 5,
    WingPodModule = 6,
    CpuModule = 7,
}

public enum InventoryTransferAction : byte
{
    Equip = 1,
    Unequip = 2,
}

public enum InventoryTransferRejectReason : byte
{
    None = 0,
    InvalidRequest = 1,
    NotAvailable = 2,
    Rejected = 3,
    ServerError = 4,
    SlotOccupied = 5,
    NotOwned = 6,
    WrongPlace = 7,
    AlreadyMountedHere = 8,
    PodAndHullSameConfig = 9,
    WingPodNotRemovable = 10,
    NoWingPodThere = 11,
    WingPodFull = 12,
    NotMountedThere = 13,
}
