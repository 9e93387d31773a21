/*
 * Builds drop meshes on the CPU and animates them on the GPU with one shader. The three shapes are
 * a framed crate, an octagonal cache with a tilted glowing ring, and a cluster of crystals.
 * CreateModelMesh picks the shape for a DropVisualKind, and each shape feeds boxes, frustums,
 * caps, shards and quads into a Builder. The Builder collects a position, normal, color and glow
 * value per vertex. ToMesh then packs them into one triangle surface with a fixed bounding box and
 * a ShaderMaterial whose spin and bob amounts differ per shape. Callers pass in the Shader from
 * CreateShader, so one Shader instance can back every material.
 */
namespace TorvaRia.Client.UI;

using Godot;
using Godot.Collections;

/// <summary>
/// Modelli procedurali dei drop: casse, cache e cluster di cristalli, con uno shader
/// unshaded condiviso che fa ruotare e oscillare ogni oggetto.
/// </summary>
internal static class DropModels
{
    // I vertici restano dentro l'inviluppo anche mentre lo shader ruota e fa oscillare
    // l'oggetto, così il frustum culling non lo scarta.
    private static readonly Aabb ModelBounds =
        new(new Vector3(-0.8f, -0.75f, -0.8f), new Vector3(1.6f, 1.6f, 1.6f));

    // UV.x trasporta la quota emissiva di ogni vertice: 0 il metallo che riceve
    // la luce direzionale, 1 il materiale che pulsa da solo. La fase di ogni istanza
    // deriva dalla sua posizione nel mondo.
    private const string ShaderCode = @"
shader_type spatial;
render_mode unshaded, cull_back;

uniform float spin_speed = 0.0;
uniform float bob_height = 0.06;

varying float shade;

void vertex() {
    vec3 origin = MODEL_MATRIX[3].xyz;
    float phase = fract(sin(dot(origin.xz, vec2(12.9898, 78.233))) * 43758.5453) * 6.28318;
    float angle = TIME * spin_speed + phase;
    float c = cos(angle);
    float s = sin(angle);
    VERTEX.xz = vec2(c * VERTEX.x + s * VERTEX.z, -s * VERTEX.x + c * VERTEX.z);
    vec3 normal = vec3(c * NORMAL.x + s * NORMAL.z, NORMAL.y, -s * NORMAL.x + c * NORMAL.z);
    VERTEX.y += sin(TIME * 1.8 + phase) * bob_height;
    vec3 world_normal = normalize((MODEL_MATRIX * vec4(normal, 0.0)).xyz);
    float lit = 0.4 + 0.6 * max(dot(world_normal, normalize(vec3(0.3, 1.0, 0.55))), 0.0);
    // UV.x è la quota emissiva: 0 metallo ombreggiato, 1 luce che pulsa.
    float glow = 0.82 + 0.18 * sin(TIME * 3.0 + phase);
    shade = mix(lit, glow, UV.x);
}

void fragment() {
    ALBEDO = COLOR.rgb * shade;
}
";

    public static Shader CreateShader()
    {
        // Each call compiles a new Shader object from the constant source.
        return new Shader { Code = ShaderCode };
    }

    public static ArrayMesh CreateModelMesh(DropVisualKind kind, Shader shader)
    {
        // VoidShards gets the crystal cluster, kinds that DropVisualPool.IsCache accepts get the
        // cache, and every other kind gets the crate.
        return kind == DropVisualKind.VoidShards ? CreateCrystalCluster(shader) :
            DropVisualPool.IsCache(kind) ? CreateCache(shader) : CreateCrate(shader);
    }

