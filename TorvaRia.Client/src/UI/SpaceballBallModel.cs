using Godot;
using System.Collections.Generic;

namespace TorvaRia.Client.UI;

/// <summary>
/// Fallback ball for the arena, built in code when no ball model is on disk: a round hull, an
/// equatorial band with polar caps and posts, four claws, and a glow layer whose color shows the
/// pushing faction.
/// </summary>
internal static class SpaceballBallModel
{
    /// <summary>
    /// Surface the glow material rides — the last of the four surfaces committed in <see cref="Build"/>.
    /// </summary>
    public const int GlowSurface = 3;

    /// <summary>How many claws the orb carries.</summary>
    public const int ClawCount = 4;

    /// <summary>Radius of the hull sphere.</summary>
    public const float CoreRadius = 0.7f;

    /// <summary>Outer radius of the equatorial band.</summary>
    public const float BandRadius = 0.82f;

    /// <summary>Distance from the center where a claw starts.</summary>
    private const float ClawBase = 0.74f;
    /// <summary>How far a claw reaches past its base at the tip.</summary>
    private const float ClawReach = 0.4f;
    /// <summary>Sideways hook of a claw at the tip.</summary>
    private const float ClawHook = 0.34f;
    private const int ClawSegments = 9;
    private const int ClawSides = 6;

    /// <summary>Dark steel hull.</summary>
    private static readonly Color HullColor = new(0.16f, 0.18f, 0.21f);
    /// <summary>Light grey armor: band, caps and posts.</summary>
    private static readonly Color ArmorColor = new(0.56f, 0.59f, 0.64f);
    /// <summary>Light metal claws.</summary>
    private static readonly Color ClawColor = new(0.62f, 0.64f, 0.69f);
    /// <summary>Pale blue-white glow of the unpushed ball.</summary>
    private static readonly Color IdleGlow = new(0.92f, 0.94f, 1.0f);

    /// <summary>
    /// Commit order below fixes the surface indices: hull 0, armor 1, claws 2, glow 3. GlowSurface
    /// must stay equal to the glow's position in that order, or the faction color lands on the
    /// wrong surface.
    /// </summary>
    public static ArrayMesh Build()
    {
        // Each part gathers any number of pieces and becomes exactly one surface, so adding a
        // piece never adds a surface.
        var hull = new Part();
        var armor = new Part();
        var claws = new Part();
        var glow = new Part();

        hull.Append(new SphereMesh { Radius = CoreRadius, Height = CoreRadius * 2f, RadialSegments = 28, Rings = 14 },
            Transform3D.Identity);

        // Equatorial band, flattened into a disc-shaped ring around the sphere.
        armor.Append(new TorusMesh { InnerRadius = 0.6f, OuterRadius = BandRadius, Rings = 40, RingSegments = 10 },
            new Transform3D(Basis.FromScale(new Vector3(1f, 0.55f, 1f)), Vector3.Zero));

        // Glow ring hugging the sphere just above the band.
        glow.Append(new TorusMesh { InnerRadius = CoreRadius, OuterRadius = 0.76f, Rings = 40, RingSegments = 6 },
            new Transform3D(Basis.FromScale(new Vector3(1f, 0.6f, 1f)), new Vector3(0f, 0.08f, 0f)));

        // Polar caps: a flattened ring at each pole with a glowing knob in its middle.
        var knobMesh = new SphereMesh { Radius = 0.19f, Height = 0.38f, RadialSegments = 16, Rings = 8 };
        // The sign only picks the pole: +1 puts the cap and knob at y = 0.6, -1 at y = -0.6.
        foreach (float longitudeSign in new[] { 1f, -1f })
        {
            armor.Append(new TorusMesh { InnerRadius = 0.17f, OuterRadius = 0.33f, Rings = 24, RingSegments = 8 },
                new Transform3D(Basis.FromScale(new Vector3(1f, 0.7f, 1f)),
                    new Vector3(0f, longitudeSign * 0.6f, 0f)));
            glow.Append(knobMesh,
                new Transform3D(Basis.Identity, new Vector3(0f, longitudeSign * 0.6f, 0f)));
        }

        // Posts laid flat on the sphere, above and below the band, between the claws.
        var postMesh = new BoxMesh { Size = new Vector3(0.3f, 0.07f, 0.26f) };
        for (int post = 0; post < 4; post++)
        {
            // The half step puts the posts between the claws: claws sit at 0°, 90°, 180° and 270°,
            // and post 0 sits at Tau × 0.5 / 4 = 45°.
            float longitude = Mathf.Tau * (post + 0.5f) / 4f;
            foreach (float tilt in new[] { 0.62f, -0.62f })
            {
                // Same longitude convention as ClawPoint (cos, -sin), raised by a tilt of 0.62 rad
                // above and below the equator.
                Vector3 normal = new Vector3(
                    Mathf.Cos(tilt) * Mathf.Cos(longitude),
                    Mathf.Sin(tilt),
                    -Mathf.Cos(tilt) * Mathf.Sin(longitude)).Normalized();
                // At 0.74 - 0.03 = 0.71, just outside the 0.7 hull, so the box's thin Y side rests
                // on the surface.
                armor.Append(postMesh,
                    new Transform3D(Facing(normal, longitude), normal * (ClawBase - 0.03f)));
            }
        }

        // Claws around the equator, each with a ball at its base and a glowing bead at its tip.
        var ballMesh = new SphereMesh { Radius = 0.13f, Height = 0.26f, RadialSegments = 12, Rings = 6 };
        var ballGlowMesh = new SphereMesh { Radius = 0.06f, Height = 0.12f, RadialSegments = 8, Rings = 4 };
        const int ballCount = ClawCount;
        for (int ball = 0; ball < ballCount; ball++)
        {
            float longitude = Mathf.Tau * ball / ballCount;
            AppendClaw(claws, longitude, out Vector3 tipPoint);
            // At t = 0 there is no hook or lift, so the base ball sits on the equator 0.74 from
            // the center.
            Vector3 leanedPoint = ClawPoint(longitude, 0f);
            claws.Append(ballMesh, new Transform3D(Basis.Identity, leanedPoint));
            glow.Append(ballGlowMesh, new Transform3D(Basis.Identity, tipPoint));
        }

        // The claws are drawn double-sided.
        var mesh = new ArrayMesh();
        // Do not reorder these commits; each one appends the next surface index.
        hull.Commit(mesh, Matte(HullColor));
        armor.Commit(mesh, Matte(ArmorColor));
        var clawMaterial = Matte(ClawColor);
        clawMaterial.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        claws.Commit(mesh, clawMaterial);
        glow.Commit(mesh, GlowMaterial(IdleGlow));
        return mesh;
    }

