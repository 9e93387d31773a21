using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Aligns the World 3D SubViewport to backbuffer pixels while retaining the
/// shared 1600x1000 world contract. The SubViewport renders at exact integer
/// backbuffer dimensions; its display-sized container scale then maps those
/// pixels back to the logical target.
/// </summary>
internal static class WorldViewportPixels
{
    public static float PixelScale(Viewport viewport)
    {
        // Viewports that aren't windows render at logical size.
        if (viewport is not Window window)
            return 1f;
        Vector2I size = window.Size;
        Vector2 logicalSize = window.GetVisibleRect().Size;
        if (size.X <= 0 || size.Y <= 0 ||
            logicalSize.X <= 0f || logicalSize.Y <= 0f)
            return 1f;
        // Contain the logical 8:5 surface in the current backbuffer. The
        // result can be fractional; Fit() then rounds up to whole backbuffer
        // pixels. A true minimum-size window has a scale of 1.
        return Mathf.Max(1f, Mathf.Min(
            size.X / logicalSize.X,
            size.Y / logicalSize.Y));
    }

    public static void Fit(
        SubViewportContainer container, Vector2 logicalSize,
        float pixelScale)
    {
        if (logicalSize.X <= 0f || logicalSize.Y <= 0f || pixelScale <= 0f)
            return;
        const float epsilon = 0.001f;

        // Conservative 3D buffer: round any near-integer fractional rounding
        // up. The visible scissor still shows only the 8:5 contained area.
        Vector2 target = new(
            Mathf.Ceil(logicalSize.X * pixelScale - epsilon),
            Mathf.Ceil(logicalSize.Y * pixelScale - epsilon));

        // Map the buffer back to the logical size; skip the update when
        // nothing changed.
        Vector2 displayScale = logicalSize / target;
        // Leaving the container untouched when nothing changed avoids a relayout every call.
        if (container.Size.IsEqualApprox(target) &&
            container.Scale.IsEqualApprox(displayScale))
            return;

        container.Size = target;
        container.Scale = displayScale;
    }
}
