using System;
using System.Collections.Generic;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// The equipped wing pods, drawn around the ships that carry them.
///
/// A ship carries up to ten pods, and the way they sit around it is its "array" (standard_array by default, or any of the named shapes).
/// A pod is its own mesh, and it turns with the ship by its heading, eased to follow it, so it swings into a turn instead of snapping alongside one.
/// </summary>
public partial class WingPodVisuals : Node3D
{
    /// <summary>A pod's centre is its ship's length times the array's offset, and then the pod's length times this times the array's pod direction beyond that.</summary>
    private const float FormationSpread = 1.25f;

    /// <summary>A pod's size, as a fraction of its mesh length.</summary>
    private const float PodSizeFactor = 0.8f;

    /// <summary>How quickly a pod swings to its ship's heading, in radians per second at most.</summary>
    private const float TurnFollowRate = 8f;

    /// <summary>The rate, in metres a second, at which a pod gets to where its ship's array puts it, when the sender reshapes it.</summary>
    private const float ReshapeRate = 10f;

    /// <summary>How high a pod is drawn above the plane the ships move in.</summary>
    private const float HoverHeight = 0.15f;

    private readonly Dictionary<uint, ShipPods> _ships = new();
    private readonly HashSet<uint> _seen = new();
    private readonly List<uint> _gone = new();
    private readonly Dictionary<string, Mesh> _meshes = new();

    // The ten pods' places in standard_array, as fractions of the ship's length: two on each side, four behind, two ahead.
    private static readonly Vector2[] FormationInShip = new Vector2[]
    {
        new(0f, 0.5f), new(0f, 0.5f),
        new(0f, -0.5f), new(0f, -0.5f),
        new(-0.5f, 0f), new(-0.5f, 0f), new(-0.5f, 0f), new(-0.5f, 0f),
        new(0.5f, 0f), new(0.5f, 0f),
    };

    // Each pod's further offset in standard_array, in pod lengths, beyond the place the ship's length gives it.
    private static readonly Vector2[] FormationInPods = new Vector2[]
    {
        new(0f, 0.75f), new(0f, 1.95f),
        new(0f, -0.75f), new(0f, -1.95f),
        new(-0.75f, 0f), new(-1.65f, 0.9f), new(-1.65f, -0.9f), new(-2.55f, 0f),
        new(0.75f, 0.9f), new(0.75f, -0.9f),
    };

    // The slots mirrored about the forward axis: each right slot's mirror is the left slot at the same index.
    private static readonly int[] RightSlots = { 0, 1, 4, 5 };
    /// <summary>
    /// Shapes is built from these two tables and from FormationInShip and FormationInPods while the
    /// static fields initialise, and that happens in textual order. If Shapes were declared above
    /// any of them, BuildShapes would read that table as null.
    /// </summary>
    private static readonly int[] LeftSlots = { 2, 3, 6, 7 };

    // One (scale, direction) pair per array, by its name.
    private static readonly Dictionary<string, (Vector2[] Scale, Vector2[] Direction)> Shapes = BuildShapes();

    /// <summary>
    /// Every named array, as the offsets a ship's length and a pod's length scale.
    /// Each is mirrored about the forward axis, so a wing stays level with its mirror across the whole layout.
    /// </summary>
    private static Dictionary<string, (Vector2[] Scale, Vector2[] Direction)> BuildShapes()
    {
        // Several shapes use PodSizeFactor and FormationSpread as plain numbers, so changing
        // either constant also moves those points. Keys are ordinal and case-sensitive, and any
        // other spelling falls back to standard_array.
        var shapes = new Dictionary<string, (Vector2[] Scale, Vector2[] Direction)>(StringComparer.Ordinal)
        {
            ["standard_array"] = (FormationInShip, FormationInPods),
            ["aegis_array"] = Ring(0.95f),
            ["halo_array"] = Ring(2.6f),
            ["spear_array"] = FromNose(k => new Vector2(1.4f - PodSizeFactor * k, 0.85f * k), new Vector2(2.3f, 0f), new Vector2(1.4f, 0f)),
            ["viper_array"] = Wings(
                [new Vector2(0.3f, PodSizeFactor), new Vector2(-0.4f, 1.7f), new Vector2(-1.1f, 2.6f), new Vector2(-1.2f, FormationSpread)],
                new Vector2(-0.8f, 0.55f)),
            ["fortress_array"] = Arc(),
            ["prism_array"] = Diamond(),
            ["vector_array"] = Column(),
            ["seeker_array"] = Wings(
                [new Vector2(-0.45f, PodSizeFactor), new Vector2(-1.2f, 1.6f), new Vector2(-1.95f, 2.4f), new Vector2(-2.7f, 3.2f)],
                new Vector2(-0.8f, 0.5f)),
        };
        return shapes;
    }

