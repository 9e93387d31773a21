/*
 * Draws a panel background as a StyleBox. The fill is inset by half the edge width, and the frame
 * is built from regions of one texture. Destination sizes are the pixel sizes multiplied by Scale,
 * while source regions in the texture use the unscaled pixel sizes. The four edge strips stretch
 * between the corner pieces, and the corners are drawn after them. Without a texture, a one-pixel
 * outline is drawn around the rect instead.
 */
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// A translucent panel fill surrounded by a frame cut from one texture:
/// four corner pieces and four edge strips, scaled to their logical size.
/// </summary>
internal sealed partial class FramedPanelStyle : StyleBox
{
    public Texture2D Frame { get; set; }
    public float CornerPixels { get; set; } = 24f;
    public float EdgePixels { get; set; } = 15f;
    public Color Fill { get; set; } = new Color(0.035f, 0.045f, 0.06f, 0.86f);
    public float Scale { get; set; } = 1f;

    public override void _Draw(Rid toCanvasItem, Rect2 rect)
    {
        // With Scale 2 and the default sizes, each corner covers 48 units on screen and each edge
        // is 30 units thick.
        float logicalCorner = CornerPixels * Scale;
        float logicalEdge = EdgePixels * Scale;
        // Shrinking by half the edge thickness keeps the fill off the outer half of the frame.
        // With the defaults, that is 7.5 units on each side.
        RenderingServer.CanvasItemAddRect(toCanvasItem, rect.Grow(-logicalEdge * 0.5f), Fill);
        if (Frame == null)
        {
            // The outline traces all four sides and returns to the start point so the loop closes.
            Color fallback = new Color(0.62f, 0.64f, 0.66f, 0.45f);
            RenderingServer.CanvasItemAddPolyline(toCanvasItem,
                new[] {rect.Position, new Vector2(rect.End.X, rect.Position.Y), rect.End,
                    new Vector2(rect.Position.X, rect.End.Y), rect.Position},
                new[] {fallback}, 1f, antialiased: false);
            return;
        }

        Vector2 size = Frame.GetSize();
        Rid texture = Frame.GetRid();
        float corner = CornerPixels;
        float edge = EdgePixels;
        float left = rect.Position.X;
        float top = rect.Position.Y;
        float right = rect.End.X;
        float bottom = rect.End.Y;
        // Clamped at zero for rects narrower than two corners. For example, width 40 with a
        // 24-unit corner gives -8, which becomes 0, and Piece then skips that strip.
        float innerWidth = Mathf.Max(0f, rect.Size.X - 2f * logicalCorner);
        float innerHeight = Mathf.Max(0f, rect.Size.Y - 2f * logicalCorner);

        // Source regions take the texture's middle parts. For a 128-pixel-wide texture, the top
        // strip is x 24 to 104 and the top 15 pixels tall.
        Piece(toCanvasItem, texture, new Rect2(left + logicalCorner, top, innerWidth, logicalEdge),
            new Rect2(corner, 0f, size.X - 2f * corner, edge));
        Piece(toCanvasItem, texture, new Rect2(left + logicalCorner, bottom - logicalEdge, innerWidth, logicalEdge),
            new Rect2(corner, size.Y - edge, size.X - 2f * corner, edge));
        Piece(toCanvasItem, texture, new Rect2(left, top + logicalCorner, logicalEdge, innerHeight),
            new Rect2(0f, corner, edge, size.Y - 2f * corner));
        Piece(toCanvasItem, texture, new Rect2(right - logicalEdge, top + logicalCorner, logicalEdge, innerHeight),
            new Rect2(size.X - edge, corner, edge, size.Y - 2f * corner));
        // The corners use the unstretched square at each texture corner and are drawn at
        // logicalCorner size.
        Piece(toCanvasItem, texture, new Rect2(left, top, logicalCorner, logicalCorner),
            new Rect2(0f, 0f, corner, corner));
        Piece(toCanvasItem, texture, new Rect2(right - logicalCorner, top, logicalCorner, logicalCorner),
            new Rect2(size.X - corner, 0f, corner, corner));
        Piece(toCanvasItem, texture, new Rect2(left, bottom - logicalCorner, logicalCorner, logicalCorner),
            new Rect2(0f, size.Y - corner, corner, corner));
        Piece(toCanvasItem, texture, new Rect2(right - logicalCorner, bottom - logicalCorner, logicalCorner, logicalCorner),
            new Rect2(size.X - corner, size.Y - corner, corner, corner));
    }

    /// <summary>
    /// Zero or negative targets are skipped, so degenerate rects draw only what fits. clipUV keeps
    /// sampling inside the source region.
    /// </summary>
    private static void Piece(Rid canvas, Rid texture, Rect2 target, Rect2 source)
    {
        if (target.Size.X <= 0f || target.Size.Y <= 0f) return;
        RenderingServer.CanvasItemAddTextureRectRegion(canvas, target, texture, source, clipUV: true);
    }
}
