using System;
using System.Collections.Generic;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>One exhaust nozzle: its model-local position and radius.</summary>
internal readonly record struct EngineNozzle(Vector3 Position, float Radius);

/// <summary>
/// One ship's exhaust: the aft direction in model-local space and the nozzles placed along it.
/// </summary>
internal sealed class ShipExhaust {
    /// <summary>
    /// The nozzle array is stored as given, so callers must not change it after construction; the
    /// static formations rely on that.
    /// </summary>
    private ShipExhaust(Vector3 direction, params EngineNozzle[] nozzles) {
        this.Direction = direction;
        this.Nozzles = nozzles;
    }

    // Generic single-nozzle fallback geometry.
    public static readonly ShipExhaust Placeholder = new ShipExhaust(
        Vector3.Back,
        new EngineNozzle(new Vector3(0f, -.08f, .8f), .08f));

    // Nozzle formations per ship type, in model-local space.
    private static readonly Dictionary<ShipType, ShipExhaust> Rows = new() {
        // Dart: one centred nozzle with two smaller side nozzles, aimed along the Dart model's rear.
        // Raptor: one nozzle pair.
        [ShipType.Dart] = new ShipExhaust(Rear("Ships/Dart/Dart.glb"),
            new EngineNozzle(new Vector3(0f, .177f, -.44f), .045f),
            new EngineNozzle(new Vector3(-.27f, .167f, -.37f), .035f),
            new EngineNozzle(new Vector3(.27f, .167f, -.37f), .035f)),
        [ShipType.Raptor] = Tail(new[] { Pair(0.96f, 0.10f, 0.23f, 0.085f) }),

        [ShipType.Titan] = Tail(new[] { Pair(0.8f, -0.057f, .053f, .047f), Pair(0.8f, -0.07f, 0.147f, .04f) }),

        // Titan Prime: one aft nozzle pair.
        [ShipType.TitanPrime] = Tail(new[] { Pair(0.968f, -0.024f, 0.166f, 0.083f) }),

        // Prospector and Lancer: two nozzle pairs each.
        [ShipType.Prospector] = Tail(new[] { Pair(1, 0.02f, .29f, .045f), Pair(.92f, -.15f, .27f, .045f) }),
        [ShipType.Lancer] = Tail(
            new[] { Pair(.96f, .09f, 0.171f, 0.085f), Pair(.956f, -.126f, .165f, .075f) }),

        // Warden: one nozzle pair with a centred third nozzle. Strider: one nozzle pair.
        [ShipType.Warden] = Tail(new[] { Pair(.977f, -.02f, .253f, .078f), new[] { new EngineNozzle(new Vector3(.977f, -.02f, 0), .078f) } }),
        [ShipType.Strider] = Tail(new[] { Pair(.96f, -.124f, .24f, .064f) }),

        [ShipType.Seraph] = Tail(new[] { Pair(.957f, .16f, .056f, .04f) }),
        [ShipType.Phantom] = Tail(new[] { Pair(0.999f, -0.045f, .117f, 0.094f) }),
        [ShipType.Bastion] = Tail(new[] { Pair(.955f, .032f, 0.182f, .087f) }),
        [ShipType.Mirage] = Tail(new[] { Pair(.95f, -.038f, 0.263f, .046f) }),
        [ShipType.Manticore] = Tail(new[] { Pair(.903f, -.232f, 0.265f, .066f) }),
        [ShipType.Nemesis] = Tail(new[] { Pair(.916f, .014f, .084f, .047f), Pair(.842f, -.102f, 0.345f, 0.093f) }),
        [ShipType.ValkyriePrime] = Tail(new[] { Pair(0.999f, .057f, 0.193f, 0.093f) }),
        [ShipType.ColossusPrime] = Tail(new[] { Pair(.943f, .055f, 0.161f, .064f), Pair(.922f, -.069f, 0.319f, .048f) }),

        // Vindicator: two nozzle pairs with a centred nozzle. Valkyrie: one broad nozzle pair.
        [ShipType.Vindicator] = Tail(new[] { Pair(1, -.015f, .19f, .064f), Pair(1, -.142f, .209f, .066f), new[] { new EngineNozzle(new Vector3(1, -.015f, 0), .073f) } }),
        [ShipType.Valkyrie] = Tail(new[] { Pair(0.967f, .01f, .171f, .083f) }),
    };

    /// <summary>Gets every configured nozzle in model-local thrust order.</summary>
    public IReadOnlyList<EngineNozzle> Nozzles { get; }

    /// <summary>Gets the model-local aft direction of the exhaust.</summary>
    public Vector3 Direction { get; }

    /// <summary>Resolves a type's formation, or null when no plume is authored.</summary>
    public static ShipExhaust? For(ShipType type)
        => Rows.TryGetValue(type, out var shape) ? shape : null;

    /// <summary>
    /// Positions one centred rear nozzle on the tail of a model-local bounding box along the given
    /// direction. The radius is a quarter of the box's vertical extent, floored at 0.05 so a thin box
    /// still reads as an aperture.
    /// </summary>
    public static ShipExhaust AtTail(Aabb box, Vector3 direction) {
        var center = box.GetCenter();
        // Half-extents measure from the box centre to the faces, so center + direction * tailHalf
        // lands on the aft face itself.
        var half = box.Size * 0.5f;
        // Only the X and Z parts of the direction pick the half-extent, so a vertical component
        // never pushes the nozzle off the tail. Example: size (2, 0.4, 4) and direction (1, 0, 0)
        // give half (1, 0.2, 2), tailHalf 1 and a radius of max(0.05, 0.1) = 0.1.
        var tailHalf = MathF.Abs(direction.X) * half.X + MathF.Abs(direction.Z) * half.Z;
        return new ShipExhaust(
            direction,
            new EngineNozzle(center + direction * tailHalf, Math.Max(0.05f, half.Y * 0.5f)));
    }

    /// <summary>Returns the model-local aft direction after the catalog template's render yaw.</summary>
    public static Vector3 Rear(string modelPath)
        => new Basis(Vector3.Up, -ModelCatalog.YawCorrection(modelPath)) * Vector3.Right;

    /// <summary>Builds a rear thruster group from ordered nozzle values.</summary>
    private static ShipExhaust Tail(params EngineNozzle[][] groups) {
        var nozzles = new List<EngineNozzle>();
        // Groups are flattened in the order given, and each Pair emits its -Z nozzle before its +Z
        // one, which fixes the thrust order seen in Nozzles.
        foreach (var group in groups) {
            nozzles.AddRange(group);
        }

        // Every Tail formation aims along +X, which is why each Pair's x value is the aft
        // coordinate, close to 1 in most rows.
        return new ShipExhaust(Vector3.Right, nozzles.ToArray());
    }

    /// <summary>Builds one nozzle pair mirrored across the Z = 0 plane.</summary>
    private static EngineNozzle[] Pair(float x, float y, float z, float radius)
        => [new EngineNozzle(new Vector3(x, y, -z), radius), new EngineNozzle(new Vector3(x, y, z), radius)];
}
