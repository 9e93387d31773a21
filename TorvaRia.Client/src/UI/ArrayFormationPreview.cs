using System;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Una freccia, al centro, e le dieci navi di scorta nel loro ordine di schieramento:
/// la stessa formazione che si vedrà in volo, leggibile senza interpretare dei numeri.
/// </summary>
public partial class ArrayFormationPreview : Control
{
    /// <summary>
    /// Freccia Sigma: lieve rientranza e baffi appena arretrati, stessa silhouette del modello.
    /// </summary>
    public static readonly Vector2 HullHalf = new(0.45f, 0.50f);

    /// <summary>
    /// Length in formation units; hull size, pod size and formation offsets are all scaled from it.
    /// </summary>
    public const float ShipLength = 5.5f;
    public const int SlotCount = 10;
    private const float Margin = 0.06f;

    public string ArrayId
    {
        get => _arrayId;
        set
        {
            // Null becomes empty, so FormationOffset always receives a string.
            _arrayId = value ?? string.Empty;
            QueueRedraw();
        }
    }

    private string _arrayId = string.Empty;

    public ArrayFormationPreview()
    {
        // Ignore lets clicks pass through to the controls beneath the preview.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    private static float PodRadius => WingPodVisuals.PodSize(ShipLength) * 0.62f;

    /// <summary>
    /// Ingombro di formazione e nave in unità, punta compresa: è lo stesso spazio che
    /// <see cref="_Draw"/> riproduce, così la scala e il centro non dipendono dalle costanti
    /// di tratto o dall'ordine in cui si legge questo file.
    /// </summary>
    private Rect2 Extent
    {
        get
        {
            // Starts from the hull box: half-size 0.45×5.5 by 0.50×5.5, so 2.475 by 2.75 each side
            // of the ship's centre.
            Rect2 extent = new Rect2(
                -HullHalf * ShipLength,
                HullHalf * 2f * ShipLength);
            for (int slot = 0; slot < SlotCount; slot++)
            {
                Vector2 offset = WingPodVisuals.FormationOffset(_arrayId, slot, ShipLength);
                // Formation X (forward) becomes screen up (negative Y). SlotPosition applies the
                // same mapping, and the two must stay identical.
                Vector2 centre = new Vector2(offset.Y, -offset.X);
                extent = extent.Merge(new Rect2(
                    centre - Vector2.One * PodRadius, Vector2.One * PodRadius * 2f));
            }
            return extent;
        }
    }

    public float DrawScale
    {
        get
        {
            Rect2 extent = Extent;
            // A Margin of 0.06 per side leaves 88% of each axis. The smaller ratio is used so the
            // whole extent fits both ways.
            float factor = 1f - Margin * 2f;
            return Math.Max(0f,
                Math.Min(Size.X * factor / extent.Size.X, Size.Y * factor / extent.Size.Y));
        }
    }

    /// <summary>
    /// Pods need not be symmetric around the ship, so the extent's centre, not the ship's, is
    /// placed at the control's centre.
    /// </summary>
    public Vector2 ShipCentre => Size * 0.5f - Extent.GetCenter() * DrawScale;

    public Vector2 SlotPosition(int slot)
    {
        Vector2 offset = WingPodVisuals.FormationOffset(_arrayId, slot, ShipLength);
        return ShipCentre + new Vector2(offset.Y, -offset.X) * DrawScale;
    }

    public float SlotRadius => PodRadius * DrawScale;

    public static string SlotSprite(int slot) => slot switch
    {
        8 => "valkyrie",
        9 => "oracle",
        _ => "reaper",
    };

    /// <summary>
    /// Slots 0-7 accent, slots 8-9 amber, matching SlotSprite's split.
    /// </summary>
    public static Color SlotColor(int slot) =>
        slot < 8 ? HudStyle.Accent : HudStyle.Amber;

    public override void _Notification(int what)
    {
        if (what == NotificationResized) QueueRedraw();
    }

    public override void _Draw()
    {
        float scale = DrawScale;
        // A zero-size control gives scale 0, and nothing is drawn.
        if (scale <= 0f) return;

        Vector2 centre = ShipCentre;
        Texture2D hull = InterfaceTextureCatalog.LoadFormationSprite("titan");
        if (hull != null)
        {
            // Stesso quadrato di cattura del volo: punta e baffi non escono mai dal disegno.
            float size = ShipLength * scale;
            DrawTextureRect(hull, new Rect2(centre - Vector2.One * size * 0.5f, Vector2.One * size), false);
        }
        else
        {
            // Stesso ovale allungato e puntato del volo, non un cerchio generico.
            Vector2 half = HullHalf * ShipLength * scale;
            // The scaled transform stretches the unit circle into an ellipse with these half-axes.
            // It is reset right after so later draws are unscaled.
            DrawSetTransform(centre, 0f, half);
            DrawCircle(Vector2.Zero, 1f, HudStyle.SlotLine);
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
            // Nose marker pointing up, the same forward direction as the slots.
            DrawLine(centre, centre - new Vector2(0f, half.Y * 0.85f), HudStyle.Muted, 2f);
        }

        float radius = SlotRadius;
        float podSize = WingPodVisuals.PodSize(ShipLength) * scale;
        // At least 1.5 pixels so the ring stays visible on tiny previews.
        float width = Math.Max(1.5f, radius * 0.12f);
        for (int slot = 0; slot < SlotCount; slot++)
        {
            Color color = SlotColor(slot);
            Vector2 position = SlotPosition(slot);
            Texture2D sprite = InterfaceTextureCatalog.LoadFormationSprite(SlotSprite(slot));
            // The fill is fainter when a sprite is drawn over it.
            DrawCircle(position, radius, new Color(color, sprite != null ? 0.3f : 0.85f));
            // Inset by half the stroke so the ring stays inside the disc.
            DrawArc(position, radius - width * 0.5f, 0f, Mathf.Tau, 32, color, width);

            // Stessa famiglia di pittogramma della griglia del giocatore.
            if (sprite != null)
            {
                DrawTextureRect(sprite,
                    new Rect2(position - Vector2.One * podSize * 0.5f, Vector2.One * podSize), false);
            }
        }
    }
}
