using System;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>Short-lived visual-only cannon ray. The beam has a forward head and trailing tail.</summary>
internal sealed partial class LaserVolley : Node3D
{
	public const ulong DurationMilliseconds = 240;
	public const float BeamWidth = .6f;

	private readonly MeshInstance3D[] _cores;
	private readonly MeshInstance3D[] _halos;
	private readonly MeshInstance3D[] _muzzles;
	private readonly MeshInstance3D[] _trails;
	private readonly bool[] _impacted;
	private readonly Color _color;
	private const float Stagger = .15f;
	private const float BurstSpan = .4f;
	private const float MuzzleSpan = .35f;
	private const float TargetSpread = .3f;
	private int _shot;
	public const int CentrePair = 2, SidePair = 3, BurstCentreFirst = 4, BurstSideFirst = 5;
	private static readonly int[] CentreFirstOrder = [1, 2, 0, 3];
	private static readonly int[] SideFirstOrder = [0, 3, 1, 2];
	private readonly StandardMaterial3D? _beamMaterial, _trailMaterial;
	public LaserAmmoProfile Profile { get; }
	public LaserImpactEffects? Impacts { get; set; }
	// Heavy beams are drawn 1.7× thicker and use the full beam texture.
	public bool Heavy { get; }
	// When set, the beam fires from this fixed point in the source's frame instead of a mount derived
	// from the source mesh bounds.
	public Vector3? FixedMount { get; set; }
	// Where the shot leaves the source ship, in that ship's frame; used when no FixedMount is set.
	public Vector3? MuzzleMount { get; set; }

	public static Vector3 NoseMount(Aabb bounds, bool noseAtPositiveX) => bounds.GetCenter() with { X = noseAtPositiveX ? bounds.End.X : bounds.Position.X };

	public static LaserAmmoProfile ProfileFor(LaserAmmunitionType type) => type switch
	{
		LaserAmmunitionType.X1 => LaserAmmoProfile.X1,
		LaserAmmunitionType.X2 => LaserAmmoProfile.X2,
		LaserAmmunitionType.X3 => LaserAmmoProfile.X3,
		LaserAmmunitionType.X4 => LaserAmmoProfile.X4,
		LaserAmmunitionType.X6 => LaserAmmoProfile.X6,
		LaserAmmunitionType.Syp2 => LaserAmmoProfile.Syp2,
		_ => throw new ArgumentOutOfRangeException(nameof(type))
	};
	public static Color AmmoColor(LaserAmmoProfile ammo) => ammo switch
	{
		LaserAmmoProfile.X1 => new Color(1, .08f, .05f),
		LaserAmmoProfile.X2 => new Color(.15f, 1, .25f),
		LaserAmmoProfile.X3 => new Color(.1f, .45f, 1),
		LaserAmmoProfile.X4 => Colors.White,
		// X6 burns orange; the Syp 2 heavy reads electric cyan.
		LaserAmmoProfile.X6 => new Color(1, .4f, .04f),
		LaserAmmoProfile.Syp2 => new Color(.24f, .92f, 1),
		_ => new Color(1, .08f, .05f)
	};
	public static string BeamTexturePath(LaserAmmoProfile ammo, bool heavy)
	{
		string kind = ammo switch
		{
			LaserAmmoProfile.X2 => "x2",
			LaserAmmoProfile.X3 => "x3",
			LaserAmmoProfile.X4 => "x4",
			LaserAmmoProfile.X6 => "x6",
			LaserAmmoProfile.Syp2 => "syp2",
			_ => "x1"
		};
		// For example, a heavy X3 beam loads Lasers/laser_x3_full.png.
		return $"Lasers/laser_{kind}{(heavy ? "_full" : "")}.png";
	}
	/// Progress of the last observed shot — a lower value on the next update marks a restarted shot.
	private float _lastProgress = float.MaxValue;

	public LaserImpactKind Impact { get; set; } = LaserImpactKind.Hull;
	/// Which mount pattern this volley fires from: 0/1 = one mount of a pair, 2/3 = centre or side pair,
	/// 4/5 = a four-beam burst, centre first or side first.
	public int Lane { get; set; } = -1;

