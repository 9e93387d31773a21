using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// A fixed pool of world-space <see cref="Label3D"/> floaters that rise and fade above a hit target.
///
/// Pooled rather than spawned: the node tree keeps the same shape, and rapid fire does not allocate and free
/// labels. Every pooled label shares one <see cref="SystemFont"/>.
///
/// Readability against arbitrary backgrounds comes from a heavy outline plus the color code: warm yellow is
/// damage on the local target, red is damage on anything else, grey is a miss.
///
/// Every anchor is kept on screen via <see cref="ScreenSafeArea.KeepOnScreen"/>. The clamp origin is the text
/// run's horizontal center, so the inset includes half the run width.
/// </summary>
internal sealed partial class FloatingCombatText : Node3D
{
    internal const int RenderPriority = 20;
    internal const int NormalFontSize = 30;
    internal const int CriticalFontSize = 38;
    internal const int OutlineSize = 8;
    internal const float PixelSize = 0.0021f;

    private const int Capacity = 12;
    private const double LifetimeSeconds = 0.9;
    private const float RiseDistance = 1.2f;
    internal const float Margin = 0.6f;
    private const float LabelPixelSize = 0.0021f;
    private const string MissText = "MISS";

    // The direction in world space along which floaters rise.
    internal static readonly Vector3 ScreenUp = new(0f, 0.5f, -0.8660254f);
    internal static readonly Color LocalDamageColor = new(1f, 0.86f, 0.1f, 1f);
    internal static readonly Color EnemyDamageColor = new(1f, 0.16f, 0.12f, 1f);
    internal static readonly Color MissColor = new(0.78f, 0.81f, 0.86f, 1f);

    // A condensed heavy typeface, resolved from the system fonts in this order.
    internal static readonly string[] FontNames = ["Impact", "Arial Black", "Franklin Gothic Heavy",
        "Haettenschweiler", "Helvetica Neue", "Roboto", "sans-serif"];
    internal const int FontWeight = 900;

    private readonly Label3D[] _labels = new Label3D[Capacity];
    private readonly Vector3[] _origins = new Vector3[Capacity];
    private readonly Vector3[] _targets = new Vector3[Capacity];
    private readonly float[] _radii = new float[Capacity];
    private readonly double[] _ages = new double[Capacity];
    private readonly bool[] _active = new bool[Capacity];
    private int _nextJitter;

    public int ActiveCount { get; private set; }

    public override void _Ready()
    {
        // Every pooled label shares this instance.
        var font = CreateFont();
        for (var i = 0; i < Capacity; i++)
        {
            Label3D label = new()
            {
                Name = $"PooledCombatText_{i}",
                Visible = false,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                NoDepthTest = true,
                FixedSize = true,
                Font = font,
                FontSize = NormalFontSize,
                OutlineSize = OutlineSize,
                OutlineModulate = Colors.Black,
                RenderPriority = RenderPriority,
                OutlineRenderPriority = RenderPriority - 1,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                PixelSize = LabelPixelSize,
                VerticalAlignment = VerticalAlignment.Bottom,
                Modulate = Colors.White,
            };
            AddChild(label);
            _labels[i] = label;
        }
    }

    internal static SystemFont CreateFont() => new()
    {
        FontNames = FontNames,
        FontWeight = FontWeight,
        AllowSystemFallback = true,
    };

    /// <summary>
    /// Publishes one damage number above the target. <paramref name="critical"/> uses a larger face with a "!"
    /// suffix. Returns false when the amount is not a positive finite number or every slot is busy.
    /// </summary>
    public bool TryShow(Vector3 targetPosition, float targetRadius, float amount,
        bool localTarget, bool critical = false)
    {
        // The positive test is written negated so NaN fails it too, and IsFinite drops +infinity.
        // The slot is acquired last, so a rejected amount never claims one.
        if (!(amount > 0f) || !float.IsFinite(amount) || !TryAcquire(out var index))
        {
            return false;
        }

        var label = _labels[index];
        var rounded = Mathf.RoundToInt(amount);
        label.Text = critical ? $"{rounded}!" : rounded.ToString();
        label.FontSize = critical ? CriticalFontSize : NormalFontSize;
        label.Modulate = localTarget ? LocalDamageColor : EnemyDamageColor;
        Place(index, OriginAbove(targetPosition, targetRadius), targetPosition, targetRadius);
        return true;
    }

    /// <summary>Publishes a miss ("MISS" in grey) above the target.</summary>
    public bool TryShowMiss(Vector3 targetPosition, float targetRadius)
    {
        if (!TryAcquire(out var index))
        {
            return false;
        }

        var label = _labels[index];
        label.Text = MissText;
        label.FontSize = NormalFontSize;
        label.Modulate = MissColor;
        Place(index, OriginAbove(targetPosition, targetRadius), targetPosition, targetRadius);
        return true;
    }

    /// <summary>
    /// The floater's entry point in world space above the target, with a small deterministic sideways jitter
    /// so rapid hits do not stack on one spot.
    /// </summary>
    internal Vector3 OriginAbove(Vector3 targetPosition, float targetRadius)
    {
        // Radius is clamped to 0.5..25, and a non-finite radius becomes 1.5. For example, radius 1
        // puts the origin 1.6 units along ScreenUp. Place applies the same clamp, so keep the two
        // in step.
        var radius = float.IsFinite(targetRadius) ? Mathf.Clamp(targetRadius, 0.5f, 25f) : 1.5f;
        // Cycles -0.35, 0, +0.35 world units on X for successive calls, shared by hits and misses.
        var jitter = ((_nextJitter++ % 3) - 1) * 0.35f;
        return targetPosition + ScreenUp * (radius + Margin) + new Vector3(jitter, 0f, 0f);
    }

