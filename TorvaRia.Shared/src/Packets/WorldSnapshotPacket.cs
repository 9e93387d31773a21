using System.Numerics;

namespace TorvaRia.Shared.Packets;

/// <summary>Una riga della fotografia autoritativa del movimento, riferita a un ship-entity.</summary>
public readonly struct WorldSnapshotEntry
{
    public uint PlayerEntityId { get; }

    public Vector3 Position { get; }

    public Vector3 Velocity { get; }

    public WorldSnapshotEntry(uint playerEntityId, Vector3 position, Vector3 velocity)
    {
        PlayerEntityId = playerEntityId;
        Position = position;
        Velocity = velocity;
    }
}

/// <summary>
/// Fotografia periodica del movimento autoritativo emessa dall'host di una shard dopo ogni tick della
/// simulazione. Consolida in un unico pacchetto le posizioni dei giocatori della zona; il campo
/// <see cref="ServerTick"/> permette al client di scartare fotografie ricevute fuori ordine.
/// </summary>
public readonly struct WorldSnapshotPacket
{
    /// <summary>Intestazione del pacchetto.</summary>
    public PacketHeader Header { get; }

    /// <summary>Numero progressivo monotono (previene letture fuori ordine).</summary>
    public ulong ServerTick { get; }

    /// <summary>Righe del mondo condiviso.</summary>
    public WorldSnapshotEntry[] Entries { get; }

    /// <summary>True se la fotografia conferma uno spostamento del proprietario.</summary>
    public bool HasOwnerMoveToAck { get; }

    /// <summary>Entita' del proprietario confermato (zero se assente).</summary>
    public uint OwnerPlayerEntityId { get; }

    /// <summary>Sequenza dello spostamento confermato (zero se assente).</summary>
    public uint OwnerMoveToSequence { get; }

    public WorldSnapshotPacket(ulong serverTick, WorldSnapshotEntry[] entries)
    {
        Header = new PacketHeader(PacketType.WorldSnapshot);
        ServerTick = serverTick;
        // A null array throws, but an empty one is accepted. The array is stored by reference and
        // is not copied.
        Entries = entries ?? throw new ArgumentNullException(nameof(entries));
        // With no acknowledgement, both owner fields stay zero, which is what marks them absent.
        HasOwnerMoveToAck = false;
        OwnerPlayerEntityId = 0;
        OwnerMoveToSequence = 0;
    }

    /// <summary>
    /// This chains to the plain constructor first, so null entries throw ArgumentNullException
    /// before any owner check.
    /// </summary>
    public WorldSnapshotPacket(ulong serverTick, WorldSnapshotEntry[] entries, uint ownerPlayerEntityId, uint ownerMoveToSequence)
        : this(serverTick, entries)
    {
        // Zero already means "no owner", so it cannot name the entity being acknowledged.
        if (ownerPlayerEntityId == 0)
            throw new ArgumentOutOfRangeException(nameof(ownerPlayerEntityId));

        int ownerEntries = 0;
        foreach (var entry in entries)
        {
            if (entry.PlayerEntityId == ownerPlayerEntityId)
                ownerEntries++;
        }

        // Exactly one row must belong to the owner. A missing owner row throws, and so do two rows
        // with the same id.
        if (ownerEntries != 1)
            throw new ArgumentException("La conferma richiede una sola entry del proprietario.", nameof(entries));

        HasOwnerMoveToAck = true;
        OwnerPlayerEntityId = ownerPlayerEntityId;
        OwnerMoveToSequence = ownerMoveToSequence;
    }
}
