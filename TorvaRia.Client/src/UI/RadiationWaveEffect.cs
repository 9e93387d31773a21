using TorvaRia.Shared;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Rein kosmetischer Strahlungs-Effekt. Er zeichnet nur die vom Server
/// BESTÄTIGTE Strahlung nach (das Client-Lesezeichen <see cref="RadiationEnvironment.State"/>
/// und die bestätigten DamagePulses): es breitet sich NICHTS autoritativ, nichts entsteht
/// auf dem Client — Strahlenzone und Schaden kommen unverändert vom Server.
///
/// Mechanik wie die Puls-/Traktor-Ringe (<see cref="ServerDebugOverlay"/>): eine kleine
/// feste Menge einfarbiger Scheiben-Ringe (Ring-Textur am 3D-Plane-Quad, tex*COLOR wie die
/// Puls-Ringe), der Ring expandiert und blendet aus. Expansion/Ausblenden sind reine
/// Darstellung ohne Spiellogik — <see cref="Update"/> ist deshalb headless prüfbar.
/// </summary>
internal sealed partial class RadiationWaveEffect : Node3D
{
    private const int Capacity = 4;

    // Welle: schwaches Dauer-Ping solange die Strahlung ambient wirkt (>= 50), ein kräftiger
    // Ring pro BESTÄTIGTEM DamagePulse (persönlicher Strahlungsschaden).
    private const double AmbientInterval = 0.9;
    private const double AmbientLifetime = 1.4;
    private const double PulseLifetime = 1.1;
    private const float StartRadius = 0.6f;
    private const float AmbientRadius = 5.5f;
    private const float PulseRadius = 8.5f;
    private const float AmbientAlpha = 0.32f;
    private const float PulseAlpha = 1.0f;
    private const float RingHeight = -0.25f; // unter dem Rau-Netz-Boden, die Feld-Ringe sind hier sichtbar

    // Strahlungsraum-Rot, an die Radiation-Zonen-Füllung angelehnt. alpha 1: die Deckkraft
    // jedes Rings wird in Update einzeln gesetzt (tex*COLOR).
    private static readonly Godot.Color WaveColor = new(1.0f, 0.18f, 0.12f, 1f);

    private readonly MeshInstance3D[] _rings = new MeshInstance3D[Capacity];
    private readonly StandardMaterial3D[] _materials = new StandardMaterial3D[Capacity];
    private readonly double[] _ages = new double[Capacity];
    private readonly double[] _lifetimes = new double[Capacity];
    private readonly float[] _radii = new float[Capacity];
    private readonly float[] _alphas = new float[Capacity];
    private readonly bool[] _active = new bool[Capacity];

    private double _sinceAmbient = AmbientInterval; // so feuert die Welle frisch im Strahlungsraum sofort
    private ulong _lastPulses;
    private bool _pulsesKnown;
    private bool _built;
    public int ActiveCount { get; private set; }

    public override void _Ready() => EnsureBuilt();

