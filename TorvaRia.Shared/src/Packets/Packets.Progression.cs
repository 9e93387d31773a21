/*
 * Defines the readonly record-struct packets for item sale results, kill rewards and laser
 * ammunition selection and state, each with a header fixed to its own packet type. It also holds
 * static rules that give laser ammunition display names, cooldowns and prices. Ammunition
 * definitions come from the shared data catalog: SYP-2 is read from the equipment JSON's ammo
 * cells, and other types come from the catalog's legacy laser table.
 */
namespace TorvaRia.Shared.Packets;

using System;
using System.Buffers;
using System.Text.Json.Serialization;

public readonly record struct ItemSaleResultPacket(Guid RequestId,
    long ModuleId,
    ItemSaleCode Code,
    long Refund,
    long Solaris)
{
    public PacketHeader Header { get; } = new(PacketType.ItemSaleResult);
}

public readonly record struct KillRewardPacket(
    long Credits,
    long VanadiumCents,
    long Experience,
    int Honor,
    bool OwnKill)
{
    public PacketHeader Header { get; } = new(PacketType.KillReward);

    /// <summary>
    /// OwnKill is not part of the check, so a packet whose four amounts are all zero counts as
    /// empty whether or not the kill was the player's own.
    /// </summary>
    public bool IsEmpty => Credits == 0 && VanadiumCents == 0 && Experience == 0 && Honor == 0;
}

/// <summary>Player selects the active laser ammunition.</summary>
public readonly record struct LaserAmmunitionSelectRequestPacket(LaserAmmunitionType Type)
{
    public PacketHeader Header { get; } = new(PacketType.LaserAmmunitionSelectRequest);
}

/// <summary>Remaining ammunition and cooldown state for the active magazine.</summary>
public readonly record struct LaserAmmunitionStatePacket(
    LaserAmmunitionType Type,
    int RemainingAmmunition,
    ulong NextReadyTick,
    LaserAmmunitionStateReason Reason = LaserAmmunitionStateReason.None)
{
    public PacketHeader Header { get; } = new(PacketType.LaserAmmunitionState);
}

public readonly record struct LaserAmmunitionDefinition(
    LaserAmmunitionType Type,
    int DamageMultiplier,
    int CreditPrice,
    int PremiumCentPrice);

public static class LaserAmmunitionRules
{
    /// <summary>
    /// These values are captured once, when the class is initialized, so a later replacement of the
    /// catalog's Current does not change them.
    /// </summary>
    public static readonly int StarterX1Quantity = Data.SharedDataCatalog.Current.StarterLaserX1;
    public static readonly ulong CommonCooldownTicks =
        (ulong)Data.SharedDataCatalog.Current.CommonLaserCooldownTicks;
    public static readonly ulong X6CooldownTicks =
        (ulong)Data.SharedDataCatalog.Current.X6LaserCooldownTicks;

    public static string DisplayName(LaserAmmunitionType type)
    {
        // Any value without a case here, including undefined enum values, falls through to "?".
        return type switch
        {
            LaserAmmunitionType.X1 => "PC-1",
            LaserAmmunitionType.X2 => "PC-2",
            LaserAmmunitionType.X3 => "PC-3",
            LaserAmmunitionType.X4 => "QC-4",
            LaserAmmunitionType.Syp2 => "SYP-2",
            LaserAmmunitionType.X6 => "NV-6",
            _ => "?",
        };
    }

    public static bool TryGet(LaserAmmunitionType type, out LaserAmmunitionDefinition definition)
    {
        // If no ammo cell has the id "SYP-2", the loop ends without returning and the legacy
        // lookup below is tried instead.
        if (type == LaserAmmunitionType.Syp2)
        {
            foreach (var cell in Data.SharedDataCatalog.Current.Equipment.GetProperty("ammoCells").EnumerateArray())
            {
                if (cell.GetProperty("id").GetString() != "SYP-2") continue;
                // The int casts truncate the JSON floats toward zero, and the aetherium cost is
                // scaled by 100 into cents, so 1.5 becomes 150.
                definition = new LaserAmmunitionDefinition(type,
                    (int)cell.GetProperty("damageMult").GetSingle(),
                    (int)cell.GetProperty("costSolaris").GetSingle(),
                    (int)(cell.GetProperty("costAetherium").GetSingle() * 100));
                return true;
            }
        }
        // On failure, definition is left as default with its multipliers and prices at zero, so
        // callers must check the return value.
        if (!Data.SharedDataCatalog.Current.TryGetLegacyLaser(type, out var legacy))
        {
            definition = default;
            return false;
        }
        definition = new LaserAmmunitionDefinition(type, legacy.DamageMultiplier,
            legacy.CreditPrice, legacy.PremiumCentPrice);
        return true;
    }
}
