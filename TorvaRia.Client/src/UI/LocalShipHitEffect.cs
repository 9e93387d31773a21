using System;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// The own ship's hit feedback: a shield hit lights a translucent azure bubble around the model
/// for about 0.3 s, a hull hit a small orange flash with a few sparks for about 0.4 s. The ship's
/// own colours are never tinted.
/// </summary>
/// <remarks>
/// Every node is built once; a hit only moves, scales and shows them.
/// </remarks>
internal sealed partial class LocalShipHitEffect : Node3D
{
    internal const int Sparks = 6;

    private const double ShieldSeconds = 0.3d;
    private const double HullSeconds = 0.4d;

    /// <summary>The bubble's diameter in hit radii: wide enough to wrap the whole model.</summary>
    private const float BubbleDiameter = 2.3f;

    private static readonly Color ShieldColor = new(0.45f, 0.78f, 1f, 0.35f);
    private static readonly Color HullColor = new(1f, 0.55f, 0.18f, 1f);

    private readonly StandardMaterial3D _bubbleMaterial;
    private readonly StandardMaterial3D _flashMaterial;
    private readonly MeshInstance3D[] _sparks = new MeshInstance3D[Sparks];
    private readonly Vector3[] _sparkDirections = new Vector3[Sparks];
    private double _shieldAge = ShieldSeconds;
    private double _hullAge = HullSeconds;
    private float _radius;
    private Vector3 _centre;

    public LocalShipHitEffect()
    {
        _bubbleMaterial = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DisableFog = true,
            AlbedoColor = ShieldColor,
        };
        ShieldBubble = new MeshInstance3D
        {
            Name = "ShieldBubble",
            Mesh = new SphereMesh { Radius = 0.5f, Height = 1f, Material = _bubbleMaterial },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false,
        };
        AddChild(ShieldBubble);

        _flashMaterial = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            DisableFog = true,
            AlbedoColor = HullColor,
            AlbedoTexture = ShipExplosionEffect.GlowTexture(),
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            BillboardKeepScale = true,
        };
        var quad = new QuadMesh { Size = Vector2.One, Material = _flashMaterial };
        HullFlash = new MeshInstance3D { Name = "HullFlash", Mesh = quad, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
        AddChild(HullFlash);
        for (int index = 0; index < Sparks; index++)
        {
            // Sparks leave evenly around the flash, slightly tilted up so they read above the hull.
            float angle = Mathf.Tau * index / Sparks;
            _sparkDirections[index] = new Vector3(MathF.Cos(angle), 0.25f, MathF.Sin(angle)).Normalized();
            _sparks[index] = new MeshInstance3D { Name = $"Spark{index}", Mesh = quad, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
            AddChild(_sparks[index]);
        }
    }

    internal MeshInstance3D ShieldBubble { get; }
    internal MeshInstance3D HullFlash { get; }
    internal bool ShieldActive => _shieldAge < ShieldSeconds;
    internal bool HullActive => _hullAge < HullSeconds;
    public bool IsActive => ShieldActive || HullActive;

    internal MeshInstance3D SparkAt(int index) => _sparks[index];

    /// <summary>
    /// Starts the hull flash when the shield was penetrated, the shield bubble otherwise; the other
    /// one stops. Radius and centre come from the model's own extents.
    /// </summary>
    public void Play(bool shieldPenetrated, float radius, Vector3 centre)
    {
        _radius = Mathf.Max(0.05f, radius);
        _centre = centre;
        _shieldAge = shieldPenetrated ? ShieldSeconds : 0d;
        _hullAge = shieldPenetrated ? 0d : HullSeconds;
        Update(0d);
    }

    public void Update(double delta)
    {
        _shieldAge = Math.Min(ShieldSeconds, _shieldAge + delta);
        _hullAge = Math.Min(HullSeconds, _hullAge + delta);

        ShieldBubble.Visible = ShieldActive;
        if (ShieldActive)
        {
            float fade = 1f - (float)(_shieldAge / ShieldSeconds);
            ShieldBubble.Position = _centre;
            ShieldBubble.Scale = Vector3.One * (_radius * BubbleDiameter * (0.96f + 0.04f * fade));
            _bubbleMaterial.AlbedoColor = ShieldColor with { A = ShieldColor.A * fade };
        }

        HullFlash.Visible = HullActive;
        float progress = (float)(_hullAge / HullSeconds);
        if (HullActive)
        {
            // The flash swells to at most 0.7 hit radii and fades, so it stays smaller than the ship.
            HullFlash.Position = _centre;
            HullFlash.Scale = Vector3.One * (_radius * (0.35f + 0.35f * progress));
            _flashMaterial.AlbedoColor = HullColor with { A = 1f - progress };
        }
        for (int index = 0; index < Sparks; index++)
        {
            _sparks[index].Visible = HullActive;
            if (!HullActive) continue;
            _sparks[index].Position = _centre + _sparkDirections[index] * (_radius * 1.2f * progress);
            _sparks[index].Scale = Vector3.One * (_radius * 0.12f * (1f - progress));
        }
    }

    public void Clear()
    {
        _shieldAge = ShieldSeconds;
        _hullAge = HullSeconds;
        Update(0d);
    }
}
