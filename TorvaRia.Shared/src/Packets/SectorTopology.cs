/*
 * Builds a fixed sector table once, in the static constructor, and then answers read-only queries
 * against it. Each sector has a faction, a minimum level and a PvP rule, and sectors are joined by
 * two-way gate links with an anchor position on each side. Add must register a sector before Link
 * can join it, because Link rejects unregistered ids; Link then records anchors through Place and
 * neighbour arrays through Connect. Rift slots are registered in a separate list and can never be
 * linked. Any invalid entry throws inside the static constructor, so a bad table fails on the
 * first use of the class.
 */
using System.Globalization;

namespace TorvaRia.Shared.Packets;

public static class SectorTopology
{
    // Reserved future content is intentionally disabled in this prototype build.
    // Flip back to true to re-enter the 51-53 and 91-93 maps.
    public static readonly bool FutureSectorsOpen = false;
    public const int FactionPvpMinimumLevel = 6;

    /// <summary>
    /// Registry of every sector; presence of a key is what IsKnown, Label and IsRiftSlot treat as a
    /// known sector.
    /// </summary>
    private static readonly Dictionary<SectorId, SectorRule> Rules = new();
    /// <summary>
    /// Non-rift sectors in Add order: chains 1 to 3 (ids 11-18, 21-28, 31-38), then 4.1-4.5, then
    /// the reserved sectors.
    /// </summary>
    private static readonly List<SectorId> Maps = new();
    private static readonly List<SectorId> Rifts = new();
    /// <summary>
    /// Neighbour arrays per sector; Add seeds an empty array and Connect swaps in a longer copy
    /// rather than changing an array in place.
    /// </summary>
    private static readonly Dictionary<SectorId, SectorId[]> Links = new();
    /// <summary>
    /// Keyed by directed pair: each link stores two entries, and the value for (A, B) is the gate's
    /// position inside A.
    /// </summary>
    private static readonly Dictionary<(SectorId From, SectorId To), GateAnchor> Anchors = new();
    public static IReadOnlyCollection<SectorId> All => Maps;
    public static IReadOnlyList<SectorId> RiftSlots => Rifts;

    /// <summary>
    /// A fixed id list that does not depend on FutureSectorsOpen or on whether the sector was
    /// registered.
    /// </summary>
    public static bool IsFutureSector(SectorId id) =>
        id is SectorId.S5_1 or SectorId.S5_2 or SectorId.S5_3 or
              SectorId.SN_1 or SectorId.SN_2 or SectorId.SN_3;

    /// <summary>
    /// Ids that were never registered return false here rather than throwing.
    /// </summary>
    public static bool IsRiftSlot(SectorId id) =>
        Rules.TryGetValue(id, out var rule) && rule.PvpRule == SectorPvpRule.Rift;

