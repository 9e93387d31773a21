/*
 * Enums for hangar warehouse tabs, hangar slot kinds and the two space map levels.
 */
using Godot;
using TorvaRia.Client.Networking;
using TorvaRia.Shared;
using TorvaRia.Shared.Data;

namespace TorvaRia.Client.UI;
internal enum WarehouseTab
{
    Weapons,
    Generators,
    Cpu,
    Other,
}

internal enum HangarSlotKind
{
    Warehouse,
    Weapon,
    Generator,
    Pod,
    PodHousing,
    Cpu,
}

internal enum SpaceMapLevel
{
    Lower,
    Upper,
}
