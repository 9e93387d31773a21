/*
 * Parses three-character sector patterns and resolves them to sector ids, either as a literal
 * sector or relative to a given faction. TryParse checks the shape, TryResolve turns a pattern
 * into a sector for one faction, and Matches and MatchesAny compare patterns against a sector.
 */
using System.Globalization;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

public static class MissionTargets
{
    public static bool TryParse(string pattern, out bool factionRelative, out int index, out SectorId literal)
    {
        factionRelative = false;
        index = 0;
        literal = SectorId.None;
        // The shape is a kind character, a dash and one digit from 1 to 9; NumberStyles.None keeps
        // signs and spaces out.
        if (string.IsNullOrEmpty(pattern) || pattern.Length != 3 || pattern[1] != '-' ||
            !int.TryParse(pattern.AsSpan(2, 1), NumberStyles.None, CultureInfo.InvariantCulture, out index) || index < 1)
            return false;
        char kind = pattern[0];
        if (kind == 'x')
        {
            factionRelative = true;
            // Relative patterns allow indexes only up to 8.
            return index <= 8;
        }
        int faction = kind switch
        {
            'N' => 9,
            >= '1' and <= '5' => kind - '0',
            _ => 0,
        };
        if (faction == 0)
            return false;
        // Example: "3-4" gives 34, and "N-2" gives 92.
        literal = (SectorId)(faction * 10 + index);
        return SectorTopology.IsKnown(literal);
    }

    public static bool TryResolve(string pattern, FactionId faction, out SectorId sector)
    {
        sector = SectorId.None;
        if (!TryParse(pattern, out bool factionRelative, out int index, out SectorId literal))
            return false;
        if (!factionRelative)
        {
            sector = literal;
            return true;
        }
        if (faction is not (FactionId.One or FactionId.Two or FactionId.Three))
            return false;
        sector = SectorTopology.Sector((byte)faction, index);
        return SectorTopology.IsKnown(sector);
    }

    public static bool Matches(string pattern, FactionId faction, SectorId sector) =>
        sector != SectorId.None && TryResolve(pattern, faction, out SectorId resolved) && resolved == sector;

    public static bool MatchesAny(IReadOnlyList<string> patterns, FactionId faction, SectorId sector)
    {
        ArgumentNullException.ThrowIfNull(patterns);
        // An empty list places no limit on the sector.
        if (patterns.Count == 0)
            return true;
        foreach (string pattern in patterns)
            if (Matches(pattern, faction, sector))
                return true;
        return false;
    }
}