    private static ArrayMesh CreateCrate(Shader shader)
    {
        var builder = new Builder();
        var hull = new Color(0.30f, 0.34f, 0.40f);
        var frame = new Color(0.66f, 0.70f, 0.76f);
        var ore = new Color(1.0f, 0.70f, 0.22f);

        // The hull spans ±0.39. The frame parts below reach ±0.42, so the corner posts and rails
        // stand proud of the hull faces.
        builder.Box(new Vector3(-0.39f, -0.27f, -0.39f), new Vector3(0.39f, 0.27f, 0.39f), hull, 0f);
        // sx and sz take only -1 and +1, which places one post at each of the four vertical edges.
        for (int sx = -1; sx <= 1; sx += 2)
        {
            for (int sz = -1; sz <= 1; sz += 2)
            {
                builder.Box(
                    new Vector3(sx > 0 ? 0.335f : -0.42f, -0.30f, sz > 0 ? 0.335f : -0.42f),
                    new Vector3(sx > 0 ? 0.42f : -0.335f, 0.30f, sz > 0 ? 0.42f : -0.335f),
                    frame, 0f);
            }
        }
        // The lower rail runs from -0.30 to -0.215, flush with the posts' base. The upper rail
        // runs from 0.215 to 0.30, ending at the posts' top.
        foreach (float rail in new[] { -0.30f, 0.215f })
        {
            builder.Box(new Vector3(-0.42f, rail, -0.42f), new Vector3(0.42f, rail + 0.085f, -0.335f), frame, 0f);
            builder.Box(new Vector3(-0.42f, rail, 0.335f), new Vector3(0.42f, rail + 0.085f, 0.42f), frame, 0f);
            builder.Box(new Vector3(-0.42f, rail, -0.42f), new Vector3(-0.335f, rail + 0.085f, 0.42f), frame, 0f);
            builder.Box(new Vector3(0.335f, rail, -0.42f), new Vector3(0.42f, rail + 0.085f, 0.42f), frame, 0f);
        }
        // Glow 1 makes the shader use the pulsing term instead of directional light for the ore
        // parts.
        builder.Box(new Vector3(-0.10f, 0.27f, -0.10f), new Vector3(0.10f, 0.39f, 0.10f), ore, 1f);
        // The four side strips lie between 0.40 and 0.435, just outside the hull faces at ±0.39,
        // so they are drawn over the hull rather than inside it.
        builder.Box(new Vector3(-0.22f, -0.04f, 0.40f), new Vector3(0.22f, 0.04f, 0.435f), ore, 1f);
        builder.Box(new Vector3(-0.22f, -0.04f, -0.435f), new Vector3(0.22f, 0.04f, -0.40f), ore, 1f);
        builder.Box(new Vector3(0.40f, -0.04f, -0.22f), new Vector3(0.435f, 0.04f, 0.22f), ore, 1f);
        builder.Box(new Vector3(-0.435f, -0.04f, -0.22f), new Vector3(-0.40f, 0.04f, 0.22f), ore, 1f);
        // Spin is in radians per second of shader TIME, and bob is the vertical amplitude in mesh
        // units.
        return builder.ToMesh(Material(shader, 0.35f, 0.05f));
    }

    // Una base scura regge un cristallo centrale di Void e cinque esterni che alternano
    // l'azzurro al viola, tutti con l'apice chiaro.
    private static ArrayMesh CreateCrystalCluster(Shader shader)
    {
        var builder = new Builder();
        const int Facets = 6;
        var darkBase = new Color(0.24f, 0.21f, 0.30f);
        var darkMid = new Color(0.36f, 0.32f, 0.44f);
        // The hexagonal base widens from radius 0.30 to 0.36, narrows to 0.26 and is closed on
        // top. Phase 0.30 turns its facets away from the axes.
        builder.Frustum(Facets, 0.30f, -0.36f, 0.36f, -0.24f, darkBase, darkBase, 0f, 0.30f);
        builder.Frustum(Facets, 0.36f, -0.24f, 0.26f, -0.14f, darkMid, darkMid, 0f, 0.30f);
        builder.Cap(Facets, 0.26f, -0.14f, true, darkMid, 0f, 0.30f);

        var voidBase = new Color(0.32f, 0.10f, 0.58f);
        var voidMid = new Color(0.72f, 0.36f, 1.0f);
        var bluBase = new Color(0.08f, 0.32f, 0.62f);
        var bluMid = new Color(0.45f, 0.95f, 1.0f);
        var tip = new Color(0.86f, 0.98f, 1.0f);

        // The central shard rises from y -0.20 along (0.05, 1, 0), so it leans slightly toward +X.
        builder.Shard(new Vector3(0f, -0.20f, 0f), new Vector3(0.05f, 1.0f, 0f), 0.16f, 0.98f, voidBase, voidMid, tip);
        const int Outer = 5;
        for (int k = 0; k < Outer; k++)
        {
            // Five outer shards sit 72° apart starting at 0.4 rad. Even k (0, 2, 4) is blue and
            // odd k is violet.
            float angle = k * Mathf.Tau / Outer + 0.4f;
            var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            bool blue = (k & 1) == 0;
            float length = 0.55f + 0.12f * (k % 3);
            // Adding Vector3.Up to a horizontal offset of 0.55, 0.67 or 0.79 sets each shard's
            // lean. The shard lengths cycle 0.58, 0.74, 0.66, 0.58, 0.74, and the radius is 0.10
            // or 0.115.
            builder.Shard(direction * 0.16f + new Vector3(0f, -0.20f, 0f),
                direction * length + Vector3.Up,
                0.10f + 0.015f * (k % 2), 0.58f + 0.08f * ((k * 2) % 3),
                blue ? bluBase : voidBase, blue ? bluMid : voidMid, tip);
        }
        return builder.ToMesh(Material(shader, 0.6f, 0.09f));
    }

