namespace TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using System.Globalization;

/// <summary>
/// One resource a Tech Lab recipe consumes, with what the pilot already owns.
/// <see cref="Enough"/> says whether the owned amount covers the need.
/// </summary>
internal sealed record TechLabRequirement(string? IconId, string Name,
    long Owned, long Needed)
{
    /// <summary>
    /// A need of zero always counts as enough.
    /// </summary>
    public bool Enough => Owned >= Needed;
}

/// <summary>One craftable recipe.</summary>
internal sealed record TechLabRecipe(int Id, string IconId, string Name,
    string Produces, TechLabRequirement[] Needs, string? Blocked = null);

/// <summary>A module the pilot owns, with its level against its ceiling.</summary>
internal sealed record TechLabModule(long ModuleId, string IconId, string Name,
    int Level, int Ceiling, bool Equipped);

/// <summary>
/// One module the pilot could raise a level on, costed.
/// </summary>
internal sealed record TechLabUpgrade(TechLabModule Module, TechLabRequirement[] Needs,
    bool AtCeiling, long? PodExperience = null);

/// <summary>
/// Words for one equipped wingman pod's experience.
/// </summary>
internal static class WingPodLevelText
{
    public const string Hint = "Sale da solo: distruggi alieni con il pod montato";
    public const string Maximum = "Livello massimo";

    // Clamp to 1..MaximumLevel before the curve is asked.
    private static int Clamp(int level)
    {
        return Math.Clamp(level, 1, WingPodExperience.MaximumLevel);
    }

    public static bool AtMaximum(int level)
    {
        return !WingPodExperience.TryGetNextLevelExperience(Clamp(level), out _);
    }

    public static string Level(int level)
    {
        // A level outside 1..MaximumLevel is shown clamped, so 0 reads as level 1.
        return AtMaximum(level)
            ? Maximum
            : $"Livello {Clamp(level)} di {WingPodExperience.MaximumLevel}";
    }

    // Experience below the floor of `level` reads as the floor.
    private static bool TryGetBand(int level, long experience,
        out long floor, out long shown, out long next)
    {
        floor = WingPodExperience.ExperienceFor(Clamp(level));
        // Raising experience to the floor keeps the bar and the numbers from going below the
        // level's start.
        shown = Math.Max(experience, floor);
        return WingPodExperience.TryGetNextLevelExperience(Clamp(level), out next);
    }

    public static float Fraction(int level, long experience)
    {
        // With no next level, or a next threshold not above the floor, the bar reads full. The
        // division is done in double so it is not truncated to zero. For example, floor 100, next
        // 300 and experience 200 give 0.5.
        return TryGetBand(level, experience,
                  out long floor, out long shown, out long next) && next > floor
            ? Math.Clamp((float)((double)(shown - floor) / (next - floor)), 0f, 1f)
            : 1f;
    }

    private static string Numbers(int level, long experience)
    {
        // Empty at the top level, so Experience then returns nothing rather than a bare " XP".
        return TryGetBand(level, experience,
                  out _, out long shown, out long next)
            ? shown.ToString("N0", Italian) + " / " + next.ToString("N0", Italian)
            : string.Empty;
    }

    /// <summary>The progress bar's own reading.</summary>
    public static string Experience(int level, long experience)
    {
        string Text = Numbers(level, experience);
        return Text.Length == 0 ? string.Empty : Text + " XP";
    }

    /// <summary>
    /// The experience written in full, or the maximum-level text.
    /// </summary>
    public static string Tooltip(int level, long experience)
    {
        return AtMaximum(level)
            ? Maximum
            : "Esperienza " + Numbers(level, experience);
    }

    public static string LevelUp(WingPodLevelUpPacket levelUp)
    {
        // Builds a one-off WingPodModule entry only to reuse the hangar's naming of the module.
        return $"{HangarItems.Name(new InventoryEntryPacket(InventoryEntryKind.WingPodModule,
            levelUp.DefinitionId, 1, levelUp.ModuleId, 0, -1, 0, -1, 0, 0))} " +
            $"salito al livello {levelUp.Level}";
    }

    private static readonly CultureInfo Italian =
        CultureInfo.GetCultureInfo("it-IT");
}