	public LaserVolley(LaserAmmoProfile ammo, int cannonCount, bool heavy = false)
	{
		Profile = ammo;
		Heavy = heavy;
		// The burst patterns need 4 slots; more than 4 are never built.
		cannonCount = Mathf.Clamp(cannonCount, 1, 4);
		_cores = new MeshInstance3D[cannonCount];
		_halos = new MeshInstance3D[cannonCount];
		_muzzles = new MeshInstance3D[cannonCount];
		_trails = new MeshInstance3D[cannonCount];
		_impacted = new bool[cannonCount];

		Color color = AmmoColor(ammo); _color = color;
		var core = Material(color.Lerp(Colors.White, .58f), 1);
		var halo = Material(color, .3f);
		var muzzle = Material(color, .65f);
		float scale = heavy ? 1.7f : 1;
		// Cylinder beam, kept as the fallback when the beam texture is missing.
		var coreMesh = new CylinderMesh { TopRadius = .027f * scale, BottomRadius = .027f * scale, Height = 1, RadialSegments = 6 };
		var haloMesh = new CylinderMesh { TopRadius = .095f * scale, BottomRadius = .095f * scale, Height = 1, RadialSegments = 6 };
		// One camera-facing textured quad per segment carries the beam, and a dimmer copy carries the
		// trail. A missing file degrades to the cylinder beam above rather than to a blank.
		var beamTexture = FxTextureCatalog.Load(BeamTexturePath(ammo, heavy));
		Mesh beamMesh = coreMesh;
		Material beamVisual = core;
		if (beamTexture != null)
		{
			_beamMaterial = new StandardMaterial3D { AlbedoTexture = beamTexture, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, BlendMode = BaseMaterial3D.BlendModeEnum.Add, CullMode = BaseMaterial3D.CullModeEnum.Disabled, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps, TextureRepeat = true };
			beamMesh = new QuadMesh { Size = Vector2.One };
			beamVisual = _beamMaterial;
			// A separate copy, so the trail's .3 alpha leaves the beam material untouched.
			_trailMaterial = (StandardMaterial3D)_beamMaterial.Duplicate();
			_trailMaterial.AlbedoColor = new Color(1, 1, 1, .3f);
		}
		Mesh burstMesh = new SphereMesh { Radius = .13f, Height = .26f, RadialSegments = 8, Rings = 4 };
		var burstTexture = FxTextureCatalog.Load("Lasers/muzzle_flash.png");
		if (burstTexture != null)
		{
			burstMesh = new QuadMesh { Size = Vector2.One * (heavy ? 2.2f : 1.8f) };
			muzzle = Material(color.Lerp(Colors.White, .6f), 1);
			muzzle.AlbedoTexture = burstTexture;
			muzzle.BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled;
			muzzle.BillboardKeepScale = true;
			// The flash draws over the hull instead of being hidden inside it.
			muzzle.NoDepthTest = true;
		}
		for (int i = 0; i < cannonCount; i++)
		{
			_cores[i] = Part(beamMesh, _beamMaterial?.Duplicate() as Material ?? beamVisual, $"Core{i}");
			_halos[i] = Part(haloMesh, halo, $"Halo{i}");
			_muzzles[i] = Part(burstMesh, muzzle, $"Muzzle{i}");
			_trails[i] = Part(beamMesh, _trailMaterial?.Duplicate() as Material ?? halo, $"Trail{i}");
			_trails[i].Visible = false;
		}
	}
	private static StandardMaterial3D Material(Color color, float alpha) => new()
	{ AlbedoColor = new Color(color.R, color.G, color.B, alpha), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, BlendMode = BaseMaterial3D.BlendModeEnum.Add, NoDepthTest = false, CullMode = BaseMaterial3D.CullModeEnum.Disabled };
	private MeshInstance3D Part(Mesh mesh, Material material, string name)
	{
		var node = new MeshInstance3D { Name = name, Mesh = mesh, MaterialOverride = material, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
		AddChild(node); return node;
	}
	// Plausible opening positions on the source ship itself, spread across the hull front.
	public static Vector3 Mount(Aabb bounds, int index, int count, bool imported)
	{
		// For count 4, t runs from -.325 to +.325, so the mounts span 65% of the hull centred on
		// its middle.
		float t = count == 1 ? 0 : (index - (count - 1) / 2f) / (count - 1) * .65f;
		var center = bounds.GetCenter();
		if (!imported)
			return new Vector3(center.X + bounds.Size.X * t, center.Y, bounds.Position.Z + bounds.Size.Z * .12f);
		// Imported hulls face along local X, so the mounts sit near the X-min end and spread along Z.
		return new Vector3(bounds.Position.X + bounds.Size.X * .12f, center.Y, center.Z + bounds.Size.Z * t);
	}
	public void UpdatePose(MeshInstance3D source, Vector3 target, float progress, bool imported)
	{
		// Hide the volley with its source, so a shot can no longer draw from a hidden ship.
		Visible = source.IsVisibleInTree() && source.Mesh != null && progress is >= 0 and < 1 && target.IsFinite();
		if (!Visible) return;
		// A progress value lower than the last one means a new shot has started. Bumping _shot
		// reseeds the spread and width hashes and flips the pair order, and clearing _impacted
		// lets each beam spawn its impact again. The first update always counts as a restart,
		// because _lastProgress starts at float max.
		if (progress < _lastProgress - .0001f) { _shot++; Array.Clear(_impacted); }
		_lastProgress = progress;
		var bounds = source.Mesh.GetAabb();
		// Lanes 0 and 1 fire one beam from one of two outer mounts, unless a FixedMount overrides
		// them.
		bool usesBurstAnchorPairs = FixedMount == null && Lane is 0 or 1;
		bool pairLane = !usesBurstAnchorPairs && Lane is CentrePair or SidePair && _cores.Length >= 2;
		// A pair or burst lane with too few cannon slots falls back to firing every slot.
		bool burstLane = !usesBurstAnchorPairs && !pairLane && Lane is BurstCentreFirst or BurstSideFirst && _cores.Length >= 4;
		int shotCount = usesBurstAnchorPairs ? 1 : pairLane ? 2 : burstLane ? 4 : _cores.Length;
		bool sniper = usesBurstAnchorPairs || pairLane || burstLane;
		// With 2 shots the span is min(.15, .4) = .15; with 4 shots it is .4 / 3 = .133.
		float span = sniper && shotCount > 1 ? Mathf.Min(Stagger, BurstSpan / (shotCount - 1)) : 0;
		// One small shared flare so burst beams read as alternate discharges.
		float phase = 1 + .1f * Mathf.Sin(Time.GetTicksMsec() * .055f);
		for (int shot = 0; shot < _cores.Length; shot++)
		{
			// Beam slots beyond the requested shot count stay hidden.
			if (shot >= shotCount)
			{
				_muzzles[shot].Visible = _trails[shot].Visible = false;
				_halos[shot].Visible = _cores[shot].Visible = false;
				continue;
			}
			// CentrePair uses mounts 1 and 2, and SidePair uses mounts 0 and 3 (shot * 3).
			Vector3 aim = FixedMount ?? MuzzleMount ?? (usesBurstAnchorPairs
				? Mount(bounds, Lane % 2, 2, imported)
				: pairLane
					? Mount(bounds, Lane == CentrePair ? 1 + shot : shot * 3, 4, imported)
					: burstLane
						? Mount(bounds, (Lane == BurstCentreFirst ? CentreFirstOrder : SideFirstOrder)[shot], 4, imported)
						: Mount(bounds, shot, _cores.Length, imported));
			var origin = source.ToGlobal(aim);
			// On odd shots, shot ^ 1 swaps 0 with 1 and 2 with 3, so paired mounts alternate which
			// one fires first.
			int order = !sniper ? 0 : (_shot & 1) == 0 ? shot : shot ^ 1;
			// The staggered start is rescaled so the last beam still finishes at progress 1. With
			// 4 shots, span is .133 and the divisor is .6: order 0 runs from progress 0 to .6, and
			// order 3 runs from .4 to 1.
			float beamProgress = sniper ? (progress - order * span) / (1 - (shotCount - 1) * span) : Mathf.Max(0, progress - shot * .012f);
			_muzzles[shot].GlobalPosition = origin;
			var aimPoint = target + Spread(target - origin, shot);
			var travel = aimPoint - origin; float distance = travel.Length();
			// Very short distances are skipped so the normalisation below never divides by nearly
			// zero.
			if (distance < .05f || beamProgress < 0 || beamProgress >= 1)
			{ _cores[shot].Visible = _halos[shot].Visible = _trails[shot].Visible = _muzzles[shot].Visible = false; continue; }
			travel /= distance;
			float trailLength = Mathf.Min(3.5f, distance * .3f);
			// Head runs at full speed; the tail lags a segment-length behind and holds at the target,
			// so the bolt visibly stretches and retracts instead of scaling as a rigid unit.
			float remaining = beamProgress * (distance + trailLength) + .15f;
			float head = Mathf.Min(remaining, distance);
			float tail = Mathf.Clamp(remaining - trailLength, 0, distance);
			var mid = origin + travel * (head + tail) * 0.5f;
			// Rotates the cylinder's Y axis onto the travel direction.
			var q = new Quaternion(Vector3.Up, travel);
			// The width varies per beam from .85 to 1.15 of BeamWidth, then by the ±10% phase
			// flare.
			float width = BeamWidth * (.85f + .3f * Hash(_shot, shot)) * phase;
			if (_beamMaterial != null)
			{
				// Camera-facing sprites; the texture tiles along the beam length.
				SetSprite(_cores[shot], (StandardMaterial3D)_cores[shot].MaterialOverride, mid, travel, head - tail, width);
				_halos[shot].Visible = false;
				// The dim trail covers up to 1.4 × trailLength behind the tail and never starts
				// before the muzzle.
				float tailStart = Mathf.Max(0, tail - trailLength * 1.4f);
				SetSprite(_trails[shot], (StandardMaterial3D)_trails[shot].MaterialOverride, origin + travel * (tail + tailStart) * .5f, travel, tail - tailStart, width * .7f);
			}
			else
			{
				SetSegment(_cores[shot], mid, q, head - tail);
				SetSegment(_halos[shot], mid, q, head - tail);
				_trails[shot].Visible = false;
			}
			_muzzles[shot].Visible = beamProgress < MuzzleSpan;
			// The flash shrinks from full size to 25% as beamProgress reaches MuzzleSpan, with a
			// per-beam size factor of .8 to 1.2.
			_muzzles[shot].Scale = Vector3.One * (1 - .75f * beamProgress / MuzzleSpan) * (.8f + .4f * Hash(_shot + 7, shot));
			// The impact fires once per beam per shot, on the frame the head reaches the aim
			// point.
			if (head >= distance && !_impacted[shot])
			{
				_impacted[shot] = true;
				Impacts?.Spawn(aimPoint, _color, Impact, Heavy);
			}
		}
	}
	// A deterministic sideways offset across the shot, so the beams of one volley don't land on one point.
	private Vector3 Spread(Vector3 toTarget, int cannon)
	{
		// Horizontal perpendicular to the shot in the XZ plane. A purely vertical shot gets no
		// spread.
		var side = new Vector3(toTarget.Z, 0, -toTarget.X);
		if (side.LengthSquared() < 1E-6f) return Vector3.Zero;
		// The offset ranges from -.3 to +.3 units.
		return side.Normalized() * (Hash(_shot + 13, cannon) * 2 - 1) * TargetSpread;
	}
	// Deterministic per-shot spread (no Random): positions stay a pure function of (shot, cannon).
	private static float Hash(int a, int b)
	{
		float h = Mathf.Sin(a * 12.9898f + b * 78.233f) * 43758.5453f;
		// Fractional part, so the result is always in [0, 1).
		return h - Mathf.Floor(h);
	}
	// Camera-facing beam sprite: the quad spans the segment and twists around it toward the camera.
	private void SetSprite(MeshInstance3D part, StandardMaterial3D material, Vector3 midpoint, Vector3 direction, float length, float width)
	{
		part.Visible = length > 0;
		if (!part.Visible) return;
		var viewport = GetViewport();
		var cam = viewport?.GetCamera3D();
		var toCam = (cam != null ? cam.GlobalPosition - midpoint : Vector3.Up).Normalized();
		// Billboard stays glued to the beam: only the twist around it may follow the camera. A
		// camera direction parallel to the beam yields a near-zero cross product, which would
		// normalise to NaN. Walk to the next axis that stays independent of the beam.
		var right = direction.Cross(toCam);
		if (right.LengthSquared() < 1e-6f) right = direction.Cross(Vector3.Up);
		if (right.LengthSquared() < 1e-6f) right = Vector3.Right;
		right = right.Normalized();
		var normal = direction.Cross(right);
		// The quad lies in its local XY plane. X is stretched to the segment length and Y to the
		// width, and the normal is unit length because direction and right are orthogonal unit
		// vectors.
		part.GlobalTransform = new Transform3D(new Basis(direction * length, right * width, normal), midpoint);
		// The texture repeats once every 2.4 units of beam length.
		material.Uv1Scale = new Vector3(length / 2.4f, 1, 1);
	}
	private static void SetSegment(MeshInstance3D part, Vector3 midpoint, Quaternion rotation, float length)
	{
		part.Visible = length > 0;
		part.GlobalPosition = midpoint;
		part.Quaternion = rotation;
		// The scale is floored at .001 so the transform never has a zero axis.
		part.Scale = new Vector3(1, Mathf.Max(.001f, length), 1);
	}
}
