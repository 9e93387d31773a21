/*
 * Builds a directed gate once for every neighbouring sector pair listed by SectorTopology, and
 * answers lookups by id or by sector pair. The static constructor walks the topology and, for each
 * gate, derives its id with Between, its position from the source sector's anchor and its arrival
 * point from the reverse anchor. It then indexes the gate both in a dictionary and in an ordered
 * array. GateDefinition validates its fields on construction and tests whether a point lies within
 * ActivationRadius on the X/Z plane.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace TorvaRia.Shared.Packets;

/// <summary>Una direzione di un portale: partenza, destinazione e portale inverso.</summary>
public readonly struct GateDefinition
{
    public GateId Id { get; }
    public SectorId FromSector { get; }
    public SectorId ToSector { get; }
    public GateId ReverseGateId { get; }
    public Vector2 PositionXZ { get; }
    public Vector2 ArrivalPositionXZ { get; }

    internal GateDefinition(
        GateId id,
        SectorId fromSector,
        SectorId toSector,
        GateId reverseGateId,
        Vector2 positionXZ,
        Vector2 arrivalPositionXZ)
    {
        // Rejects None ids or sectors, a gate leading back into its own sector, and NaN or
        // infinite positions; the reverse id is only checked against None, not for existence.
        if (
            id == GateId.None
            || reverseGateId == GateId.None
            || fromSector == SectorId.None
            || toSector == SectorId.None
            || fromSector == toSector
            || !IsFinite(positionXZ)
            || !IsFinite(arrivalPositionXZ)
        )
        {
            throw new ArgumentException("Definizione del gate non valida.");
        }

        Id = id;
        FromSector = fromSector;
        ToSector = toSector;
        ReverseGateId = reverseGateId;
        PositionXZ = positionXZ;
        ArrivalPositionXZ = arrivalPositionXZ;
    }

    public bool IsWithinActivationRadius(Vector3 position)
    {
        // NaN or infinite coordinates never count as inside.
        if (!float.IsFinite(position.X) || !float.IsFinite(position.Z))
            return false;

        // Works in double so squaring large float coordinates cannot overflow; height is ignored
        // and PositionXZ.Y holds Z. Example: gate at (400, 0), point (600, 50, 100) gives 200² +
        // 100² = 50000 ≤ 300² = 90000, so the point is inside.
        var dx = (double)position.X - PositionXZ.X;
        var dz = (double)position.Z - PositionXZ.Y;
        var limit = (double)GateCatalog.ActivationRadius;

        return dx * dx + dz * dz <= limit * limit;
    }

    private static bool IsFinite(Vector2 value)
    {
        return float.IsFinite(value.X) && float.IsFinite(value.Y);
    }
}

/// <summary>
/// Catalogo immutabile dei portali direzionali derivato dalla topologia dei settori.
///
/// Posizione e identificativo sono deterministici e uguali su client e server.
/// </summary>
public static class GateCatalog
{
    /// <summary>Raggio di attivazione di default di un portale, in unità di gioco.</summary>
    public const float ActivationRadius = 300f;

    /// <summary>Durata della preparazione del salto, in millisecondi.</summary>
    public const int JumpChargeMilliseconds = 2_000;

    private static readonly Dictionary<GateId, GateDefinition> Gates = new();
    private static readonly GateDefinition[] Ordered;

    static GateCatalog()
    {
        var ordered = new List<GateDefinition>();

        foreach (var source in SectorTopology.All)
        {
            var neighbours = SectorTopology.Neighbours(source);

            foreach (var destination in neighbours)
            {
                var gate = new GateDefinition(
                    Between(source, destination),
                    source,
                    destination,
                    Between(destination, source),
                    PositionOf(source, destination),
                    ArrivalOf(source, destination));

                // A repeated id aborts type initialization, so every later GateCatalog access
                // fails rather than serving a partial catalog.
                if (!Gates.TryAdd(gate.Id, gate))
                    throw new InvalidOperationException(
                        $"Portale duplicato: {source} -> {destination}");

                ordered.Add(gate);
            }
        }

        // Kept separately because the dictionary's enumeration order is not guaranteed; All
        // returns this array as a read-only span in topology order.
        Ordered = ordered.ToArray();
    }

    /// <summary>Tutti i portali in ordine stabile, nell'ordine della topologia.</summary>
    public static ReadOnlySpan<GateDefinition> All => Ordered;

    /// <summary>
    /// The source sector goes in the high byte and the destination in the low byte: sector 3 to
    /// sector 5 gives 3 * 256 + 5 = 773, while 5 to 3 gives 1283, so the two directions get
    /// different ids.
    /// </summary>
    public static GateId Between(SectorId from, SectorId to)
    {
        return (GateId)(((byte)from * 256) + (byte)to);
    }

    /// <summary>
    /// An unknown id returns false with a default gate.
    /// </summary>
    public static bool TryGet(GateId id, out GateDefinition gate)
    {
        return Gates.TryGetValue(id, out gate);
    }

    public static bool TryGetBetween(SectorId from, SectorId to, out GateDefinition gate)
    {
        return TryGet(Between(from, to), out gate);
    }

    private static Vector2 PositionOf(SectorId from, SectorId to)
    {
        // When the topology has no anchor for the pair, this throws during construction and aborts
        // the whole catalog.
        if (!SectorTopology.TryGetAnchor(from, to, out var anchor))
            throw new InvalidOperationException($"Settore non collegato: {from} -> {to}");

        return GateAnchors.PositionOf(anchor);
    }

    private static Vector2 ArrivalOf(SectorId from, SectorId to)
    {
        // All'arrivo il giocatore riappare sul portale di ritorno del quadrante di destinazione.
        return PositionOf(to, from);
    }
}
