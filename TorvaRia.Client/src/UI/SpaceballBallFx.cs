/*
 * Drives two visual effects for a ball: Spin advances a roll angle and speed at most once per
 * process frame and returns a rotation vector with a slow wobble, while Burst places a spark spray
 * at a contact point. Spark nodes and materials are built lazily on the first accepted Burst into
 * a fixed ring of pooled bursts, which are reused in turn. Once a burst starts, _Process ages each
 * live burst and moves its sparks until the spark lifetime passes, then hides it, and turns
 * processing off when none remain. Clear hides everything and stops processing. Spark layouts come
 * from a small xorshift generator kept in the node's own state.
 */
using Godot;

namespace TorvaRia.Client.UI
{
    /// <summary>
    /// Rolling ball and spark bursts.
    ///
    /// The ball spins slowly while it is free, visibly accelerates when a ship
    /// blocks it, and bursts from the point of impact.
    /// </summary>
    internal sealed partial class SpaceballBallFx : Node3D
    {
        /// <summary>
        /// Speeds are in full turns per second, and Spin eases between these two targets.
        /// </summary>
        public const float IdleTurnsPerSecond = 0.45f;
        public const float PushedTurnsPerSecond = 1.8f;
        /// <summary>
        /// Turns per second gained or lost each second, so going from idle 0.45 to pushed 1.8 takes
        /// 1.35 / 3 = 0.45 s.
        /// </summary>
        private const float TurnAcceleration = 3f;
        /// <summary>
        /// Amplitude of the X wobble component that Spin returns.
        /// </summary>
        private const float Tilt = 0.16f;

        /// <summary>
        /// Pool size: a fifth Burst reuses the first slot, cutting that burst short if it is still
        /// playing.
        /// </summary>
        internal const int BurstCapacity = 4;
        internal const int SparksPerBurst = 10;
        /// <summary>
        /// Lifetime of a burst's sparks, while FlashSeconds is the shorter life of its central
        /// flash.
        /// </summary>
        private const float SparkSeconds = 0.42f;
        private const float FlashSeconds = 0.12f;
        /// <summary>
        /// Slots stay null until EnsureBuilt fills all of them at once.
        /// </summary>
        private readonly SparkBurst[] _bursts = new SparkBurst[BurstCapacity];
        /// <summary>
        /// Slot the next Burst overwrites, wrapping modulo BurstCapacity.
        /// </summary>
        private int _next;
        /// <summary>
        /// Advanced by Next on every random draw, so each spark layout depends on how many draws
        /// came before it.
        /// </summary>
        private uint _seed = 0x5BD1E995u;
        private bool _built;

        /// <summary>
        /// Roll angle in radians, kept in [0, Tau) by Spin.
        /// </summary>
        private float _angle;
        private float _turns = IdleTurnsPerSecond;
        /// <summary>
        /// Process frame of the last advance, starting at MaxValue so that it does not match the
        /// first frame Spin sees.
        /// </summary>
        private ulong _spunFrame = ulong.MaxValue;
        /// <summary>
        /// Roll time that drives the wobble; it only grows when Spin advances, so the wobble pauses
        /// with the roll.
        /// </summary>
        private double _time;

        /// <summary>
        /// Angular speed for tests and effect callers.
        /// </summary>
        internal float TurnsPerSecond => _turns;

        /// <summary>Number of visible bursts, for tests and diagnostics.</summary>
        public int ActiveBursts
        {
            // Counts slots that are built and younger than SparkSeconds, and is 0 before
            // EnsureBuilt runs.
            get
            {
                int active = 0;
                foreach (var burst in _bursts)
                    if (burst != null && burst.Age < SparkSeconds) active++;
                return active;
            }
        }

        public override void _Ready()
        {
            Name = nameof(SpaceballBallFx);
            // Processing starts off: Burst turns it on, and _Process turns it off again once no
            // burst is alive.
            SetProcess(false);
        }

        /// <summary>
        /// Advances the roll once and returns a rotation. Callers may invoke
        /// it many times in one rendered frame.
        /// </summary>
        public Vector3 Spin(double delta, bool pushed)
        {
            // Only the first call in a process frame advances state, and later calls just return
            // the same rotation. Deltas that are zero, negative or one second or more are also
            // ignored, so a hitch cannot jump the angle.
            ulong frame = Engine.GetProcessFrames();
            if (frame != _spunFrame && delta > 0 && delta < 1)
            {
                _spunFrame = frame;
                float target = pushed ? PushedTurnsPerSecond : IdleTurnsPerSecond;
                // For example, from idle at delta 0.016 the speed rises by 0.048 to 0.498 turns
                // per second.
                _turns = Mathf.MoveToward(_turns, target, TurnAcceleration * (float)delta);
                // Turns times Tau gives radians per second, and PosMod wraps the sum into [0,
                // Tau).
                _angle = Mathf.PosMod(_angle + _turns * Mathf.Tau * (float)delta, Mathf.Tau);
                _time += delta;
            }
            // The X and Z wobble share one phase but use sine and cosine, so the tilt traces an
            // ellipse with amplitudes 0.16 and 0.096.
            float wobble = Mathf.Sin((float)_time * 1.3f);
            return new Vector3(Tilt * wobble, _angle, 0.096f * Mathf.Cos((float)_time * 1.3f));
        }

