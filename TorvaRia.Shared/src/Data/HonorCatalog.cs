/*
 * Loads honor settings once from the embedded honor.json in the static constructor and validates
 * them there, so bad data makes the type fail on first use. It then answers four kinds of question
 * from that read-only state. Evaluate works out honor gained and lost for a kill. WeekStart and
 * SecondsToReset place instants in a Monday-based week on the daily contract calendar.
 * TitleForRank and RankFor map leaderboard positions and honor totals to title and rank ids, and
 * TitleColor turns a title's hex colour into RGB floats.
 */
using TorvaRia.Shared.Packets;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace TorvaRia.Shared.Data;

/// <summary>Honor change of a kill for killer and victim, with its reason.</summary>
public readonly record struct HonorOutcome(int KillerDelta, int VictimDelta, HonorReason Reason);

/// <summary>Honor title for an inclusive range of leaderboard positions (1-based).</summary>
public sealed record HonorTitle(
    byte Id,
    string Name,
    int FromRank,
    int ToRank,
    string Color);

/// <summary>Faction rank. TopCount > 0 gives a fixed number of places; otherwise TopPercent of the
/// current member count, rounded up. MinHonor is an absolute floor.</summary>
public sealed record HonorRank(
    byte Id,
    string Name,
    int TopCount,
    double TopPercent,
    long MinHonor);

/// <summary>Honor calendar, gains, titles and ranks.</summary>
public static class HonorCatalog
{
    public static int KillHonorPerVictimLevel { get; }
    public static int MinimumKillHonor { get; }
    public static float HigherLevelBonusPerLevel { get; }
    public static float HigherLevelBonusMax { get; }
    public static float VictimLossFraction { get; }
    public static float SameFactionPenaltyFraction { get; }
    public static int NoHonorLevelGap { get; }
    public static int RepeatCooldownMinutes { get; }
    public static int LeaderboardSize { get; }
    public static int RankRecalcMinutes { get; }
    private static readonly List<HonorTitle> AllTitles = [];
    public static IReadOnlyList<HonorTitle> Titles => AllTitles;
    private static readonly List<HonorRank> AllRanks = [];
    public static IReadOnlyList<HonorRank> Ranks => AllRanks;
    /// <summary>
    /// Ranks are loaded with consecutive ids from 1 and at least two are required, so the last
    /// entry always exists and holds the largest id.
    /// </summary>
    public static byte HighestRankId => AllRanks[^1].Id;

