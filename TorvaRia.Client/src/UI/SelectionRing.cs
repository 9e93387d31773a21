using Godot;

namespace TorvaRia.Client.UI;

/// <summary>Маркер цели — кольцо ПОД кораблём (вид сверху).
/// <para>
/// Кольцо — <c>selection_ring_hostile.png</c> (для своих — <c>selection_ring.png</c>),
/// плоскость 2,5 × 2,5 ед.
/// </para>
/// <para>
/// Если текстуры нет — фолбэк процедурный: кольцо-градиент цвета <see cref="RingColor"/>.
/// </para></summary>
internal sealed partial class SelectionRing : MeshInstance3D
{
    /// <summary>Радиус = габарит × множитель + поле.</summary>
    internal const float RadiusFactor = 1.15f;
    internal const float RadiusMargin = 0.25f;

    /// <summary>Отступ кольца ниже нижнего края габарита цели.</summary>
    private const float BelowModel = 0.05f;

    /// <summary>Множитель радиуса для групповых целей — кольцо шире флагманского.</summary>
    internal const float GroupTargetRadiusFactor = 1.35f;

    /// <summary>Множитель радиуса кольца капитана — максимальное расширение,
    /// цвет фиолетовый.</summary>
    internal const float CaptainRadiusFactor = 1.55f;

    /// <summary>Половина стороны плоскости с текстурным кольцом.</summary>
    internal const float TextureHalfSize = 1.25f;

    internal static readonly Color RingColor = new(1.0f, 0.12f, 0.10f, 0.95f);

    /// <summary>Свои и группы — ОРАНЖЕВЫЕ, не красные.</summary>
    internal static readonly Color GroupTargetColor = new(1.0f, 0.55f, 0.10f, 0.95f);

    internal static readonly Color CaptainColor = new(0.80f, 0.25f, 1.00f, 0.95f);

    /// <summary>Статический кэш — одна процедурная текстура на класс.</summary>
    private static Texture2D? _generatedRing;
    private PlaneMesh? _plane;
    private StandardMaterial3D? _material;
    private bool? _hostile;
    private bool _built;

    /// <summary>GroupTarget — кольцо группы: оранжевое, шире флагманского.</summary>
    internal bool GroupTarget { get; init; }
    /// <summary>Captain — кольцо КАПИТАНА: максимальное расширение.</summary>
    internal bool Captain { get; init; }

    /// <summary>
    /// ShowUnder also builds, so the ring works before entering the tree.
    /// </summary>
    public override void _Ready() => EnsureBuilt();

    /// <summary>Текущий статус; до первой настройки — враждебный.</summary>
    internal bool Hostile => _hostile ?? true;

    /// <summary>Текущая текстура материала.</summary>
    internal Texture2D? CurrentTexture => _material?.AlbedoTexture;

    private void SetHostile(bool hostile)
    {
        // _hostile starts as null, so the first call never matches and always sets up the material
        // and plane. Later calls with the same status return here.
        if (_hostile == hostile) return;
        _hostile = hostile;
        // Группы и капитан — всегда процедурное кольцо своего цвета.
        if (GroupTarget || Captain)
        {
            // All instances share one generated texture, and each tints it through AlbedoColor.
            _generatedRing ??= RingTexture();
            _material!.AlbedoTexture = _generatedRing;
            _material.AlbedoColor = Captain ? CaptainColor : GroupTargetColor;
            // A size-2 plane scaled by r has its outer edge at r, which is why Radius reads
            // Scale.X.
            _plane!.Size = new Vector2(2f, 2f);
            return;
        }
        // A missing friendly picture falls back to the hostile one, then to the generated ring.
        Texture2D? picture = InterfaceTextureCatalog.Load(hostile ? "selection_ring_hostile.png" : "selection_ring.png")
                             ?? InterfaceTextureCatalog.Load("selection_ring_hostile.png");
        if (picture is not null)
        {
            _material!.AlbedoTexture = picture;
            _material.AlbedoColor = Colors.White;
            // The picture plane is 2.5 wide, so its edge reaches 1.25 × r.
            _plane!.Size = Vector2.One * 2f * TextureHalfSize;
        }
        else
        {
            _generatedRing ??= RingTexture();
            _material!.AlbedoTexture = _generatedRing;
            _material.AlbedoColor = RingColor;
            _plane!.Size = new Vector2(2f, 2f);
        }
    }

    private void EnsureBuilt()
    {
        if (_built) return;
        _built = true;
        Visible = false;
        CastShadow = ShadowCastingSetting.Off;

        _material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,  // видно с обеих сторон
            DisableFog = true,
        };
        _plane = new PlaneMesh { Size = new Vector2(2f, 2f), SubdivideWidth = 0, SubdivideDepth = 0, Material = _material };
        Mesh = _plane;
        SetHostile(true);
    }

    /// <summary>Встать под цель и показать. AABB меша × scale цели — габарит в мире.</summary>
    public void ShowUnder(MeshInstance3D target, bool hostile = true)
    {
        EnsureBuilt();
        SetHostile(hostile);
        if (target?.Mesh == null || !target.IsVisibleInTree()) { Visible = false; return; }
        Aabb local = target.Mesh.GetAabb();   // {Position min, Size}
        // Abs keeps the extent positive when a scale axis is mirrored.
        Vector3 ext = local.Size * target.Scale.Abs();
        // Радиус — по большей стороне габарита в плоскости XZ.
        float r = 0.5f * Mathf.Max(ext.X, ext.Z)
                  * (Captain ? CaptainRadiusFactor : GroupTarget ? GroupTargetRadiusFactor : RadiusFactor) + RadiusMargin;
        Vector3 worldCenter = target.GlobalTransform * local.GetCenter();
        // Кольцо — под НИЖНИМ краем габарита, а не под pivot.
        float footprint = (target.GlobalTransform * local).Position.Y;   // нижняя плоскость бокса
        // Takes whichever is lower, the pivot or the box bottom, then drops 0.05 so the ring stays
        // below the hull.
        float floor = Mathf.Min(target.GlobalPosition.Y, footprint) - BelowModel;
        GlobalTransform = new Transform3D(
            Basis.FromScale(new Vector3(r, 1f, r)),   // XZ по габариту
            new Vector3(worldCenter.X, floor, worldCenter.Z));
        Visible = true;
    }

    public void HideRing()
    {
        if (_built) Visible = false;
    }

    /// <summary>Радиус — наружный край кольца (немасштабированная плоскость размера 2).</summary>
    internal float Radius => Scale.X;

    /// <summary>Запасной рисунок: тонкое белое кольцо на прозрачном фоне;
    /// цвет задаёт материал.</summary>
    private static Texture2D RingTexture()
    {
        var gradient = new Gradient();
        // Radial fill runs from the center to the edge, so the opaque band sits between 0.86 and
        // 0.96 of the half-width.
        gradient.Offsets = new[] { 0f, 0.80f, 0.86f, 0.96f, 1f };
        gradient.Colors = new[]
        {
            new Color(1, 1, 1, 0), new Color(1, 1, 1, 0), new Color(1, 1, 1, 1),
            new Color(1, 1, 1, 1), new Color(1, 1, 1, 0),   // цвет — через AlbedoColor
        };
        return new GradientTexture2D { Gradient = gradient, Width = 256, Height = 256,
                                       Fill = GradientTexture2D.FillEnum.Radial,
                                       FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f) };
    }
}