        /// <summary>
        /// Starts a bright spark burst at the contact point. Returns false when
        /// the effect node is outside the scene, off-camera, or has no radius.
        /// </summary>
        public bool Burst(Vector3 centre, Vector3 from, float radius)
        {
            // Rejects NaN, infinite, zero and negative radii before any node is built.
            if (!IsInsideTree() || !float.IsFinite(radius) || radius <= 0f) return false;
            var camera = GetViewport()?.GetCamera3D();
            // With no camera the frustum test is skipped and the burst goes ahead.
            if (camera != null && !camera.IsPositionInFrustum(centre)) return false;
            EnsureBuilt();
            // Takes the next ring slot whether or not it is still playing.
            var burst = _bursts[_next];
            _next = (_next + 1) % BurstCapacity;
            // Outward is the contact offset flattened onto the horizontal plane; if from lies
            // almost straight above or below centre (squared length 0.0001 or less), two random
            // draws build a horizontal direction instead.
            var outward = new Vector3(from.X - centre.X, 0f, from.Z - centre.Z);
            outward = outward.LengthSquared() > 0.0001f ? outward.Normalized()
                : new Vector3(Mathf.Cos(Random01() * Mathf.Tau), 0f, Mathf.Sin(Random01() * Mathf.Tau));
            // Horizontal perpendicular to outward, used to skew every spark toward the same side.
            var side = new Vector3(outward.Z, 0f, -outward.X);
            // Radius 2 gives 0.44, while radius 0.5 clamps to 0.2 and radius 5 clamps to 0.9.
            burst.Size = Mathf.Clamp(radius * 0.22f, 0.2f, 0.9f);
            // The root sits 0.72 radii out toward the contact and 0.15 radii up, and sparks move
            // relative to it.
            burst.Root.Position = centre + outward * radius * 0.72f + Vector3.Up * radius * 0.15f;
            // A wide arc around the ship's normal reads as a spray rather than
            // drawing a thin needle back through the sphere.
            for (int i = 0; i < SparksPerBurst; i++)
            {
                // Spread of plus or minus 65 degrees around outward.
                float azimuth = (Random01() - 0.5f) * Mathf.DegToRad(130f);
                var direction = outward.Rotated(Vector3.Up, azimuth) + side * (0.35f + Random01() * 0.6f);
                // With radius 1 this gives 4 to 8.5 units per second along the direction, plus 0.3
                // to 1.5 upward.
                float speed = radius * (4f + Random01() * 4.5f);
                burst.Velocities[i] = direction.Normalized() * speed
                    + Vector3.Up * radius * (0.3f + Random01() * 1.2f);
                burst.Heads[i].Position = Vector3.Zero;
                burst.Tails[i].Position = Vector3.Zero;
            }
            // Age 0 marks the slot live for ActiveBursts and _Process.
            burst.Age = 0;
            burst.Root.Visible = true;
            // A zero-delta Advance sets scale, colour and flash without moving any spark, so the
            // first drawn frame is already posed.
            Advance(burst, 0);
            SetProcess(true);
            return true;
        }

        public override void _Process(double delta)
        {
            bool anyActive = false;
            foreach (var burst in _bursts)
            {
                // Skips unbuilt and expired slots, including those that Clear marked with
                // MaxValue.
                if (burst == null || burst.Age >= SparkSeconds) continue;
                burst.Age += delta;
                if (burst.Age >= SparkSeconds)
                {
                    // A burst that expires this frame is hidden and does not keep processing on.
                    burst.Root.Visible = false;
                    continue;
                }
                Advance(burst, delta);
                anyActive = true;
            }
            if (!anyActive) SetProcess(false);
        }

        public void Clear()
        {
            foreach (var burst in _bursts)
            {
                if (burst == null) continue;
                // MaxValue marks the slot expired for ActiveBursts and _Process.
                burst.Age = double.MaxValue;
                burst.Root.Visible = false;
            }
            SetProcess(false);
        }

        private void EnsureBuilt()
        {
            // Builds every slot once, on the first Burst that passes its checks.
            if (_built) return;
            _built = true;
            // One unit quad is shared by every part, and Scale sets each part's size.
            var quad = new QuadMesh { Size = Vector2.One };
            var glow = ShipExplosionEffect.GlowTexture();
            for (int b = 0; b < BurstCapacity; b++)
            {
                var burst = new SparkBurst
                {
                    Root = new Node3D { Name = $"SparkBurst{b}", Visible = false },
                };
                AddChild(burst.Root);
                // Each burst gets its own three materials because Advance recolours them
                // separately for each burst.
                burst.HeadMaterial = Additive(glow);
                burst.TailMaterial = Additive(glow);
                burst.FlashMaterial = Additive(glow);
                burst.Flash = Part(burst.Root, "Flash", quad, burst.FlashMaterial);
                for (int i = 0; i < SparksPerBurst; i++)
                {
                    burst.Heads[i] = Part(burst.Root, $"Spark{i}", quad, burst.HeadMaterial);
                    burst.Tails[i] = Part(burst.Root, $"Trail{i}", quad, burst.TailMaterial);
                }
                _bursts[b] = burst;
            }
        }