    /// <summary>Unshaded, fog-free color, so the glow reads the same anywhere in the arena.</summary>
    public static StandardMaterial3D GlowMaterial(Color color) => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        AlbedoColor = color,
        DisableFog = true,
    };

    /// <summary>Matte painted panels in the arena's house style.</summary>
    private static StandardMaterial3D Matte(Color color)
    {
        // Roughness is assigned after MakeMatte so this value is the one the material keeps.
        var material = new StandardMaterial3D { AlbedoColor = color };
        WorldLighting.MakeMatte(material);
        material.Roughness = 0.75f;
        return material;
    }

    /// <summary>
    /// Basis whose Y axis is the surface normal, turned to follow the given longitude, so a post
    /// lies flat on the sphere.
    /// </summary>
    private static Basis Facing(Vector3 normal, float longitude)
    {
        // Direction of increasing longitude along the equator, the derivative of the (cos, 0,
        // -sin) ray.
        var tangent = new Vector3(-Mathf.Sin(longitude), 0f, -Mathf.Cos(longitude));
        Vector3 x = tangent.Cross(normal).Normalized();
        // Crossing twice with the normal gives an orthogonal frame with Y exactly on the normal,
        // so the box's 0.07 side is its thickness off the sphere.
        Vector3 z = x.Cross(normal).Normalized();
        return new Basis(x, normal, z);
    }

    /// <summary>
    /// Point on a claw's center line at <paramref name="t"/>, from base (0) to tip (1): out from the
    /// equator, hooking sideways and arching up a little on the way.
    /// </summary>
    private static Vector3 ClawPoint(float longitude, float t)
    {
        // Same longitude convention as the posts, so claws and posts stay interleaved.
        var ray = new Vector3(Mathf.Cos(longitude), 0f, -Mathf.Sin(longitude));
        var sideways = new Vector3(ray.Z, 0f, -ray.X); // ray rotated -90 degrees in XZ
        // Worked points: t = 0 gives 0.74 out, no hook or lift. t = 0.5 gives 0.94 out, 0.085
        // sideways and 0.085 up. t = 1 gives 1.14 out, 0.34 sideways and 0.03 down.
        return ray * (ClawBase + ClawReach * t) + sideways * (ClawHook * t * t)
            + Vector3.Up * (0.1f * Mathf.Sin(Mathf.Pi * t) - 0.03f * t);
    }

    /// <summary>
    /// Claw as rings of <see cref="ClawSides"/> vertices, wide at the sphere and narrowing to a
    /// single tip vertex. Each ring's frame keeps one axis as close to vertical as the claw allows.
    /// </summary>
    private static void AppendClaw(Part part, float longitude, out Vector3 tipPoint)
    {
        // The part may already hold earlier claws, so every index below is offset by the vertices
        // already present.
        int baseIndex = part.Vertices.Count;
        // The loop is inclusive, so there are ClawSegments + 1 = 10 rings from t = 0 to t = 1 in
        // steps of 1/9, and 10 × 6 + 1 = 61 vertices per claw.
        for (int ring = 0; ring <= ClawSegments; ring++)
        {
            float t = ring / (float)ClawSegments;
            var center = ClawPoint(longitude, t);
            // Central difference, clamped to [0, 1] so the end rings take a one-sided slope.
            Vector3 tangent = (ClawPoint(longitude, Mathf.Min(1f, t + 0.05f))
                               - ClawPoint(longitude, Mathf.Max(0f, t - 0.05f))).Normalized();
            // Removes the tangent's share of Up. The claw rises at most 0.1π - 0.03 ≈ 0.28 per
            // unit t while moving at least 0.4 outward, so the tangent is never vertical and this
            // never collapses to zero.
            Vector3 reference = Vector3.Up - tangent * Vector3.Up.Dot(tangent);
            Vector3 frameX = reference.Normalized();                    // vertical
            Vector3 frameY = tangent.Cross(frameX).Normalized();       // horizontal
            // Narrowing toward the tip.
            float radius = 0.14f * Mathf.Pow(1f - t, 0.75f) + 0.015f;
            for (int side = 0; side < ClawSides; side++)
            {
                float angle = Mathf.Tau * side / ClawSides;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                // Flattened hexagon: the vertical axis is squashed to 55%.
                part.Vertices.Add(center + frameY * (cos * radius) + frameX * (sin * radius * 0.55f));
                // Ellipse normal: with half-axes r and 0.55r, the gradient is proportional to
                // (cos, sin / 0.55). Using the circle's (cos, sin) would tilt the shading on the
                // flattened sides.
                part.Normals.Add((frameY * cos + frameX * (sin / 0.55f)).Normalized());
            }
            if (ring > 0)
            {
                // Start indices of the previous and current ring.
                int prev = baseIndex + (ring - 1) * ClawSides;
                int cur = baseIndex + ring * ClawSides;
                for (int side = 0; side < ClawSides; side++)
                {
                    int a = prev + side;
                    // The modulo wraps the last side back to side 0 to close the tube.
                    int b = prev + (side + 1) % ClawSides;
                    int c = cur + side;
                    int d = cur + (side + 1) % ClawSides;
                    // Two triangles per quad. Keep the winding (a, c, b) and (b, c, d) consistent
                    // with the tip fan below.
                    part.Indices.Add(a); part.Indices.Add(c); part.Indices.Add(b);
                    part.Indices.Add(b); part.Indices.Add(c); part.Indices.Add(d);
                }
            }
        }

        // The last ring also sits at t = 1, so the tip vertex is its center and the fan closes the
        // end as a small cap.
        tipPoint = ClawPoint(longitude, 1f);
        int tipIndex = part.Vertices.Count;
        part.Vertices.Add(tipPoint);
        // The tip normal points along the claw's final direction.
        part.Normals.Add((tipPoint - ClawPoint(longitude, 0.95f)).Normalized());
        // Start of ring ClawSegments, the last ring: baseIndex + 9 × 6.
        int lastRing = baseIndex + ClawSegments * ClawSides;
        for (int side = 0; side < ClawSides; side++)
        {
            part.Indices.Add(lastRing + side);
            part.Indices.Add(tipIndex);
            part.Indices.Add(lastRing + (side + 1) % ClawSides);
        }
    }

    /// <summary>
    /// Growing vertex/index soup: each appended mesh is baked under its transform, and the whole
    /// part becomes one surface on commit.
    /// </summary>
    private sealed class Part
    {
        public readonly List<Vector3> Vertices = new();
        public readonly List<Vector3> Normals = new();
        public readonly List<int> Indices = new();

        /// <summary>
        /// The source indices are shifted by the vertex count before this call so they point at
        /// this mesh's vertices.
        /// </summary>
        public void Append(PrimitiveMesh mesh, Transform3D transform)
        {
            var parts = mesh.GetMeshArrays();
            var vertices = parts[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            var normals = parts[(int)Mesh.ArrayType.Normal].AsVector3Array();
            var indices = parts[(int)Mesh.ArrayType.Index].AsInt32Array();

            int offset = Vertices.Count;
            // Normals need the inverse-transpose. Under non-uniform scale, like the band's 0.55 in
            // Y, the plain basis would bend them away from the surface, and the result needs
            // renormalizing afterward.
            var normalTransform = transform.Basis.Inverse().Transposed();
            for (int i = 0; i < vertices.Length; i++)
            {
                Vertices.Add(transform * vertices[i]);
                Normals.Add((normalTransform * normals[i]).Normalized());
            }
            foreach (int index in indices)
                Indices.Add(offset + index);
        }

        public void Commit(ArrayMesh mesh, Material material)
        {
            var arrays = new Godot.Collections.Array();
            // Sized to ArrayType.Max so every slot exists; the slots left unset stay null.
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = Vertices.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = Normals.ToArray();
            arrays[(int)Mesh.ArrayType.Index] = Indices.ToArray();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            // The surface just added is the last one, at index count - 1.
            mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, material);
        }
    }
}
