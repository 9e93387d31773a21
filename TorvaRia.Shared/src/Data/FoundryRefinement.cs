using TorvaRia.Shared.Packets;
using System.Text.Json;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Foundry refinement shared by client and server. Grades, modifiers and charge values come
/// from the <see cref="SharedDataCatalog"/> block "foundryRefinement".
/// </summary>
public static class FoundryRefinement
{
    /// <summary>Charge seconds per loaded unit of a timed piece.</summary>
    public static readonly int ChargeSecondsPerUnit;

    /// <summary>Units used when a weapon is refilled automatically.</summary>
    public static readonly int AutoRefillWeaponUnits;

    /// <summary>Largest quantity for one load.</summary>
    public const int MaximumLoadQuantity = 100_000;

    /// <summary>Cap for one refinement's remaining value.</summary>
    public const int MaximumRemaining = 2_000_000_000;

    private static JsonElement Block => SharedDataCatalog.Current.Arrays.GetProperty("foundryRefinement");

    /// <summary>
    /// These two values are read once, when the type is first used. A later change of the current
    /// catalogue does not reach them.
    /// </summary>
    static FoundryRefinement()
    {
        ChargeSecondsPerUnit = Block.GetProperty("chargeSecondsPerUnit").GetInt32();
        AutoRefillWeaponUnits = Block.GetProperty("autoRefillWeaponUnits").GetInt32();
    }

    public static bool TryGradeOf(ResourceType mineral, out RefinementGrade grade)
    {
        // Pyronite and Cryonite share one grade. Any other mineral has no grade.
        grade = mineral switch
        {
            ResourceType.Pyronite or ResourceType.Cryonite => RefinementGrade.IntermediateAlloy,
            ResourceType.Valkyrium => RefinementGrade.Valkyrium,
            ResourceType.Darkmatter => RefinementGrade.Darkmatter,
            _ => RefinementGrade.None,
        };
        // None means the mineral cannot be refined.
        return grade != RefinementGrade.None;
    }

    /// <summary>Timed charge (engines and shields) vs stock (weapons).</summary>
    public static bool IsTimed(RefinementPiece piece) =>
        piece is RefinementPiece.Engines or RefinementPiece.Shields;

    public static bool TryModifier(RefinementGrade grade, RefinementPiece piece, out float modifier)
    {
        // The modifier is 0 on every path that fails for a missing grade, piece or key.
        modifier = 0f;
        // These names are property keys inside the "foundryRefinement" block. An empty name marks
        // an unsupported grade.
        string gradeName = grade switch
        {
            RefinementGrade.IntermediateAlloy => "intermediate_alloy",
            RefinementGrade.Valkyrium => "valkyrium",
            RefinementGrade.Darkmatter => "darkmatter",
            _ => "",
        };
        // An empty name marks an unsupported piece.
        string pieceName = piece switch
        {
            RefinementPiece.Engines => "speedMod",
            RefinementPiece.Shields => "shieldMod",
            RefinementPiece.Weapons => "weaponDamageMod",
            _ => "",
        };
        // An unsupported grade or piece, or a key missing from the catalogue, reports no modifier.
        if (gradeName.Length == 0 || pieceName.Length == 0
            || !Block.TryGetProperty(gradeName, out var gradeBlock)
            || !gradeBlock.TryGetProperty(pieceName, out var value))
            return false;
        modifier = value.GetSingle();
        // A value that is not finite counts as absent.
        return float.IsFinite(modifier);
    }

    /// <summary>True when loading the grade under the piece actually changes something — a
    /// modifier that exists and is greater than zero.</summary>
    public static bool AppliesTo(RefinementGrade grade, RefinementPiece piece) =>
        TryModifier(grade, piece, out var modifier) && modifier > 0f;

    /// <summary>Whether the mineral can be loaded into the piece.</summary>
    public static bool CanLoad(ResourceType mineral, RefinementPiece piece) =>
        TryGradeOf(mineral, out var grade) && AppliesTo(grade, piece);

    /// <summary>The remaining value a batch arrives with: timed pieces get a fixed charge per
    /// unit, stock pieces one per unit.</summary>
    public static long RemainingFor(RefinementPiece piece, int units) =>
        IsTimed(piece) ? (long)units * ChargeSecondsPerUnit : units;

    /// <summary>Whole units worth the (positive) remaining value. Returning units floor, so a
    /// load/unload round trip can only round down.</summary>
    public static int ReturnableUnits(RefinementPiece piece, int remaining) =>
        remaining <= 0 ? 0 : IsTimed(piece) ? remaining / ChargeSecondsPerUnit : remaining;
}