    static SectorTopology()
    {
        // Three war chains. In each chain:
        // I = safest faction border with its station;
        // II = faction border/station plus PVP after level 6;
        // III = gate-protection PVP from level 4;
        // IV = general PVP from level 6.
        foreach (var (chain, faction) in new[]
        {
            (1, FactionId.One),
            (2, FactionId.Two),
            (3, FactionId.Three),
        })
        {
            // The loop gives each chain eight sectors, ids chain*10+1..8; for example chain 2
            // gives 21-28, with minimum levels 1, 2, 4, 6, 11, 12, 13, 14.
            Add(Sector(chain, 1), faction, 1, SectorPvpRule.None);
            Add(Sector(chain, 2), faction, 2, SectorPvpRule.FactionBelowLevel);
            Add(Sector(chain, 3), faction, 4, SectorPvpRule.OpenWithGateProtection);
            Add(Sector(chain, 4), faction, 6, SectorPvpRule.Open);

            // The IV side of all three chains feeds one common central side.
            Add(Sector(chain, 5), FactionId.None, 11, SectorPvpRule.Open);
            // Each chain gets its own 5, 6 and 7, so there are three of each in total.
            Add(Sector(chain, 6), FactionId.None, 12, SectorPvpRule.Open);
            Add(Sector(chain, 7), FactionId.None, 13, SectorPvpRule.Open);
            // Hearth: central safe station/market, above the central trio, without wars.
            Add(Sector(chain, 8), faction, 14, SectorPvpRule.SafeNearStation);
        }

        // 4.1..4.4 are the pure-PvP split core. 4.5 is the protected station.
        Add(SectorId.S4_1, FactionId.None, 8, SectorPvpRule.Pure);
        Add(SectorId.S4_2, FactionId.None, 8, SectorPvpRule.Pure);
        Add(SectorId.S4_3, FactionId.None, 8, SectorPvpRule.Pure);
        Add(SectorId.S4_4, FactionId.None, 10, SectorPvpRule.Pure);
        Add(SectorId.S4_5, FactionId.None, 16, SectorPvpRule.Pure);

        // Reserved sectors are registered whatever the flag says, so they appear in All and
        // IsKnown; the flag only controls their links further down.
        Add(SectorId.S5_1, FactionId.None, 14, SectorPvpRule.Open);
        Add(SectorId.S5_2, FactionId.None, 14, SectorPvpRule.Open);
        Add(SectorId.S5_3, FactionId.None, 14, SectorPvpRule.Open);
        Add(SectorId.SN_1, FactionId.None, 16, SectorPvpRule.Open);
        Add(SectorId.SN_2, FactionId.None, 16, SectorPvpRule.Open);
        Add(SectorId.SN_3, FactionId.None, 16, SectorPvpRule.Open);

        // Rift slots 1-8.
        for (var id = SectorId.Rift1; id <= SectorId.Rift8; id++)
            Add(id, FactionId.None, 1, SectorPvpRule.Rift);

        // Each Link call adds both directions. This call stores (S1_1,S1_2)=BottomRight and
        // (S1_2,S1_1)=TopLeft and appends each sector to the other's neighbour list. Neighbour
        // order follows the order of these calls, and no sector may use the same anchor twice.
        Link(SectorId.S1_1, GateAnchor.BottomRight, SectorId.S1_2, GateAnchor.TopLeft);
        Link(SectorId.S1_2, GateAnchor.TopRight, SectorId.S1_3, GateAnchor.BottomLeft);
        Link(SectorId.S1_2, GateAnchor.BottomRight, SectorId.S1_4, GateAnchor.TopLeft);
        Link(SectorId.S1_3, GateAnchor.BottomRight, SectorId.S1_4, GateAnchor.TopRight);
        // This link and the ones to S3_4 and S3_3 below cross between chains at their III and IV
        // sectors.
        Link(SectorId.S1_3, GateAnchor.TopRight, SectorId.S2_3, GateAnchor.BottomLeft);
        Link(SectorId.S1_4, GateAnchor.MidRight, SectorId.S4_1, GateAnchor.MidLeft);
        Link(SectorId.S1_4, GateAnchor.BottomRight, SectorId.S3_4, GateAnchor.BottomLeft);

        Link(SectorId.S2_1, GateAnchor.BottomLeft, SectorId.S2_2, GateAnchor.TopRight);
        Link(SectorId.S2_2, GateAnchor.TopLeft, SectorId.S2_3, GateAnchor.BottomRight);
        Link(SectorId.S2_2, GateAnchor.BottomLeft, SectorId.S2_4, GateAnchor.TopRight);
        Link(SectorId.S2_3, GateAnchor.BottomCenter, SectorId.S2_4, GateAnchor.TopLeft);
        Link(SectorId.S2_4, GateAnchor.BottomCenter, SectorId.S4_2, GateAnchor.TopCenter);
        Link(SectorId.S2_4, GateAnchor.BottomRight, SectorId.S3_3, GateAnchor.TopRight);

        Link(SectorId.S3_1, GateAnchor.TopLeft, SectorId.S3_2, GateAnchor.BottomRight);
        Link(SectorId.S3_2, GateAnchor.TopRight, SectorId.S3_3, GateAnchor.BottomLeft);
        Link(SectorId.S3_2, GateAnchor.BottomLeft, SectorId.S3_4, GateAnchor.BottomRight);
        Link(SectorId.S3_3, GateAnchor.TopLeft, SectorId.S3_4, GateAnchor.TopRight);
        Link(SectorId.S3_4, GateAnchor.TopLeft, SectorId.S4_3, GateAnchor.BottomRight);

        Link(SectorId.S4_1, GateAnchor.TopRight, SectorId.S4_2, GateAnchor.BottomLeft);
        Link(SectorId.S4_1, GateAnchor.BottomRight, SectorId.S4_3, GateAnchor.BottomLeft);
        Link(SectorId.S4_1, GateAnchor.Center, SectorId.S4_4, GateAnchor.MidLeft);
        Link(SectorId.S4_2, GateAnchor.BottomRight, SectorId.S4_3, GateAnchor.TopRight);
        Link(SectorId.S4_2, GateAnchor.Center, SectorId.S4_4, GateAnchor.TopRight);
        Link(SectorId.S4_3, GateAnchor.Center, SectorId.S4_4, GateAnchor.BottomRight);
        // S4_4's inner anchors lead to sector 5 of each chain; S4_5 below reaches the same three
        // sectors.
        Link(SectorId.S4_4, GateAnchor.InnerLeft, SectorId.S1_5, GateAnchor.BottomRight);
        Link(SectorId.S4_4, GateAnchor.InnerTopRight, SectorId.S2_5, GateAnchor.BottomLeft);
        Link(SectorId.S4_4, GateAnchor.InnerBottomRight, SectorId.S3_5, GateAnchor.TopLeft);

        Link(SectorId.S4_5, GateAnchor.MidLeft, SectorId.S1_5, GateAnchor.MidRight);
        Link(SectorId.S4_5, GateAnchor.TopRight, SectorId.S2_5, GateAnchor.BottomCenter);
        Link(SectorId.S4_5, GateAnchor.BottomRight, SectorId.S3_5, GateAnchor.MidLeft);

        // In each chain, 5-6, 5-7, 6-8 and 7-8 form a ring, so sector 8 is reached only through 6
        // or 7.
        Link(SectorId.S1_5, GateAnchor.TopLeft, SectorId.S1_6, GateAnchor.BottomRight);
        Link(SectorId.S1_5, GateAnchor.BottomLeft, SectorId.S1_7, GateAnchor.TopRight);
        Link(SectorId.S1_6, GateAnchor.BottomLeft, SectorId.S1_8, GateAnchor.TopRight);
        Link(SectorId.S1_7, GateAnchor.TopLeft, SectorId.S1_8, GateAnchor.BottomRight);
        Link(SectorId.S2_5, GateAnchor.TopLeft, SectorId.S2_6, GateAnchor.BottomLeft);
        Link(SectorId.S2_5, GateAnchor.TopRight, SectorId.S2_7, GateAnchor.BottomLeft);
        Link(SectorId.S2_6, GateAnchor.TopRight, SectorId.S2_8, GateAnchor.BottomLeft);
        Link(SectorId.S2_7, GateAnchor.TopLeft, SectorId.S2_8, GateAnchor.BottomRight);
        Link(SectorId.S3_5, GateAnchor.TopRight, SectorId.S3_6, GateAnchor.BottomLeft);
        Link(SectorId.S3_5, GateAnchor.BottomRight, SectorId.S3_7, GateAnchor.TopLeft);
        Link(SectorId.S3_6, GateAnchor.BottomRight, SectorId.S3_8, GateAnchor.TopRight);
        Link(SectorId.S3_7, GateAnchor.TopRight, SectorId.S3_8, GateAnchor.BottomLeft);

        // Reserved topology, not part of the playable prototype world.
        if (FutureSectorsOpen)
        {
            // Even with the flag set, only S5_1-S5_2-S5_3 are joined; the SN sectors get no links.
            Link(SectorId.S5_1, GateAnchor.BottomRight, SectorId.S5_2, GateAnchor.TopLeft);
            Link(SectorId.S5_2, GateAnchor.BottomRight, SectorId.S5_3, GateAnchor.TopLeft);
        }
    }