    static HonorCatalog()
    {
        using Stream s = typeof(HonorCatalog).Assembly.GetManifestResourceStream("TorvaRia.SharedData.honor.json")
            ?? throw new InvalidDataException("Missing embedded shared-data/honor.json");
        using var document = JsonDocument.Parse(s);
        var root = document.RootElement;
        KillHonorPerVictimLevel = root.GetProperty("killHonorPerVictimLevel").GetInt32();
        MinimumKillHonor = root.GetProperty("minimumKillHonor").GetInt32();
        HigherLevelBonusPerLevel = root.GetProperty("higherLevelBonusPerLevel").GetSingle();
        HigherLevelBonusMax = root.GetProperty("higherLevelBonusMax").GetSingle();
        VictimLossFraction = root.GetProperty("victimLossFraction").GetSingle();
        SameFactionPenaltyFraction = root.GetProperty("sameFactionPenaltyFraction").GetSingle();
        NoHonorLevelGap = root.GetProperty("noHonorLevelGap").GetInt32();
        RepeatCooldownMinutes = root.GetProperty("repeatCooldownMinutes").GetInt32();
        LeaderboardSize = root.GetProperty("leaderboardSize").GetInt32();
        if (KillHonorPerVictimLevel <= 0 || MinimumKillHonor <= 0 || NoHonorLevelGap <= 0
            || RepeatCooldownMinutes <= 0 || LeaderboardSize is < 1 or > 50 || VictimLossFraction is < 0f or > 1f
            || SameFactionPenaltyFraction is < 0f or > 1f || HigherLevelBonusPerLevel < 0f
            || HigherLevelBonusMax < 0f) throw new InvalidDataException("honor.json fuori dai limiti");
        // Holds the previous title's ToRank. The first title must therefore start at position 1,
        // and each later one must start right after the one before, for example 1–1, 2–3, 4–10.
        int from = 0;
        foreach (var value in root.GetProperty("titles").EnumerateArray())
        {
            var title = new HonorTitle(
                (byte)value.GetProperty("id").GetInt32(),
                value.GetProperty("name").GetString()
                    ?? throw new InvalidDataException("Titolo senza nome"),
                value.GetProperty("fromRank").GetInt32(),
                value.GetProperty("toRank").GetInt32(),
                value.GetProperty("color").GetString() ?? "#ffffff");
            // Id 0 is rejected because TitleForRank returns 0 to mean no title and IsValidTitle
            // accepts it.
            if (title.Id == 0 || title.FromRank != from + 1 || title.ToRank < title.FromRank
                || AllTitles.Exists(t => t.Id == title.Id))
                throw new InvalidDataException($"Titolo d'onore incoerente: {title.Id}");
            from = title.ToRank;
            AllTitles.Add(title);
        }
        RankRecalcMinutes = root.GetProperty("rankRecalcMinutes").GetInt32();
        if (RankRecalcMinutes <= 0) throw new InvalidDataException("honor.json: rankRecalcMinutes deve essere positivo");
        foreach (var value in root.GetProperty("ranks").EnumerateArray())
        {
            int id = value.GetProperty("id").GetInt32();
            string name = value.GetProperty("name").GetString() ?? "";
            bool hasCount = value.TryGetProperty("topCount", out var countProperty);
            bool hasPercent = value.TryGetProperty("topPercent", out var percentProperty);
            int topCount = hasCount ? countProperty.GetInt32() : 0;
            double topPercent = hasPercent ? percentProperty.GetDouble() : 0;
            long minHonor = value.GetProperty("minHonor").GetInt64();
            // Each rank must have exactly one of topCount or topPercent, because hasCount ==
            // hasPercent rejects both and neither. Ids must run 1, 2, 3 in order. The first
            // MinHonor must be 0 and later ones must rise strictly, so any honor of 0 or more
            // reaches at least rank 1.
            if (id != AllRanks.Count + 1 || id > byte.MaxValue || string.IsNullOrWhiteSpace(name)
                || hasCount == hasPercent || hasCount && topCount <= 0
                || hasPercent && (topPercent is <= 0d or > 100d) || minHonor < 0
                || AllRanks.Count > 0 && minHonor <= AllRanks[^1].MinHonor
                || AllRanks.Count == 0 && minHonor != 0)
                throw new InvalidDataException($"Grado d'onore incoerente: {id}");
            AllRanks.Add(new HonorRank((byte)id, name.Trim(), topCount, topPercent, minHonor));
        }
        // RankFor's capacity loop skips index 0, so rank 1 acts as the catch-all, and at least one
        // rank is needed above it.
        if (AllRanks.Count < 2) throw new InvalidDataException("honor.json: servono almeno due gradi");
    }

    public static HonorOutcome Evaluate(int killerLevel, int victimLevel, bool sameFaction, bool companions)
    {
        // Companions and a large level gap both give no honor in either direction, and this
        // happens before the same-faction penalty can apply.
        if (companions) return new(0, 0, HonorReason.Companion);
        if (killerLevel - victimLevel >= NoHonorLevelGap) return new(0, 0, HonorReason.LevelGap);
        int above = Math.Max(0, victimLevel - killerLevel);
        float bonus = Math.Min(HigherLevelBonusMax, above * HigherLevelBonusPerLevel);
        // Victim levels below 1 count as 1. As an example, take 10 honor per level, a 0.05 bonus
        // per level and a 0.2 maximum bonus, with a killer at level 10 and a victim at level 12.
        // Then above = 2, bonus = 0.1 and gross = 120 × 1.1 = 132, assuming MinimumKillHonor is
        // below 120.
        float gross = Math.Max(MinimumKillHonor, KillHonorPerVictimLevel * Math.Max(1, victimLevel)) * (1 + bonus);
        int killerGain = (int)MathF.Round(gross);
        // A same-faction kill only costs the killer a rounded fraction of what they would have
        // gained, and the victim is untouched. An enemy kill gives the full gain, and the victim
        // loses a rounded fraction of it.
        return sameFaction
            ? new(-(int)MathF.Round(killerGain * SameFactionPenaltyFraction), 0, HonorReason.SameFactionKill)
            : new(killerGain, -(int)MathF.Round(killerGain * VictimLossFraction), HonorReason.EnemyKill);
    }

    /// <summary>Monday of the week containing the instant, on the daily contract reset calendar.</summary>
    public static DateOnly WeekStart(DateTimeOffset instant)
    {
        var day = DailyContractCatalog.DayOf(instant);
        // DayOfWeek numbers Sunday as 0, so adding 6 mod 7 counts days since Monday. Monday gives
        // 0, Wednesday gives 2 and Sunday gives 6.
        int daysSinceMonday = ((int)day.DayOfWeek + 6) % 7;
        return day.AddDays(-daysSinceMonday);
    }