    private void EnsureBuilt()
    {
        if (_built) return;
        _built = true;
        var texture = RingTexture();
        for (var i = 0; i < Capacity; i++)
        {
            // Each ring gets its own material so its alpha can fade independently.
            _materials[i] = new StandardMaterial3D
            {
                AlbedoTexture = texture,
                AlbedoColor = WaveColor,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                DisableFog = true,
            };
            _rings[i] = new MeshInstance3D
            {
                Name = $"RadiationWave{i}",
                Mesh = new PlaneMesh { Size = new Vector2(2f, 2f), SubdivideWidth = 0, SubdivideDepth = 0, Material = _materials[i] },
                Position = new Vector3(0f, RingHeight, 0f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Visible = false,
            };
            AddChild(_rings[i]);
        }
    }

    /// <summary>
    /// Lebensschleife: älter = größer + transparenter. Neue Wellen aus der Radiation-Zone
    /// (canMove == 0, <see cref="RadiationEnvironment.State.Hit"/> >= 50) und aus BESTÄTIGTEN
    /// <see cref="DamagePulse.CauseRadiation"/>-Pulsen (pulsesReceived-Zähler-Zuwachs).
    /// </summary>
    public void Update(double delta, bool inRadiation, ulong pulsesReceived)
    {
        EnsureBuilt();
        // The negated comparison also catches NaN, so NaN, zero or negative deltas never age rings
        // or advance the ambient timer.
        if (!(delta > 0d)) delta = 0d;

        // Puls-Zählerbasis: der Legacy-Flow lässt pulsesReceived von 0 an steigen (Mirror-Start),
        // die erste Beobachtung ist deshalb bewusst eine Basis ohne Puls-Welle. Ein FALLENDER
        // Zähler (Snapshot-/Debug-State-Übergang ohne Session-Reset) ist selbst ein Reset und
        // zählt nie als Puls.
        if (!_pulsesKnown)
        {
            _pulsesKnown = true;
            _lastPulses = pulsesReceived;
        }
        // A rise of any size emits a single ring. A rise outside radiation still moves the
        // baseline, so it cannot produce a ring later.
        if (pulsesReceived > _lastPulses)
        {
            _lastPulses = pulsesReceived;
            if (inRadiation) Emit(PulseRadius, PulseAlpha, PulseLifetime);
        }
        else if (pulsesReceived < _lastPulses)
        {
            _lastPulses = pulsesReceived;
        }

        if (inRadiation)
        {
            _sinceAmbient += delta;
            if (_sinceAmbient >= AmbientInterval)
            {
                // This resets to zero rather than subtracting the interval, so one long frame
                // emits one ring instead of a catch-up burst.
                _sinceAmbient = 0d;
                Emit(AmbientRadius, AmbientAlpha, AmbientLifetime);
            }
        }
        else
        {
            _sinceAmbient = AmbientInterval; // Strahlungsraum verlassen: frisch wieder sofort ein Ring
        }

        for (var i = 0; i < Capacity; i++)
        {
            if (!_active[i]) continue;
            _ages[i] += delta;
            // Example: an ambient ring at age 0.7 of 1.4 has progress 0.5 and eased 0.75. That
            // gives a radius of 0.6 + 4.9 * 0.75 = 4.275 and an alpha of 0.32 * 0.5 = 0.16.
            var progress = (float)(_ages[i] / _lifetimes[i]);
            if (progress >= 1f)
            {
                _active[i] = false;
                _rings[i].Visible = false;
                ActiveCount--;
                continue;
            }
            var eased = 1f - (1f - progress) * (1f - progress); // ease-out, wie die Puls-Ringe
            var radius = Godot.Mathf.Lerp(StartRadius, _radii[i], eased);
            // The plane is 2 units wide, so the scale equals its half-width in world units.
            _rings[i].Scale = new Vector3(radius, 1f, radius);
            var color = WaveColor;
            color.A = _alphas[i] * (1f - progress);
            _materials[i].AlbedoColor = color;
        }
    }

    /// <summary>Alle Wellen weg + Zählerbasis/Ambient-Timer neu — Session-/Karten-Reset.</summary>
    public void Clear()
    {
        for (var i = 0; i < Capacity; i++)
        {
            _active[i] = false;
            if (_rings[i] != null) _rings[i].Visible = false;
        }
        ActiveCount = 0;
        // The next Update takes a fresh counter baseline, so the first counter value after a reset
        // emits no pulse ring.
        _pulsesKnown = false;
        _sinceAmbient = AmbientInterval;
    }

    /// <summary>
    /// Picks the first free slot; when all four are busy, the ring with the largest age is
    /// overwritten instead. The loop never leaves slot at -1, because the first iteration either
    /// breaks on a free slot or records an age of at least 0.
    /// </summary>
    private void Emit(float radius, float alpha, double lifetime)
    {
        var slot = -1;
        var oldestAge = -1d;
        for (var i = 0; i < Capacity; i++)
        {
            if (!_active[i])
            {
                slot = i;
                break;
            }
            if (_ages[i] > oldestAge)
            {
                oldestAge = _ages[i];
                slot = i;
            }
        }
        // Only a free slot raises ActiveCount. Reusing an active ring keeps the count unchanged,
        // so it stays between 0 and Capacity.
        if (!_active[slot]) ActiveCount++;
        _active[slot] = true;
        _ages[slot] = 0d;
        _lifetimes[slot] = lifetime;
        _radii[slot] = radius;
        _alphas[slot] = alpha;
        // The reused ring starts at the smallest radius until the age loop sizes it.
        _rings[slot].Scale = new Vector3(StartRadius, 1f, StartRadius);
        _rings[slot].Visible = true;
    }

    private static Texture2D RingTexture()
    {
        // Radial fill from the centre to the right edge. The texture is transparent up to 0.74 of
        // the radius, fully opaque at 0.86, and fades out toward the edge.
        var gradient = new GradientTexture2D
        {
            Gradient = new Gradient
            {
                Offsets = new float[] { 0f, 0.74f, 0.86f, 0.93f, 1f },
                Colors = new[]
                {
                    new Godot.Color(1f, 1f, 1f, 0f),
                    new Godot.Color(1f, 1f, 1f, 0f),
                    new Godot.Color(1f, 1f, 1f, 1f),
                    new Godot.Color(1f, 1f, 1f, 0.25f),
                    new Godot.Color(1f, 1f, 1f, 0f),
                },
            },
            Width = 256,
            Height = 256,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1f, 0.5f),
        };
        return gradient;
    }
}