    /// <summary>The names of every array the pods can be drawn in.</summary>
    public static IReadOnlyCollection<string> ShapedArrays => Shapes.Keys;

    // A heading in degrees as a unit vector.
    private static Vector2 Direction(float degrees)
    {
        var radians = Mathf.DegToRad(degrees);
        return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
    }

    /// <summary>Ten pods on a circle of the given radius around the hull, mirrored about the nose.</summary>
    private static (Vector2[] Scale, Vector2[] Direction) Ring(float podRadius)
    {
        // The angles are paired so that slots 0/2, 1/3, 4/6 and 5/7 mirror each other. Slots 8 and
        // 9 sit at ±18° beside the nose.
        var angles = new float[] { 72, 36, -72, -36, 108, 144, -108, -144, 18, -18 };
        var scale = new Vector2[10];
        var direction = new Vector2[10];
        for (var slot = 0; slot < 10; slot++)
        {
            var heading = Direction(angles[slot]);
            // Half the ship's length along the heading puts each base on the hull's circle before
            // the pod offset is added.
            scale[slot] = heading * 0.5f;
            direction[slot] = heading * podRadius;
        }
        return (scale, direction);
    }

    /// <summary>
    /// An arrow: four pods a side, the nearest first, as the arm gives them, and mirrored.
    /// The two special slots are set where given.
    /// </summary>
    private static (Vector2[] Scale, Vector2[] Direction) FromNose(Func<int, Vector2> arm, Vector2 special8, Vector2 special9)
    {
        var direction = new Vector2[10];
        var scale = new Vector2[10];
        for (var k = 0; k < 4; k++)
        {
            // The arm is called with 1 to 4. For spear_array that gives (0.6, 0.85) for the
            // nearest pod and (-1.8, 3.4) for the farthest.
            var pod = arm(k + 1);
            direction[RightSlots[k]] = pod;
            direction[LeftSlots[k]] = new Vector2(pod.X, -pod.Y);
        }
        direction[8] = special8;
        direction[9] = special9;
        for (var slot = 0; slot < 10; slot++)
        {
            // Every pod is measured from the nose, half a ship length ahead of the centre.
            scale[slot] = new Vector2(0.5f, 0f);
        }
        return (scale, direction);
    }

    /// <summary>Two wings of four beside the hull, mirrored; the two special slots behind, at a tail point and its mirror.</summary>
    private static (Vector2[] Scale, Vector2[] Direction) Wings(Vector2[] right, Vector2 tail)
    {
        var scale = new Vector2[10];
        var direction = new Vector2[10];
        for (var k = 0; k < 4; k++)
        {
            scale[RightSlots[k]] = new Vector2(0f, 0.5f);
            scale[LeftSlots[k]] = new Vector2(0f, -0.5f);
            direction[RightSlots[k]] = right[k];
            direction[LeftSlots[k]] = new Vector2(right[k].X, -right[k].Y);
        }
        // Both tail slots start from the stern, half a ship length behind the centre.
        scale[8] = scale[9] = new Vector2(-0.5f, 0f);
        direction[8] = tail;
        direction[9] = new Vector2(tail.X, -tail.Y);
        return (scale, direction);
    }

    /// <summary>Ten pods on an arc ahead of the hull, 18° apart and mirrored about the nose.</summary>
    private static (Vector2[] Scale, Vector2[] Direction) Arc()
    {
        var angles = new float[] { 9, 27, -9, -27, 45, 63, -45, -63, 81, -81 };
        var scale = new Vector2[10];
        var direction = new Vector2[10];
        for (var slot = 0; slot < 10; slot++)
        {
            var heading = Direction(angles[slot]);
            scale[slot] = new Vector2(0.5f, 0f);
            // This is a circle of radius 2.6 centred 1.2 behind. At 9° a pod's X is 1.37, and at
            // 81° it is -0.79, so the outer pods wrap back beside the hull.
            direction[slot] = new Vector2(2.6f * heading.X - 1.2f, 2.6f * heading.Y);
        }
        return (scale, direction);
    }

