using Godot;
using TorvaRia.Client.UI;
using Xunit;

namespace TorvaRia.Tests.Views;

// Minimap markers and minimap clicks (MoveTo targets) go through one projection.
public class MinimapProjectionTests
{
    static readonly Rect2 Map = new(40f, 80f, 240f, 120f);

    [Fact]
    public void ClickOnAMarkerMovesToTheWorldPointUnderIt()
    {
        Assert.Equal(Map.Position + new Vector2(6f, 6f), SectorMinimapProjection.WorldToMap(new(-8500f, -4500f), Map));
        Assert.Equal(Map.GetCenter(), SectorMinimapProjection.WorldToMap(Vector2.Zero, Map));
        foreach (var world in new Vector2[] { new(-6800f, 2700f), new(2550f, -2925f), new(8500f, 4500f) })
        {
            var back = SectorMinimapProjection.MapToWorld(SectorMinimapProjection.WorldToMap(world, Map), Map);
            Assert.True(back.DistanceTo(world) < 0.05f, $"{world} -> {back}");
        }
        // A padded marker (a gate, pad 8) lands where the unpadded point does, so a click on it moves there.
        Assert.Equal(SectorMinimapProjection.WorldToMap(new(2550f, -2925f), Map), SectorMinimapProjection.WorldToMap(new(2550f, -2925f), Map, 8f));
        // A click in the 6 px margin clamps to the sector corner.
        Assert.Equal(new Vector2(-8500f, -4500f), SectorMinimapProjection.MapToWorld(Map.Position, Map));
    }

    [Fact]
    public void PointsBeyondTheSectorLeaveTheRadarAndClampInsideTheFrame()
    {
        Assert.True(SectorMinimapProjection.Contains(new(8500f, -4500f)));
        Assert.False(SectorMinimapProjection.Contains(new(8501f, 0f)));
        Assert.False(SectorMinimapRadar.IsInRange(new(8500f, 0f), new(8501f, 0f)));
        Assert.True(SectorMinimapRadar.IsInRange(new(6500f, 0f), new(8500f, 0f)));
        // The pad adds to the 6 px inset: a radiation-zone point sits 10 px inside.
        Assert.Equal(new Vector2(Map.End.X - 10f, Map.Position.Y + 10f),
            SectorMinimapProjection.WorldToMap(new(14500f, -10500f), Map, 4f));
    }
}
