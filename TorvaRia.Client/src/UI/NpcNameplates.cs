/*
 * Keeps one red Label3D per NPC entity id under this node. Each label is created on the first Show
 * for that id and reused afterwards. Each frame the caller runs BeginFrame, then Show for every
 * NPC to label, then EndFrame; Show marks its plate as seen, and EndFrame hides any plate left
 * unmarked, so plates stay alive while hidden. Text is rebuilt only when species or variant
 * changes. Remove and Clear free labels through QueueFree.
 */
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// 3D nameplates for NPCs.
/// </summary>
internal sealed partial class NpcNameplates : Node3D
{
    internal static readonly Color NameColor = new(1f, 0.22f, 0.18f, 1.0f);

    /// <summary>
    /// Walks all plates on every read, so hidden plates left over from earlier frames are not
    /// counted.
    /// </summary>
    public int VisibleCount
    {
        get
        {
            int visible = 0;
            foreach (Plate plate in _plates.Values)
            {
                if (plate.Label.Visible)
                {
                    visible++;
                }
            }
            return visible;
        }
    }

    /// <summary>
    /// Keyed by NPC entity id; entries stay here until Remove or Clear, even while their labels are
    /// hidden.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<uint, Plate> _plates = new();

    public void BeginFrame()
    {
        foreach (Plate plate in _plates.Values)
        {
            plate.Seen = false;
        }
    }

    public void Show(Camera3D camera, uint npcEntityId, Vector3 centre, float radius,
        ushort speciesNetworkId, TorvaRia.Shared.Data.NpcVariant variant)
    {
        if (!_plates.TryGetValue(npcEntityId, out Plate? plate))
        {
            plate = new Plate
            {
                Label = PlayerNameplates.CreateLabel($"NpcName_{npcEntityId}", NameColor)
            };
            AddChild(plate.Label);
            _plates.Add(npcEntityId, plate);
        }
        plate.Seen = true;

        // Plate.Species starts at -1, which no ushort can equal, so the first Show always composes
        // the text. Later calls skip the string work unless species or variant changed.
        if (plate.Species != speciesNetworkId || plate.Variant != variant)
        {
            plate.Species = speciesNetworkId;
            plate.Variant = variant;
            plate.Label.Text = Compose(speciesNetworkId, variant);
        }

        plate.Label.GlobalPosition =
            KeepOnScreen(camera, PlayerNameplates.AnchorBelow(camera, centre, radius), centre, radius);
        plate.Label.Visible = true;
    }

    private static Vector3 KeepOnScreen(Camera3D camera, Vector3 anchor, Vector3 centre, float radius)
    {
        // Without a camera in the scene tree there is no viewport to measure, so the anchor below
        // the model is returned unchanged.
        if (camera is null || !camera.IsInsideTree())
        {
            return anchor;
        }
        float viewportHeight = camera.GetViewport().GetVisibleRect().Size.Y;
        // The bottom margin is 1.4 times the pixel height the combat-text helper reports for this
        // viewport, and four times that margin is passed as the last argument.
        float bottomMargin = 1.4f * FloatingCombatText.TextPixels(12, 0.0016f, viewportHeight);
        return ScreenSafeArea.KeepOnScreen(camera, anchor, centre, radius, 0f, bottomMargin,
            4.0f * bottomMargin);
    }

    public void EndFrame()
    {
        foreach (Plate plate in _plates.Values)
        {
            if (!plate.Seen)
            {
                plate.Label.Visible = false;
            }
        }
    }

    public void Remove(uint npcEntityId)
    {
        if (_plates.Remove(npcEntityId, out Plate? plate))
        {
            plate.Label.QueueFree();
        }
    }

    public void Clear()
    {
        foreach (Plate plate in _plates.Values)
        {
            plate.Label.QueueFree();
        }
        _plates.Clear();
    }

    internal string? TextOf(uint npcEntityId)
        => _plates.TryGetValue(npcEntityId, out Plate? plate) ? plate.Label.Text : null;

    internal Label3D? LabelOf(uint npcEntityId)
        => _plates.TryGetValue(npcEntityId, out Plate? plate) ? plate.Label : null;

    /// <summary>
    /// An unknown species is shown as "Alieno". Standard variants add nothing; any other variant
    /// appends its enum name in upper case.
    /// </summary>
    internal static string Compose(ushort speciesNetworkId, TorvaRia.Shared.Data.NpcVariant variant)
    {
        string speciesName = TorvaRia.Shared.Data.NpcCatalog.TryGetByNetworkId(
            speciesNetworkId, out TorvaRia.Shared.Data.NpcSpecies? species)
            ? species!.Name
            : "Alieno";
        // Example: an unknown species with the Standard variant gives "-:Alieno:-", while a
        // non-standard variant adds a space and its upper-cased name inside the same markers.
        return variant == TorvaRia.Shared.Data.NpcVariant.Standard
            ? $"-:{speciesName}:-"
            : $"-:{speciesName} {variant.ToString().ToUpperInvariant()}:-";
    }

    private sealed class Plate
    {
        public Label3D Label = null!;
        public int Species = -1;
        public TorvaRia.Shared.Data.NpcVariant Variant;
        public bool Seen;
    }
}