    /// <summary>A diamond around the hull: a pod at each corner and the rest on its edges between them.</summary>
    private static (Vector2[] Scale, Vector2[] Direction) Diamond()
    {
        // The edge seats are blends of two corners. Lerp(at, ahead, 0.5) gives scale (0.25, 0.25)
        // and direction (0.6, 0.9); at 0.25 it gives (0.375, 0.125) and (0.9, 0.45).
        var at = (Scale: new Vector2(0.5f, 0f), Direction: new Vector2(1.2f, 0f));
        var behind = (Scale: new Vector2(-0.5f, 0f), Direction: new Vector2(-1.2f, 0f));
        var ahead = (Scale: new Vector2(0f, 0.5f), Direction: new Vector2(0f, 1.8f));
        var aft = (Scale: new Vector2(0f, -0.5f), Direction: new Vector2(0f, -1.8f));
        (Vector2 Scale, Vector2 Direction)[] seats =
        {
            ahead,
            Lerp(behind, ahead, 0.5f),
            aft,
            Lerp(behind, aft, 0.5f),
            Lerp(at, ahead, 0.5f),
            behind,
            Lerp(at, aft, 0.5f),
            at,
            Lerp(at, ahead, 0.25f),
            Lerp(at, aft, 0.25f),
        };
        var scale = new Vector2[10];
        var direction = new Vector2[10];
        for (var slot = 0; slot < 10; slot++)
        {
            (scale[slot], direction[slot]) = seats[slot];
        }
        return (scale, direction);

        static (Vector2 Scale, Vector2 Direction) Lerp((Vector2 Scale, Vector2 Direction) from, (Vector2 Scale, Vector2 Direction) to, float weight) =>
            (from.Scale.Lerp(to.Scale, weight), from.Direction.Lerp(to.Direction, weight));
    }

    /// <summary>A column behind the hull, two pods abreast in each of five rows.</summary>
    private static (Vector2[] Scale, Vector2[] Direction) Column()
    {
        // Each row pairs one upper and one lower slot: 0/2, 1/3, 4/6, 5/7 and 8/9.
        var rows = new[] { 0, 1, 0, 1, 2, 3, 2, 3, 4, 4 };
        var scale = new Vector2[10];
        var direction = new Vector2[10];
        for (var slot = 0; slot < 10; slot++)
        {
            var upper = slot is 0 or 1 or 4 or 5 or 8;
            scale[slot] = new Vector2(-0.5f, 0f);
            // Rows are 0.95 pod units apart, starting 0.8 behind the stern, so row 4 sits at -4.6.
            direction[slot] = new Vector2(-(PodSizeFactor + 0.95f * rows[slot]), upper ? 0.5f : -0.5f);
        }
        return (scale, direction);
    }

    /// <summary>One pod's mesh length as a function of its ship's length: long enough to read as a cut-down model of it, with a floor and a ceiling.</summary>
    public static float PodLength(float shipLength) => Mathf.Clamp((0.16f * shipLength) + 0.25f, 0.55f, 1.1f);

    /// <summary>A pod's size, a fraction of its mesh length.</summary>
    public static float PodSize(float shipLength) => PodLength(shipLength) * PodSizeFactor;

    /// <summary>
    /// How far from its ship's centre the pod in a slot of standard_array sits.
    /// A slot past the last has no place, so it sits on the centre.
    /// </summary>
    public static Vector2 FormationOffset(int slot, float shipLength)
    {
        return FormationOffset("standard_array", slot, shipLength);
    }