    /// <summary>
    /// No range check is made: chain 4, index 5 gives (SectorId)45 even if that value is not
    /// defined, and Add is where undefined values are caught. Label relies on the same
    /// chain*10+index numbering.
    /// </summary>
    public static SectorId Sector(int chain, int index) =>
        (SectorId)(chain * 10 + index);

    private static void Add(SectorId id, FactionId faction, int minimumLevel, SectorPvpRule rule)
    {
        // Checks run left to right and stop early, so TryAdd runs only for a defined, non-None id
        // with level 1 or more. A duplicate id makes TryAdd return false and throws.
        if (!Enum.IsDefined(typeof(SectorId), id) || id == SectorId.None || minimumLevel < 1 ||
            !Rules.TryAdd(id, new SectorRule(id, faction, minimumLevel, rule)))
            throw new InvalidOperationException($"Settore non valido: {id}");
        (rule == SectorPvpRule.Rift ? Rifts : Maps).Add(id);
        // Connect reads Links[from] through the indexer, which throws on a missing key, so every
        // registered sector needs this entry.
        Links[id] = Array.Empty<SectorId>();
    }

    private static void Link(
        SectorId first,
        GateAnchor atFirst,
        SectorId second,
        GateAnchor atSecond)
    {
        // Place stores both directions, so repeating a pair in either order hits the ContainsKey
        // check and throws.
        if (first == second || !Rules.ContainsKey(first) || !Rules.ContainsKey(second) ||
            IsRiftSlot(first) || IsRiftSlot(second) ||
            Anchors.ContainsKey((first, second)))
        {
            throw new InvalidOperationException($"Collegamento non valido: {first} - {second}");
        }

        Place(first, second, atFirst);
        Place(second, first, atSecond);
        Connect(first, second);
        Connect(second, first);
    }

