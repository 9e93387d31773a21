/*
 * Keeps one two-bar LocalShipStatusBars node per NPC entity id, driven by the same BeginFrame,
 * Show and EndFrame cycle as the nameplates. Show creates or reuses the entry and marks it seen,
 * and EndFrame hides the bars of entries not shown this frame. Bar maxima come from Maximums. When
 * Maximums yields a hull maximum of zero, the entry's highest finite hull and shield values
 * received so far are used instead. Remove and Clear free the bar nodes through QueueFree.
 */
using Godot;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>
/// The NPCs' hull and shield bars. The maxima come from the shared catalogue (times the variant); when the
/// species is unknown, the highest values seen step in.
/// </summary>
internal sealed partial class NpcStatusBars : Node3D
{
    internal const int BarCount = 2;

    public int VisibleCount
    {
        get
        {
            int visible = 0;
            foreach (Entry entry in _entries.Values)
            {
                if (entry.Bars.Visible)
                {
                    visible++;
                }
            }
            return visible;
        }
    }

    /// <summary>
    /// Keyed by NPC entity id; an entry and its seen maxima persist across frames until Remove or
    /// Clear.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<uint, Entry> _entries = new();

    public void BeginFrame()
    {
        foreach (Entry entry in _entries.Values)
        {
            entry.Seen = false;
        }
    }

    /// <param name="state">The NPC's shared vitals.</param>
    public void Show(Camera3D camera, uint npcEntityId, Vector3 centre, float radius, NpcStatePacket state)
    {
        if (!_entries.TryGetValue(npcEntityId, out Entry? entry))
        {
            entry = new Entry
            {
                Bars = new LocalShipStatusBars(BarCount)
                {
                    Name = $"NpcBars_{npcEntityId}",
                }
            };
            AddChild(entry.Bars);
            _entries.Add(npcEntityId, entry);
        }

        entry.Seen = true;
        // Non-finite readings are skipped so NaN or infinity cannot become the fallback maximum;
        // the running maxima start at zero and never decrease.
        if (float.IsFinite(state.Hull))
        {
            entry.SeenHull = Mathf.Max(entry.SeenHull, state.Hull);
        }
        if (float.IsFinite(state.Shield))
        {
            entry.SeenShield = Mathf.Max(entry.SeenShield, state.Shield);
        }

        Maximums(state.SpeciesNetworkId, state.Variant, out float maximumHull, out float maximumShield);
        // An unknown species, an undefined variant or a catalogue hull of zero all count as
        // unknown. Example: for an unknown species, hull readings of 80 and then 50 are both drawn
        // against a maximum of 80.
        bool known = maximumHull > 0f;
        entry.Bars.Show(camera, centre, radius, state.Hull,
            known ? maximumHull : entry.SeenHull, state.Shield, known ? maximumShield : entry.SeenShield);
    }

    public void EndFrame()
    {
        foreach (Entry entry in _entries.Values)
        {
            if (!entry.Seen)
            {
                entry.Bars.HideBars();
            }
        }
    }

    public void Remove(uint npcEntityId)
    {
        if (_entries.Remove(npcEntityId, out Entry? entry))
        {
            entry.Bars.QueueFree();
        }
    }

    public void Clear()
    {
        foreach (Entry entry in _entries.Values)
        {
            entry.Bars.QueueFree();
        }
        _entries.Clear();
    }

    internal LocalShipStatusBars? BarsOf(uint npcEntityId)
        => _entries.TryGetValue(npcEntityId, out Entry? entry) ? entry.Bars : null;

    /// <summary>
    /// When no bars exist yet for this NPC, the model radius is returned unchanged.
    /// </summary>
    public float NumberRadius(uint npcEntityId, Vector3 targetPosition, float modelRadius)
        => _entries.TryGetValue(npcEntityId, out Entry? entry)
            ? entry.Bars.NumberRadius(targetPosition, modelRadius)
            : modelRadius;

    /// <summary>
    /// The hull and shield maximums of a species variant from the shared catalogue.
    /// </summary>
    internal static void Maximums(ushort speciesNetworkId, NpcVariant variant, out float maximumHull,
        out float maximumShield)
    {
        // Both outputs stay zero on any failed lookup, which Show reads as an unknown species and
        // answers with the seen maxima.
        maximumHull = 0f;
        maximumShield = 0f;
        if (!NpcCatalog.TryGetByNetworkId(speciesNetworkId, out NpcSpecies? species)
            || !System.Enum.IsDefined(variant))
        {
            return;
        }
        (float hull, _) = NpcCatalog.Multipliers(variant);
        maximumHull = species!.Hull * hull;
        maximumShield = species.Shield * hull;
    }

    private sealed class Entry
    {
        public LocalShipStatusBars Bars = null!;
        public float SeenHull;
        public float SeenShield;
        public bool Seen;
    }
}