    /// <summary>How far from its ship's centre the pod in a slot sits, in the named array; a missing or unknown one is standard_array.</summary>
    public static Vector2 FormationOffset(string? arrayId, int slot, float shipLength)
    {
        // Every array has ten entries, so this one check covers all of them.
        if (slot < 0 || slot >= FormationInShip.Length)
        {
            return Vector2.Zero;
        }
        var (scale, direction) = arrayId is not null && Shapes.TryGetValue(arrayId, out var shape)
            ? shape
            : (FormationInShip, FormationInPods);
        // For example, slot 1 of standard_array with ship length 2: PodLength is 0.16 × 2 + 0.25 =
        // 0.57, so (0, 0.5) × 2 + (0, 1.95) × 0.57 × 1.25 = (0, 2.39). PodLength sits at its floor
        // below ship length 1.875 and at its ceiling above 5.3125.
        return (scale[slot] * shipLength) + (direction[slot] * (PodLength(shipLength) * FormationSpread));
    }

    /// <summary>How many pods are drawn right now.</summary>
    public int VisibleCount
    {
        get
        {
            var count = 0;
            foreach (var ship in _ships.Values)
            {
                foreach (var pod in ship.Pods)
                {
                    if (pod is not null && pod.Visible)
                    {
                        count++;
                    }
                }
            }
            return count;
        }
    }

    /// <summary>The wing pod a slot on one ship is drawn as right now, or null if it has none.</summary>
    public MeshInstance3D? PodOf(uint playerEntityId, int slot) =>
        _ships.TryGetValue(playerEntityId, out var ship) && slot >= 0 && slot < ship.Pods.Length ? ship.Pods[slot] : null;

    /// <summary>Where the pod of a slot on one ship sits right now, relative to the ship.</summary>
    public Vector2 CurrentOffset(uint playerEntityId, int slot) =>
        _ships.TryGetValue(playerEntityId, out var ship) && slot >= 0 && slot < ship.Offsets.Length
            ? ship.Offsets[slot]
            : Vector2.Zero;

    /// <summary>
    /// Opens a frame's picture: every ship that was here is gone unless <see cref="Place"/> marks it seen before <see cref="EndFrame"/> is called.
    /// <paramref name="delta"/> is not used here.
    /// </summary>
    public void BeginFrame(float delta)
    {
        _seen.Clear();
    }