    public void Update(double delta)
    {
        // A NaN, zero or negative delta leaves every floater unchanged.
        if (!(delta > 0d) || ActiveCount == 0)
        {
            return;
        }

        for (var i = 0; i < Capacity; i++)
        {
            if (!_active[i])
            {
                continue;
            }

            _ages[i] += delta;
            // For example, at age 0.45 s progress is 0.5, so the label has risen 0.6 units and its
            // alpha is 0.75.
            var progress = (float)(_ages[i] / LifetimeSeconds);
            // An expired slot is released before it is positioned, so it never draws past full
            // rise or below zero alpha.
            if (progress >= 1f)
            {
                Release(i);
                continue;
            }

            var label = _labels[i];
            // The clamp is redone every frame because the camera can move. The rise is added after
            // the clamp, which is why ReservedPixels includes the rise height.
            label.Position = OnScreen(i) + ScreenUp * (RiseDistance * progress);
            // Fade out quadratically over the lifetime.
            var alpha = 1f - progress * progress;
            var color = label.Modulate;
            color.A = alpha;
            label.Modulate = color;
            // The outline fades with the fill so no black ghost is left behind.
            label.OutlineModulate = new Color(0f, 0f, 0f, alpha);
        }
    }

    public void Clear()
    {
        for (var i = 0; i < Capacity; i++)
        {
            if (_active[i])
            {
                Release(i);
            }
        }
    }

    internal Label3D LabelAt(int index) => _labels[index];

    private bool TryAcquire(out int index)
    {
        // The first free slot is taken. When all 12 are busy, new text is dropped and older
        // floaters are never recycled.
        for (var i = 0; i < Capacity; i++)
        {
            if (!_active[i])
            {
                index = i;
                return true;
            }
        }

        index = -1;
        return false;
    }

    /// <summary>
    /// How many viewport pixels to reserve above the anchor: the critical text height plus the rise. A
    /// non-positive camera size reserves no rise.
    /// </summary>
    internal static float ReservedPixels(float screenHeight, float cameraSize)
    {
        // World units are converted to pixels as screenHeight / cameraSize. For example, 1080 px
        // over size 20 is 54 px per unit, so the 1.2 rise reserves 64.8 px.
        var risePixels = cameraSize > 0f ? RiseDistance * screenHeight / cameraSize : 0f;
        // At 1080 px the critical text adds 38 * 0.0021 * 1080 * 0.5 ≈ 43.1 px, for about 107.9 px
        // reserved in total.
        return TextPixels(CriticalFontSize, LabelPixelSize, screenHeight) + risePixels;
    }

    /// <summary>Half the on-screen height of a text run of the given font and pixel size.</summary>
    internal static float TextPixels(int fontSize, float pixelSize, float screenHeight) =>
        fontSize * pixelSize * screenHeight * 0.5f;

    /// <summary>The horizontal half width reserved for a text run, based on the critical font size.</summary>
    internal static float HalfWidthPixels(float screenHeight) =>
        2f * TextPixels(CriticalFontSize, LabelPixelSize, screenHeight);

    /// <summary>
    /// The anchor, kept on screen via <see cref="ScreenSafeArea.KeepOnScreen"/>. Outside the tree or without a
    /// camera the stored anchor is returned unchanged.
    /// </summary>
    internal Vector3 OnScreen(int index)
    {
        var anchor = _origins[index];
        if (!IsInsideTree())
        {
            return anchor;
        }

        var camera = GetViewport()?.GetCamera3D();
        if (camera is null)
        {
            return anchor;
        }

        var screenHeight = camera.GetViewport().GetVisibleRect().Size.Y;
        var safe = ScreenSafeArea.KeepOnScreen(camera, ToGlobal(anchor), ToGlobal(_targets[index]),
            _radii[index], ReservedPixels(screenHeight, camera.Size), 0f,
            HalfWidthPixels(screenHeight), attached: false);
        // KeepOnScreen works in global space, so the result is mapped back into this node's local
        // space.
        return ToLocal(safe);
    }

    private void Place(int index, Vector3 origin, Vector3 target, float radius)
    {
        var label = _labels[index];
        _origins[index] = origin;
        _targets[index] = target;
        _radii[index] = float.IsFinite(radius) ? Mathf.Clamp(radius, 0.5f, 25f) : 1.5f;
        // The label is positioned before it is shown so it never flashes at a stale spot.
        label.Position = OnScreen(index);
        label.Visible = true;
        _ages[index] = 0d;
        _active[index] = true;
        // This is only reached for a slot that TryAcquire found inactive, and Release only runs on
        // active slots, so the count stays equal to the number of active slots.
        ActiveCount++;
    }

    private void Release(int index)
    {
        var label = _labels[index];
        label.Visible = false;
        // Leave the pooled label in a known-clean state for its next text.
        label.FontSize = NormalFontSize;
        var color = label.Modulate;
        color.A = 1f;
        label.Modulate = color;
        label.OutlineModulate = Colors.Black;
        _active[index] = false;
        ActiveCount--;
    }
}