    private static ArrayMesh CreateCache(Shader shader)
    {
        var builder = new Builder();
        const int Sides = 8;
        var shell = new Color(0.18f, 0.30f, 0.32f);
        var bandFront = new Color(0.52f, 0.62f, 0.64f);
        var bandSide = new Color(0.30f, 0.44f, 0.46f);
        var green = new Color(0.80f, 1.0f, 0.62f);
        var core = new Color(0.45f, 1.0f, 0.35f);

        // Prisma ottagonale: fondo, guscio, nastro centrale e spalla fino alla faccia verde.
        builder.Cap(Sides, 0.28f, -0.30f, false, shell, 0f, Mathf.Pi / Sides);
        // A phase of π/8 turns the octagon by half a side, so the vertices sit at 22.5° steps and
        // flat faces look along ±X and ±Z.
        builder.Frustum(Sides, 0.28f, -0.30f, 0.46f, -0.12f, shell, shell, 0f, Mathf.Pi / Sides);
        builder.Frustum(Sides, 0.46f, -0.12f, 0.46f, 0.08f, bandFront, bandFront, 0f, Mathf.Pi / Sides);
        builder.Frustum(Sides, 0.46f, 0.08f, 0.28f, 0.24f, bandSide, bandSide, 0f, Mathf.Pi / Sides);
        builder.Cap(Sides, 0.28f, 0.24f, true, green, 1f, Mathf.Pi / Sides);

        // L'anello luminoso attorno al prisma è inclinato attorno all'asse X.
        const int Panels = 16;
        // The ring cross-section is a rectangle from radius 0.53 to 0.64 and from height -0.06 to
        // 0. Each of the 16 panels emits top, bottom, outer and inner quads. Every point and
        // normal is turned by the same 0.20 rad tilt, so the lighting follows the slant.
        var tilt = new Basis(Vector3.Right, 0.20f);
        for (int k = 0; k < Panels; k++)
        {
            float angle = k * Mathf.Tau / Panels;
            float next = (k + 1) * Mathf.Tau / Panels;
            Vector3 closeLower = tilt * Polar(0.53f, -0.06f, angle);
            Vector3 closeLowerNext = tilt * Polar(0.53f, -0.06f, next);
            Vector3 closeUpper = tilt * Polar(0.53f, 0f, angle);
            Vector3 closeUpperNext = tilt * Polar(0.53f, 0f, next);
            Vector3 farLower = tilt * Polar(0.64f, -0.06f, angle);
            Vector3 farLowerNext = tilt * Polar(0.64f, -0.06f, next);
            Vector3 farUpper = tilt * Polar(0.64f, 0f, angle);
            Vector3 farUpperNext = tilt * Polar(0.64f, 0f, next);
            // This outward normal at the panel's mid-angle orients the outer face and, negated,
            // the inner face.
            Vector3 normal = tilt * Polar(1.0f, 0f, (angle + next) * 0.5f);
            Vector3 up = tilt * Vector3.Up;

            builder.Quad(closeUpper, farUpper, farUpperNext, closeUpperNext, up, core, 1f);
            builder.Quad(closeLower, farLower, farLowerNext, closeLowerNext, -up, core, 1f);
            builder.Quad(farLower, farUpper, farUpperNext, farLowerNext, normal, core, 1f);
            builder.Quad(closeLower, closeUpper, closeUpperNext, closeLowerNext, -normal, core, 1f);
        }

        // With spin 0, each cache keeps a fixed yaw taken from its world-position phase while
        // still bobbing by 0.06.
        return builder.ToMesh(Material(shader, 0f, 0.06f));
    }