    /// <summary>
    /// Scans every stored anchor to stop two gates sharing one position in the same sector;
    /// different sectors may reuse the same anchor.
    /// </summary>
    private static void Place(SectorId from, SectorId to, GateAnchor anchor)
    {
        foreach (var ((sector, _), position) in Anchors)
            if (sector == from && position == anchor)
                throw new InvalidOperationException($"Due portali in {from} nella stessa posizione {anchor}");
        Anchors[(from, to)] = anchor;
    }

    /// <summary>
    /// Appends by copying into an array one longer; for example [S1_1] becomes [S1_1, S1_3]. A
    /// target that is already present is skipped.
    /// </summary>
    private static void Connect(SectorId from, SectorId to)
    {
        var old = Links[from];
        if (Array.IndexOf(old, to) >= 0) return;
        var next = new SectorId[old.Length + 1];
        old.CopyTo(next, 0);
        next[^1] = to;
        Links[from] = next;
    }

    /// <summary>
    /// Also true for rift slots and for reserved sectors.
    /// </summary>
    public static bool IsKnown(SectorId id) => Rules.ContainsKey(id);

    public static bool TryGetRule(SectorId id, out SectorRule rule) =>
        Rules.TryGetValue(id, out rule);

    public static string Label(SectorId id)
    {
        if (!Rules.ContainsKey(id))
            return "?";
        // Rift ids run from Rift1 to Rift8 (the Add loop requires each one to be defined), so
        // Rift3 gives "Rift 3".
        if (IsRiftSlot(id))
            return "Rift " + ((byte)id - (byte)SectorId.Rift1 + 1).ToString(CultureInfo.InvariantCulture);
        // The tens digit is the chain and the ones digit the index: 23 gives "2-3" and 92 gives
        // "N-2". The invariant culture keeps the digits in a fixed format.
        var value = (byte)id;
        var chain = value / 10;
        var prefix = chain == 9 ? "N" : chain.ToString(CultureInfo.InvariantCulture);
        return prefix + "-" + (value % 10).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the stored array itself, in link order; unknown ids give an empty list.
    /// </summary>
    public static IReadOnlyList<SectorId> Neighbours(SectorId id) =>
        Links.TryGetValue(id, out var links) ? links : Array.Empty<SectorId>();

    /// <summary>
    /// Directional: the result is the gate's position inside from, not inside to.
    /// </summary>
    public static bool TryGetAnchor(SectorId from, SectorId to, out GateAnchor anchor) =>
        Anchors.TryGetValue((from, to), out anchor);

    /// <summary>
    /// False for the same id twice or for an unknown from; otherwise a linear search of from's
    /// neighbours.
    /// </summary>
    public static bool AreConnected(SectorId from, SectorId to) =>
        from != to && Links.TryGetValue(from, out var links) && Array.IndexOf(links, to) >= 0;
}