    /// <summary>
    /// Places one ship's pods: each at the place the ship's array puts it, turned with the ship by its heading, so a pod reshapes without snapping and turns the way its ship does.
    /// <paramref name="pods"/> is the ship's state this frame, one entry per pod; <paramref name="delta"/> is this client's own frame time.
    /// <paramref name="arrayId"/> is the ship's array, and may differ from one ship's to the next; an unknown one is standard_array.
    /// </summary>
    public void Place(uint playerEntityId, Vector3 shipPosition, float heading, float shipLength, IReadOnlyList<ShipPodEntry> pods, string? arrayId, float delta)
    {
        if (!_ships.TryGetValue(playerEntityId, out var ship))
        {
            ship = new ShipPods();
            _ships[playerEntityId] = ship;
        }

        // A new array is a reshape: every pod travels to its new place at ReshapeRate instead of snapping on the one frame it changes.
        // A pod seen for the first time has nowhere to travel from, so it starts where it belongs.
        var (scale, direction) = arrayId is not null && Shapes.TryGetValue(arrayId, out var shape)
            ? shape
            : (FormationInShip, FormationInPods);

        // Which formation slot each pod goes in; no two of a ship's pods share a slot.
        Span<int> places = stackalloc int[pods.Count];
        FormationSlots(pods, places);

        // A ship is marked seen even with no pods, so it keeps its entry and its eased heading
        // while it carries none.
        _seen.Add(playerEntityId);
        // Every pod is hidden first and EnsurePod shows the ones placed below, so a slot emptied
        // since the last frame stops being drawn.
        foreach (var drawn in ship.Pods)
        {
            if (drawn is not null)
            {
                drawn.Visible = false;
            }
        }
        for (var index = 0; index < pods.Count; index++)
        {
            var pod = pods[index];
            var placed = places[index];
            // A pod with no slot is not drawn, and no slot's state is touched for it.
            if (placed < 0)
            {
                continue;
            }
            EnsurePod(ship, playerEntityId, placed, pod.DefinitionId, pod.Level);
            var ahead = -heading - (Mathf.Pi / 2);
            var sideways = ahead - (Mathf.Pi / 2);
            var along = (scale[placed] * shipLength) + (direction[placed] * (PodLength(shipLength) * FormationSpread));
            // This turns the ship-frame offset (X along the nose, Y across it) by the heading, in
            // radians as a Godot yaw: at 0 the nose is -Z and the right side +X, so the result is
            // (along.Y, -along.X), and at π/2 it is (-along.X, -along.Y). Its Y becomes the world
            // Z below.
            var target = new Vector2(
                (along.X * Mathf.Cos(ahead)) - (along.Y * Mathf.Cos(sideways)),
                (along.X * Mathf.Sin(ahead)) - (along.Y * Mathf.Sin(sideways)));
            // The target turns with the raw heading, so a turn moves the pods just as a reshape
            // does. Both travel at ReshapeRate, e.g. 10 × 0.016 s = 0.16 per frame. With delta 0 a
            // placed pod stays put.
            ship.Offsets[placed] = ship.HasOffset[placed]
                ? ship.Offsets[placed].MoveToward(target, ReshapeRate * delta)
                : target;
            ship.HasOffset[placed] = true;

            // The height is HoverHeight, not the ship's Y, and the offset's Y goes to world Z.
            ship.Pods[placed]!.Position = new Vector3(
                shipPosition.X + ship.Offsets[placed].X,
                HoverHeight,
                shipPosition.Z + ship.Offsets[placed].Y);
            ship.Pods[placed]!.Scale = Vector3.One * PodSize(shipLength);
        }

        // The pods' angle follows their ship's: a difference past a half-circle turns the other way, so the pods never spin the long way round.
        if (!ship.HasHeading)
        {
            // On a ship's first frame it takes its heading outright, just as a first-placed pod
            // takes its target.
            ship.Heading = heading;
            ship.HasHeading = true;
        }
        else
        {
            var turn = heading - ship.Heading;
            while (turn > Mathf.Pi)
            {
                turn -= Mathf.Tau;
            }
            while (turn <= -Mathf.Pi)
            {
                turn += Mathf.Tau;
            }

            // The difference is wrapped into (-π, π] first, so going from 6 to 0.2 is about +0.48,
            // not -5.8. The step is then capped at 8 × delta, which is 0.4 at 0.05 s.
            // ship.Heading itself is not kept in range; only the difference is wrapped.
            ship.Heading += Mathf.Clamp(turn, -TurnFollowRate * delta, TurnFollowRate * delta);
        }

        // Every pod takes the eased heading.
        foreach (var pod in ship.Pods)
        {
            if (pod is not null)
            {
                // A pod's yaw is the heading less a quarter turn, the same rule as the imported hulls.
                pod.Rotation = new Vector3(0f, ship.Heading - (Mathf.Pi / 2), 0f);
            }
        }
    }

    /// <summary>Places one ship's pods in standard_array.</summary>
    public void Place(uint playerEntityId, Vector3 shipPosition, float heading, float shipLength, IReadOnlyList<ShipPodEntry> pods, float delta)
    {
        Place(playerEntityId, shipPosition, heading, shipLength, pods, "standard_array", delta);
    }

    /// <summary>The first of the special slots; every slot before it is for the other pods.</summary>
    public const int FirstSpecialSlot = 8;

