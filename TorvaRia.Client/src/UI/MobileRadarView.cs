/*
 * Draws a circular mobile radar centred on the observer, where RangeMeters of world distance maps
 * to the drawn radius. Project is the shared scaling step: DrawDot and DrawGates pass it a radius
 * shrunk by their marker size, so markers never cross the rim. DrawFrame paints the opaque
 * background, so it goes before the other draw calls, which Godot layers in call order.
 */
using System.Collections.Generic;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Composizione pura del radar mobile: cerchio di raggio costante, cerchi concentrici, croce diagonale, simbolo custom delle navi e proiezione delle rotte dal centro del raggio verso fuori.
/// </summary>
internal static class MobileRadarView
{
    public const float Diameter = 124f;
    public const float DotRadius = 4f;

    /// <summary>
    /// Dominio del radar: distanza visiva massima dal cursore.
    /// </summary>
    private const float RangeMeters = 2000f;

    public static Vector2 Project(Vector2 observer, Vector2 world, float radius, out bool inside)
    {
        // Example: observer (0,0), radius 62, world (1000,0) gives (31,0), inside; world (4000,0)
        // gives (124,0), which is outside.
        Vector2 relative = (world - observer) / RangeMeters * radius;
        float length = relative.Length();
        inside = length <= radius;
        // Outside points are clamped onto the rim, so (124,0) becomes (62,0). The length check
        // avoids dividing by zero when world equals observer.
        return !inside && length > 0f ? relative / length * radius : relative;
    }

    public static void DrawFrame(CanvasItem canvas, Vector2 centre, float radius)
    {
        canvas.DrawCircle(centre, radius, new Color(HudStyle.PanelFill, 0.62f));
        Color grid = new(HudStyle.Accent, 0.28f);
        canvas.DrawArc(centre, radius * 0.5f, 0f, Mathf.Tau, 40, grid, 1f, true);
        canvas.DrawLine(centre - new Vector2(radius, 0f), centre + new Vector2(radius, 0f), grid, 1f);
        canvas.DrawLine(centre - new Vector2(0f, radius), centre + new Vector2(0f, radius), grid, 1f);
        canvas.DrawArc(centre, radius, 0f, Mathf.Tau, 64, new Color(HudStyle.Accent, 0.85f), 1.5f, true);
    }

    public static void DrawDot(CanvasItem canvas, Vector2 centre, float radius, Vector2 observer, Vector2 world, Color colour)
    {
        // The radius shrinks by DotRadius + 1 so the black outline, which is one pixel wider than
        // the dot, stays inside the frame.
        Vector2 relative = Project(observer, world, radius - DotRadius - 1f, out bool inside);
        // Contacts beyond range are dropped, unlike gates.
        if (!inside)
        {
            return;
        }
        canvas.DrawCircle(centre + relative, DotRadius + 1f, new Color(0f, 0f, 0f, 0.8f));
        canvas.DrawCircle(centre + relative, DotRadius, colour);
    }

    public static void DrawGates(CanvasItem canvas, Vector2 centre, float radius, Vector2 observer, SectorId sector)
    {
        foreach (GateDefinition gate in GateCatalog.All)
        {
            if (gate.FromSector != sector)
            {
                continue;
            }
            // Gates out of range are kept as a tick on the rim rather than hidden.
            Vector2 position = Project(observer, new Vector2(gate.PositionXZ.X, gate.PositionXZ.Y), radius - 7f, out bool inside);
            if (inside)
            {
                canvas.DrawArc(centre + position, 5f, 0f, Mathf.Tau, 20, Colors.White, 1.5f, true);
                continue;
            }
            // Outside, position was clamped to length radius - 7, so it is never zero and
            // normalising gives a valid direction.
            Vector2 outward = position.Normalized();
            canvas.DrawLine(centre + outward * (radius - 9f), centre + outward * (radius - 1f), Colors.White, 3f, true);
        }
    }

    public static void DrawSelf(CanvasItem canvas, Vector2 centre, float heading)
    {
        // A plain dot stands in when DrawIcon reports it drew nothing.
        if (!SectorMinimapView.DrawIcon(canvas, "self", centre, 16f, Colors.White, heading))
        {
            canvas.DrawCircle(centre, DotRadius, new Color(0.1f, 0.8f, 1f));
        }
    }

    public static void DrawContacts(
        CanvasItem canvas,
        Vector2 centre,
        float radius,
        Vector2 observer,
        IEnumerable<Vector2> hostile,
        IEnumerable<Vector2> allies,
        IEnumerable<Vector2> group)
    {
        // Group members are drawn last, so they cover hostiles and allies that share a spot.
        foreach (Vector2 position in hostile)
        {
            DrawDot(canvas, centre, radius, observer, position, SectorMinimapView.ContactColor);
        }
        foreach (Vector2 position in allies)
        {
            DrawDot(canvas, centre, radius, observer, position, SectorMinimapView.FactionAllyColor);
        }
        foreach (Vector2 position in group)
        {
            DrawDot(canvas, centre, radius, observer, position, SectorMinimapView.GroupMemberColor);
        }
    }
}
