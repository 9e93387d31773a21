/*
 * Persists dragged HUD panel positions as one Vector2 per key in section "hud_positions", and
 * clamps panels to the screen. HudDragGesture tracks a single press through Begin, then repeated
 * TryMove calls, then End. Pointer travel under the 6 px threshold stays a click. IconKey gives a
 * panel's collapsed icon its own stored position.
 */
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>Spostamento dei riquadri dell'HUD. Preferenza di interfaccia locale.</summary>
internal static class HudDrag
{
    public const float Threshold = 6f;
    public const string TopBar = "top";
    public const string Deck = "deck";
    private const string Section = "hud_positions";

    public static string IconKey(string key) => key + "_icon";

    public static System.Collections.Generic.Dictionary<string, Vector2> Load(string settingsPath)
    {
        var result = new System.Collections.Generic.Dictionary<string, Vector2>();
        var settings = new ConfigFile();
        // A missing file or section yields an empty dictionary, and values of any non-Vector2 type
        // are skipped.
        if (settings.Load(settingsPath) != Error.Ok || !settings.HasSection(Section)) return result;
        foreach (string key in settings.GetSectionKeys(Section))
        {
            var value = settings.GetValue(Section, key);
            if (value.VariantType == Variant.Type.Vector2) result[key] = (Vector2)value;
        }
        return result;
    }

    public static void Save(string settingsPath, string key, Vector2 position)
    {
        var settings = new ConfigFile();
        settings.Load(settingsPath);
        // Positions are stored rounded to whole pixels, so (10.6, 3.2) is saved as (11, 3).
        settings.SetValue(Section, key, position.Round());
        if (settings.Save(settingsPath) != Error.Ok)
        {
            GD.PushWarning("[UI] Impossibile salvare la posizione del riquadro dell'HUD.");
        }
    }

    /// <summary>
    /// Keeps the panel fully on screen. For example, an 800 px screen with a 200 px panel at x 700
    /// gives 600. A panel larger than the screen gets a maximum of 0 and is pinned to the edge.
    /// </summary>
    public static Vector2 Clamp(Vector2 position, Vector2 size, Vector2 screen)
    {
        return new Vector2(
            Mathf.Clamp(position.X, 0f, Mathf.Max(0f, screen.X - size.X)),
            Mathf.Clamp(position.Y, 0f, Mathf.Max(0f, screen.Y - size.Y)));
    }
}

internal sealed class HudDragGesture
{
    private Vector2 _pointer;
    private Vector2 _origin;

    public bool Pressed { get; private set; }
    public bool Dragging { get; private set; }

    public void Begin(Vector2 pointer, Vector2 origin)
    {
        Pressed = true;
        Dragging = false;
        _pointer = pointer;
        _origin = origin;
    }

    /// <summary>
    /// The new position is the origin plus the total pointer delta since Begin, not a step-by-step
    /// offset. With origin (100,50) and a press at (10,10), moving to (13,14) is 5 px, so it
    /// returns false. Moving to (16,18) is 10 px, so it returns true with started set and position
    /// (106,58). After that, the threshold no longer applies.
    /// </summary>
    public bool TryMove(Vector2 pointer, out Vector2 position, out bool started)
    {
        started = false;
        position = _origin;
        if (!Pressed) return false;
        var delta = pointer - _pointer;
        if (!Dragging && delta.Length() < HudDrag.Threshold) return false;
        started = !Dragging;
        Dragging = true;
        position = _origin + delta;
        return true;
    }

    /// <summary>
    /// Returns whether a drag happened, so the caller can treat a release without movement as a
    /// click.
    /// </summary>
    public bool End()
    {
        bool moved = Dragging;
        Pressed = false;
        Dragging = false;
        return moved;
    }
}