    /// <summary>
    /// Gives each pod a formation slot: the slot it was sent, if that slot is of its kind (special pods from <see cref="FirstSpecialSlot"/> on, all others before it) and still free;
    /// otherwise a free slot of its kind, or failing that any free slot.
    /// A pod sent a slot out of range, or for which no slot is free, gets -1 and is not drawn.
    /// </summary>
    public static void FormationSlots(IReadOnlyList<ShipPodEntry> pods, Span<int> places)
    {
        var slots = FormationInShip.Length;
        Span<bool> taken = stackalloc bool[slots];
        for (var index = 0; index < pods.Count; index++)
        {
            var slot = pods[index].Slot;
            var engine = IsSpecialPod(pods[index].DefinitionId);
            // This reads as slot < slots && (engine == (slot >= FirstSpecialSlot)) &&
            // !taken[slot]. A sent slot is kept only when its kind matches the pod's. The first
            // pod to claim a slot keeps it, and a later duplicate must look for another.
            var fits = slot < slots && engine == slot >= FirstSpecialSlot && !taken[slot];
            places[index] = fits ? slot : -1;
            if (fits)
            {
                taken[slot] = true;
            }
        }
        // This pass starts only after every sent slot has been honoured, so a pod that has to move
        // can never take the slot another pod was sent.
        for (var index = 0; index < pods.Count; index++)
        {
            // A pod whose sent slot is past the last keeps -1 instead of being moved.
            if (places[index] >= 0 || pods[index].Slot >= slots)
            {
                continue;
            }
            var engine = IsSpecialPod(pods[index].DefinitionId);
            var begin = engine ? FirstSpecialSlot : 0;
            var stop = engine ? slots : FirstSpecialSlot;
            var free = -1;
            for (var order = begin; order < stop && free < 0; order++)
            {
                if (!taken[order])
                {
                    free = order;
                }
            }
            // With no free slot of its kind, a pod takes any free one, so a special pod can sit
            // below FirstSpecialSlot and the reverse. Once all ten slots are taken, any further
            // pods stay at -1.
            for (var order = 0; order < slots && free < 0; order++)
            {
                if (!taken[order])
                {
                    free = order;
                }
            }
            places[index] = free;
            if (free >= 0)
            {
                taken[free] = true;
            }
        }
    }

    /// <summary>Whether a pod definition belongs in a special slot.</summary>
    public static bool IsSpecialPod(int definitionId) => definitionId is 5001 or 5002;

    /// <summary>
    /// Nobody's ship remains: drop every pod, ready for a fresh start.
    /// </summary>
    public void Clear()
    {
        // With _seen emptied, EndFrame counts every ship as unseen and drops it. Called between
        // BeginFrame and EndFrame, this also discards the marks of ships already placed.
        BeginFrame(0);
        EndFrame();
    }

    /// <summary>Drops every ship that was not seen this frame, with its pods.</summary>
    public void EndFrame()
    {
        _gone.Clear();
        foreach (var playerEntityId in _ships.Keys)
        {
            if (!_seen.Contains(playerEntityId))
            {
                _gone.Add(playerEntityId);
            }
        }
        // Removal happens in a second loop because removing from _ships while enumerating its Keys
        // throws. _gone is reused so that no list is allocated each frame.
        foreach (var playerEntityId in _gone)
        {
            foreach (var pod in _ships[playerEntityId].Pods)
            {
                // QueueFree frees the node at the end of the engine frame, so it stays in the tree
                // until then.
                pod?.QueueFree();
            }
            _ships.Remove(playerEntityId);
        }
    }

    private MeshInstance3D NewPod(uint playerEntityId, int slot)
    {
        var pod = new MeshInstance3D
        {
            Name = $"WingPod_{playerEntityId}_{slot}",
        };
        AddChild(pod);
        return pod;
    }

    /// <summary>
    /// Makes sure a slot on one ship has its pod node, drawing the model of the pod's definition
    /// and level, and shows it.
    /// </summary>
    private void EnsurePod(ShipPods ship, uint playerEntityId, int slot, int definitionId, int level)
    {
        var pod = ship.Pods[slot] ??= NewPod(playerEntityId, slot);
        var mesh = MeshFor(definitionId, level);
        if (pod.Mesh != mesh)
        {
            pod.Mesh = mesh;
        }
        pod.Visible = true;
    }

    /// <summary>The mesh for a pod's definition and level, loaded once; null where no model has been authored yet.</summary>
    private Mesh? MeshFor(int definitionId, int level)
    {
        var path = ModelCatalog.WingPod(definitionId, level);
        if (path is null)
        {
            return null;
        }
        if (!_meshes.TryGetValue(path, out var mesh))
        {
            // The cache is keyed by path, so definitions sharing a model share one mesh, and each
            // path is loaded at most once.
            _meshes[path] = mesh = ModelCatalog.LoadMesh(path);
        }
        return mesh;
    }

    /// <summary>One ship's pods, their eased offsets and the eased heading they share.</summary>
    private sealed class ShipPods
    {
        public bool HasHeading;
        public float Heading;
        public readonly MeshInstance3D?[] Pods = new MeshInstance3D?[FormationInShip.Length];
        public readonly Vector2[] Offsets = new Vector2[FormationInShip.Length];
        public readonly bool[] HasOffset = new bool[FormationInShip.Length];
    }
}
