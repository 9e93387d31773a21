/*
 * Draws a fixed test minimap: the S1_1 sector view at the current world position, a gold ring at
 * the gate between S1_1 and S1_2, and a 4-pixel position dot that is red when SectorGeometry
 * reports radiation there and cyan otherwise.
 */
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class HomeMapMinimap : Control
{
    public Vector2 WorldPosition { get; set; }

    public override void _Draw()
    {
        Rect2 rect = new(0, 36, 260, 185.6f);
        SectorMinimapView.Draw(this, rect, SectorId.S1_1,
            WorldPosition, SectorGeometry.IsInRadiation(WorldPosition.X, WorldPosition.Y));
        GateDefinition gate = default;
        GateCatalog.TryGet(GateCatalog.Between(SectorId.S1_1, SectorId.S1_2), out gate);
        DrawArc(SectorMinimapProjection.WorldToMap(new Vector2(gate.PositionXZ.X, gate.PositionXZ.Y), rect), 5f, 0, Mathf.Tau, 24, Colors.Gold, 1.5f);
        DrawCircle(SectorMinimapProjection.WorldToMap(WorldPosition, rect, 4f), 4f,
            SectorGeometry.IsInRadiation(WorldPosition.X, WorldPosition.Y) ? Colors.Red : Colors.Cyan);
    }
}