        /// <summary>
        /// Moves one burst's sparks on by delta and poses its flash, heads and trails for the
        /// burst's age: sparks slow down, cool from white-hot to orange and fade out.
        /// </summary>
        private static void Advance(SparkBurst burst, double delta)
        {
            // t is the normalised age from 0 to 1, and it drives shrinking, cooling and fading.
            float t = Mathf.Clamp((float)(burst.Age / SparkSeconds), 0f, 1f);
            float step = (float)delta;
            // Drag halves the speed about every 0.2 s.
            float drag = Mathf.Exp(-3.5f * step);
            for (int i = 0; i < SparksPerBurst; i++)
            {
                // At 60 frames per second drag is about exp(-0.058), or 0.943, per frame.
                burst.Velocities[i] *= drag;
                var head = burst.Heads[i].Position + burst.Velocities[i] * step;
                burst.Heads[i].Position = head;
                // The trail sits a short way back along the flight, so the pair reads as a streak.
                burst.Tails[i].Position = head - burst.Velocities[i] * 0.035f;
                // Heads shrink to 40% of the burst size by expiry, and tails stay at 60% of the
                // head's size.
                burst.Heads[i].Scale = Vector3.One * burst.Size * (1f - 0.6f * t);
                burst.Tails[i].Scale = Vector3.One * burst.Size * 0.6f * (1f - 0.6f * t);
            }
            Color spark = SparkHot.Lerp(SparkCool, t);
            burst.HeadMaterial.AlbedoColor = new Color(spark.R, spark.G, spark.B, 1f - t);
            // Tails keep the cool colour throughout and fade from 0.6 alpha.
            burst.TailMaterial.AlbedoColor = new Color(SparkCool.R, SparkCool.G, SparkCool.B, 0.6f * (1f - t));

            // The flash runs on its own 0.12 s clock, growing from 2 to 4 burst sizes while it
            // fades, and then hides.
            float flashT = Mathf.Clamp((float)(burst.Age / FlashSeconds), 0f, 1f);
            burst.Flash.Visible = flashT < 1f;
            burst.Flash.Scale = Vector3.One * burst.Size * (2f + 2f * flashT);
            burst.FlashMaterial.AlbedoColor = new Color(SparkHot.R, SparkHot.G, SparkHot.B, 1f - flashT);
        }

        private static readonly Color SparkHot = new Color(1f, 0.95f, 0.75f, 1f);
        private static readonly Color SparkCool = new Color(1f, 0.55f, 0.18f, 1f);

        /// <summary>
        /// Unshaded additive billboards face the camera and brighten what lies behind them, with
        /// AlbedoColor alpha setting their strength.
        /// </summary>
        private static StandardMaterial3D Additive(Texture2D texture) =>
            new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                DisableFog = true,
                AlbedoTexture = texture,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
                BillboardKeepScale = true,
            };

        private static MeshInstance3D Part(Node3D parent, string name, Mesh mesh, Material material)
        {
            var part = new MeshInstance3D
            {
                Name = name,
                Mesh = mesh,
                MaterialOverride = material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            parent.AddChild(part);
            return part;
        }

        /// <summary>
        /// Xorshift with shifts 13, 17 and 5 over 32 bits, and each call updates _seed.
        /// </summary>
        private uint Next()
        {
            _seed ^= _seed << 13;
            _seed ^= _seed >> 17;
            _seed ^= _seed << 5;
            return _seed;
        }

        /// <summary>
        /// The low 16 bits are scaled to [0, 1], inclusive at both ends.
        /// </summary>
        private float Random01() => (Next() & 0xffff) / 65535f;

        /// <summary>
        /// Pool entry whose Age starts at MaxValue, so an unused slot counts as expired.
        /// </summary>
        private sealed class SparkBurst
        {
            public Node3D Root;
            public StandardMaterial3D HeadMaterial;
            public StandardMaterial3D TailMaterial;
            public MeshInstance3D Flash;
            public StandardMaterial3D FlashMaterial;
            public float Size;
            public readonly MeshInstance3D[] Heads = new MeshInstance3D[SparksPerBurst];
            public readonly MeshInstance3D[] Tails = new MeshInstance3D[SparksPerBurst];
            public readonly Vector3[] Velocities = new Vector3[SparksPerBurst];
            public double Age = double.MaxValue;
        }
    }
}
