using System;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>
/// How large each vessel is drawn. Hull models arrive normalised to a common unit
/// length, so scale is the only way to tell a patrol ship from a carrier on screen.
/// </summary>
internal static class ShipVisualScale
{
    /// <summary>Largest visually forward radius in every profile and LOD.</summary>
    public const float MaximumRadius = 25f;

    /// Reference length of a native one-unit ship mesh.
    public const float TripoShipLength = 2f;

    /// <summary>
    /// Player hull lengths. These are local lengths and must not receive a second range mapping.
    /// </summary>
    public static float Player(ShipType type) => type switch
    {
        ShipType.Raptor => 2.1f,
        ShipType.Titan => 1.95f,
        ShipType.Dart => 2.75f,
        ShipType.TitanPrime => 1.5f,
        ShipType.Prospector => 2.2f,
        ShipType.Lancer => 2.3f,
        ShipType.Warden => 2.4f,
        ShipType.Strider => 2.5f,
        ShipType.Seraph or ShipType.Phantom or ShipType.Bastion => 2.8f,
        ShipType.Mirage => 2.7f,
        ShipType.Manticore => 3.2f,
        ShipType.Nemesis => 2.9f,
        ShipType.ValkyriePrime => 3f,
        ShipType.ColossusPrime => 3.9f,
        ShipType.Vindicator => 3.05f,
        ShipType.Valkyrie => 3.1f,
        _ => 1f,
    };

    /// <summary>
    /// Any other NPC type keeps the unit length of 1.
    /// </summary>
    public static float Npc(NpcType type) => type switch
    {
        NpcType.Passive => 1.25f,
        NpcType.Aggressive => 1.7f,
        _ => 1f,
    };

    /// <summary>
    /// Hostile-NPC hull lengths. Per-species, not flat, because a Hive Drone and an
    /// Overlord are not the same size and a flat scale reads as a bug rather than a
    /// choice.
    /// </summary>
    public static float Alien(string speciesId, NpcVariant variant)
    {
        // Example: "overlord" at Apex is 3.6 * 1.6 = 5.76, capped to the Colossus Prime's 3.9.
        // "hive_monolith" at Apex stays 9.6 because bosses skip the cap.
        float maximumLength = BaseAlien(speciesId) * Variant(variant);
        return IsBoss(speciesId) ? maximumLength : MathF.Min(AlienMaximum, maximumLength);
    }

    /// <summary>True for the species that render at raid-boss scale.</summary>
    public static bool IsBoss(string speciesId) => speciesId is "hive_monolith" or "hive_sovereign";

    /// <summary>
    /// An unrecognised species id yields 0, and the product in Alien is then 0 for every variant.
    /// </summary>
    private static float BaseAlien(string speciesId) => speciesId switch
    {
        "scavenger" => 1.6f,
        "lord_scavenger" => 2.4f,
        "hive_drone" => 1.4f,
        "stalker" => 2f,
        "wasp" => 1.2f,
        "shardling" => 2.6f,
        "crusher" => 3.2f,
        "goliath_beetle" => 3.4f,
        "overlord" => 3.6f,
        "apex_shard" => 3.8f,
        "hive_monolith" => 6f,
        "hive_sovereign" => 5f,
        "spaceball" => 2.5f,
        _ => 0f,
    };

    /// <summary>Non-boss hostile hulls are capped at the Colossus Prime size.</summary>
    public static float AlienMaximum => Player(ShipType.ColossusPrime);

    /// <summary>Alpha and Apex variants are a discrete visual tier.</summary>
    public static float Variant(NpcVariant variant) => variant switch
    {
        NpcVariant.Alpha => 1.3f,
        NpcVariant.Apex => 1.6f,
        _ => 1f,
    };
}