    /// <summary>
    /// Accumulates non-indexed triangles, appending every vertex with its own normal, color and
    /// glow. Faces therefore keep flat normals and hard color edges. The four lists grow together
    /// only through Add, so they stay equal in length.
    /// </summary>
    private sealed class Builder
    {
        private readonly System.Collections.Generic.List<Vector3> _vertices = new();
        private readonly System.Collections.Generic.List<Vector3> _normals = new();
        private readonly System.Collections.Generic.List<Color> _colors = new();
        private readonly System.Collections.Generic.List<Vector2> _glow = new();

        /// <summary>
        /// Corners may arrive in either order. The outward hint fixes the normal, and the swap
        /// below leaves the triangle wound clockwise as seen from outside. Godot treats that
        /// winding as the front face, which is the side cull_back keeps.
        /// </summary>
        public void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector3 outward, Color ca, Color cb, Color cc, float glow)
        {
            var face = (b - a).Cross(c - a);
            var normal = face.Normalized();
            // The hint only has to point into the right half-space. Shard, for example, passes a
            // mix of side and axis directions.
            if (normal.Dot(outward) < 0f)
            {
                normal = -normal;
            }
            if (face.Dot(normal) > 0f) // avvolgimento antiorario rispetto alla normale: scambiamo vertici e colori
            {
                (b, c) = (c, b);
                (cb, cc) = (cc, cb);
            }
            Add(a, normal, ca, glow);
            Add(b, normal, cb, glow);
            Add(c, normal, cc, glow);
        }

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward, Color color, float glow)
        { Quad(a, b, c, d, outward, color, color, color, color, glow); }

        /// <summary>
        /// Splits the quad into a-b-c and a-c-d, so corners must be listed in order around its
        /// edge, not crosswise.
        /// </summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward, Color ca, Color cb, Color cc, Color cd, float glow)
        {
            Triangle(a, b, c, outward, ca, cb, cc, glow);
            Triangle(a, c, d, outward, ca, cc, cd, glow);
        }

        public void Box(Vector3 min, Vector3 max, Color color, float glow)
        {
            // Corners a to d lie on the min.Z face and e to h on the max.Z face. That is why the
            // first quad gets Forward, which is -Z in Godot.
            Vector3 a = new(min.X, min.Y, min.Z), b = new(max.X, min.Y, min.Z), c = new(max.X, max.Y, min.Z), d = new(min.X, max.Y, min.Z);
            Vector3 e = new(min.X, min.Y, max.Z), f = new(max.X, min.Y, max.Z), g = new(max.X, max.Y, max.Z), h = new(min.X, max.Y, max.Z);
            Quad(a, b, c, d, Vector3.Forward, color, glow);
            Quad(e, f, g, h, Vector3.Back, color, glow);
            Quad(a, e, h, d, Vector3.Left, color, glow);
            Quad(b, f, g, c, Vector3.Right, color, glow);
            Quad(d, c, g, h, Vector3.Up, color, glow);
            Quad(a, b, f, e, Vector3.Down, color, glow);
        }

        /// <summary>
        /// Builds the side band between a ring of radius r0 at height y0 and a ring of radius r1 at
        /// height y1, colored c0 at the bottom and c1 at the top. The horizontal hint is enough,
        /// because Triangle derives the real slanted normal from the geometry.
        /// </summary>
        public void Frustum(int sides, float r0, float y0, float r1, float y1, Color c0, Color c1, float glow, float phase)
        {
            for (int i = 0; i < sides; i++)
            {
                float a0 = phase + i * Mathf.Tau / sides;
                float a1 = phase + (i + 1) * Mathf.Tau / sides;
                Vector3 outward = Polar(1.0f, 0f, (a0 + a1) * 0.5f);
                Quad(Polar(r0, y0, a0), Polar(r0, y0, a1), Polar(r1, y1, a1), Polar(r1, y1, a0),
                    outward, c0, c0, c1, c1, glow);
            }
        }

        /// <summary>
        /// Draws a triangle fan from the axis point, and up chooses which side faces out.
        /// </summary>
        public void Cap(int sides, float radius, float y, bool up, Color color, float glow, float phase)
        {
            Vector3 center = new(0f, y, 0f);
            for (int i = 0; i < sides; i++)
            {
                float a0 = phase + i * Mathf.Tau / sides;
                float a1 = phase + (i + 1) * Mathf.Tau / sides;
                Triangle(center, Polar(radius, y, a0), Polar(radius, y, a1), up ? Vector3.Up : Vector3.Down,
                    color, color, color, glow);
            }
        }

        // Prisma esagonale con punta: il colore sfuma dalla base a metà e poi verso l'apice.
        public void Shard(Vector3 basePoint, Vector3 axis, float radius, float length,
            Color baseColor, Color midColor, Color tipColor)
        {
            var direction = axis.Normalized();
            // The reference switches to Right when the axis is nearly vertical (|Y| ≥ 0.95), so
            // the cross product cannot vanish. The central shard's axis has Y ≈ 0.999, so it uses
            // Right.
            var reference = Mathf.Abs(direction.Y) < 0.95f ? Vector3.Up : Vector3.Right;
            var u = direction.Cross(reference).Normalized();
            var v = direction.Cross(u);
            // The prism body ends at 72% of the length with its radius shrunk to 92%. The rest is
            // a six-sided pyramid up to the tip.
            var mid = basePoint + direction * (length * 0.72f);
            var tip = basePoint + direction * length;
            const int Sides = 6;
            for (int i = 0; i < Sides; i++)
            {
                float a0 = i * Mathf.Tau / Sides;
                float a1 = (i + 1) * Mathf.Tau / Sides;
                var r0 = u * Mathf.Cos(a0) + v * Mathf.Sin(a0);
                var r1 = u * Mathf.Cos(a1) + v * Mathf.Sin(a1);
                Vector3 bl, bn, mn, mm, n;
                bl = basePoint + r0 * radius;
                bn = basePoint + r1 * radius;
                mn = mid + r1 * radius * 0.92f;
                mm = mid + r0 * radius * 0.92f;
                n = (r0 + r1).Normalized();
                // Glow 0.55 blends lit and pulsing shade for the crystals.
                Quad(bl, bn, mn, mm, n, baseColor, baseColor, midColor, midColor, 0.55f);
                // The hint is tipped toward the axis because the pyramid faces slope inward.
                Triangle(mm, mn, tip, n + direction * 0.5f, midColor, midColor, tipColor, 0.55f);
            }
        }

        // Colori per vertice nel canale COLOR e quota emissiva in UV.x: lo shader li legge
        // direttamente come ALBEDO = COLOR.rgb * shade.
        public ArrayMesh ToMesh(Material material)
        {
            var arrays = new Array();
            // The array needs one slot per ArrayType. Slots not filled below stay empty.
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = _vertices.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = _normals.ToArray();
            arrays[(int)Mesh.ArrayType.Color] = _colors.ToArray();
            arrays[(int)Mesh.ArrayType.TexUV] = _glow.ToArray();
            // The custom box spans -0.8 to 0.8 in X and Z and -0.75 to 0.85 in Y, and it replaces
            // the bounds Godot would compute from the vertices.
            var mesh = new ArrayMesh { CustomAabb = ModelBounds };
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            if (material is not null)
            {
                mesh.SurfaceSetMaterial(0, material);
            }
            return mesh;
        }

        private void Add(Vector3 vertex, Vector3 normal, Color color, float glow)
        {
            _vertices.Add(vertex);
            _normals.Add(normal);
            _colors.Add(color);
            // The shader reads only UV.x, so the y component is fixed at 0.
            _glow.Add(new Vector2(glow, 0f));
        }
    }

    private static Vector3 Polar(float radius, float y, float angle)
    {
        // The angle runs in the XZ plane from +X toward +Z, at height y.
        return new Vector3(radius * Mathf.Cos(angle), y, radius * Mathf.Sin(angle));
    }

    private static ShaderMaterial Material(Shader shader, float spin, float bob)
    {
        ShaderMaterial material = new() { Shader = shader };
        // These parameter names must match the uniform names in ShaderCode. Every call creates a
        // new material, so the values are per shape.
        material.SetShaderParameter("spin_speed", spin);
        material.SetShaderParameter("bob_height", bob);
        return material;
    }
}