    /// <summary>Seconds left in the week shown below the leaderboard.</summary>
    public static int SecondsToReset(DateTimeOffset instant)
    {
        var next = WeekStart(instant).AddDays(7);
        var start = next.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        // The boundary is midnight of the next Monday in ResetZone, using that zone's UTC offset
        // at that local time.
        var boundary = new DateTimeOffset(start, DailyContractCatalog.ResetZone.GetUtcOffset(start));
        // Ceiling counts a partial second as a whole one. A week that contains a one-hour clock
        // change back lasts 7 × 86 400 + 3 600 seconds, and the upper bound still admits that.
        return (int)Math.Clamp(Math.Ceiling((boundary - instant).TotalSeconds), 0, 7 * 86_400 + 3_600);
    }

    /// <summary>Whether the day is the first day of an honor week.</summary>
    public static bool IsWeekStart(DateOnly day) => day.DayOfWeek == DayOfWeek.Monday;

    public static byte TitleForRank(int rank)
    {
        // Title ranges are contiguous and do not overlap, so at most one matches. Positions
        // outside every range return 0.
        foreach (var title in AllTitles)
            if (rank >= title.FromRank && rank <= title.ToRank) return title.Id;
        return 0;
    }

    public static bool TryGetTitle(byte id, out HonorTitle title)
    {
        // Find yields null when no title has the id. The null-forgiving operator only silences the
        // warning, and the next line tests for null.
        title = AllTitles.Find(t => t.Id == id)!;
        return title is not null;
    }
    public static bool IsValidTitle(byte id) => id == 0 || AllTitles.Exists(t => t.Id == id);

    public static bool TryGetRank(byte id, out HonorRank rank)
    {
        // A rank's id is its list index plus one.
        rank = id >= 1 && id <= AllRanks.Count ? AllRanks[id - 1] : null!;
        return rank is not null;
    }

    public static bool IsValidRank(byte id) => id <= AllRanks.Count;

    public static int RankCapacity(HonorRank rank, int factionSize)
    {
        if (rank.TopCount > 0) return rank.TopCount;
        double exact = Math.Max(0, factionSize) * rank.TopPercent / 100.0;
        // With 37 members at 5%, the exact value is 1.85, which gives 2 places. The small
        // subtraction stops a product that should be whole, but lands a hair above it through
        // floating-point error, from rounding up one place too many. A rank always gets at least
        // one place, even in an empty faction.
        return Math.Max(1, (int)Math.Min(int.MaxValue, Math.Ceiling(exact - 1e-9)));
    }

    public static byte RankFor(int position, int factionSize, long honor)
    {
        // A position outside 1..factionSize, or negative honor, falls back to the lowest rank.
        if (position < 1 || factionSize < position || honor < 0) return 1;
        byte capacityRank = 1;
        long coveredMembers = 0;
        // Places are filled from the highest rank down. For example, with 50 members, rank 3 with
        // TopCount 1 and rank 2 at 10%, position 1 gets rank 3 and positions 2–6 get rank 2.
        for (int i = AllRanks.Count - 1; i >= 1; i--)
        {
            coveredMembers += RankCapacity(AllRanks[i], factionSize);
            if (position <= coveredMembers) { capacityRank = AllRanks[i].Id; break; }
        }
        byte thresholdRank = 1;
        for (int i = AllRanks.Count - 1; i >= 0; i--)
            if (honor >= AllRanks[i].MinHonor) { thresholdRank = AllRanks[i].Id; break; }
        // Ids follow rank order, so taking the smaller id requires a member to qualify both by
        // leaderboard position and by honor.
        return Math.Min(capacityRank, thresholdRank);
    }

    public static bool TryGetNextRank(byte id, out HonorRank next)
    {
        // Because id equals index plus one, the next rank sits at index id. Id 0 yields rank 1,
        // and the highest id yields none, which makes NextRankMinHonor return -1.
        next = id < AllRanks.Count ? AllRanks[id] : null!;
        return next is not null;
    }
    public static long NextRankMinHonor(byte id) => TryGetNextRank(id, out var rank) ? rank.MinHonor : -1;

    public static (float R, float G, float B) TitleColor(HonorTitle title)
    {
        string hex = title.Color.TrimStart('#');
        // Any colour that is not exactly six hex digits after the '#' falls back to white.
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            return (1f, 1f, 1f);
        // For example, "#ff8000" becomes (1, about 0.502, 0).
        return ((rgb >> 16 & 0xff) / 255f, (rgb >> 8 & 0xff) / 255f, (rgb & 0xff) / 255f);
    }
}
