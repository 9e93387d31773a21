/*
 * Holds the latest accepted snapshot of one player next to its snapshot history. TryApplySnapshot
 * validates the snapshot and adds it to the buffer. The latest fields change only if the buffer
 * accepts it, so both always agree on the newest tick.
 */
using System;
using System.Numerics;

namespace TorvaRia.Client.Networking;

/// <summary>Latest accepted spatial snapshot for the local player or a remote player.</summary>
public sealed class ClientPlayerSpatialState
{
    public uint PlayerEntityId { get; }
    public Vector3 Position { get; private set; }
    public Vector3 Velocity { get; private set; }
    public ulong ServerTick { get; private set; }
    public bool HasSnapshot { get; private set; }
    public ClientPlayerSnapshotBuffer SnapshotBuffer { get; }

    public ClientPlayerSpatialState(uint playerEntityId)
    {
        // Entity id 0 is refused.
        if (playerEntityId == 0)
            throw new ArgumentOutOfRangeException(nameof(playerEntityId));

        PlayerEntityId = playerEntityId;
        Position = Vector3.Zero;
        Velocity = Vector3.Zero;
        ServerTick = 0;
        HasSnapshot = false;
        SnapshotBuffer = new ClientPlayerSnapshotBuffer();
    }

    public bool TryApplySnapshot(ulong serverTick, Vector3 position, Vector3 velocity)
    {
        if (!IsFinite(position) || !IsFinite(velocity))
            return false;
        // Only older packets are ignored. Equal tick values are valid: authority
        // may change course between collapsed outbound snapshots.
        if (HasSnapshot && serverTick < ServerTick)
            return false;
        // The buffer may still refuse, for example a tick older than its newest. The fields are
        // updated only after it accepts, and an equal tick overwrites both.
        if (!SnapshotBuffer.TryAdd(serverTick, position, velocity))
            return false;

        ServerTick = serverTick;
        Position = position;
        Velocity = velocity;
        HasSnapshot = true;
        return true;
    }

    private static bool IsFinite(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
