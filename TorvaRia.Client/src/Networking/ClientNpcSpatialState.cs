using System;
using System.Numerics;

namespace TorvaRia.Client.Networking
{
    /// <summary>
    /// A remote NPC's local interpolation buffer + latest gameplay state.
    ///
    /// Deliberately holds no Godot node so it is unit tested synchronously, exactly
    /// like ClientPlayerSpatialState.
    /// </summary>
    public sealed class ClientNpcSpatialState
    {
        private TorvaRia.Shared.Packets.NpcStatePacket? _state;

        public uint NpcEntityId { get; }
        public TorvaRia.Shared.Packets.SectorId SectorId { get; }

        /// <summary>The movement timeline (server tick + position + velocity).</summary>
        public ClientPlayerSnapshotBuffer SnapshotBuffer { get; } = new();

        public ClientNpcSpatialState(uint npcEntityId, TorvaRia.Shared.Packets.SectorId sectorId)
        {
            // Entity id 0 and a sector with byte value 0 are rejected as identities.
            if (npcEntityId == 0 || (byte)sectorId == 0)
                throw new ArgumentException("NPC identity or sector is invalid.");
            NpcEntityId = npcEntityId;
            SectorId = sectorId;
        }

        /// <summary>
        /// The movement timeline is ordered separately from gameplay state; the buffer's rules
        /// apply (older ticks dropped, equal tick replaces).
        /// </summary>
        public bool TryApplySnapshot(ulong serverTick, Vector3 position, Vector3 velocity) =>
            SnapshotBuffer.TryAdd(serverTick, position, velocity);

        /// <summary>Applies gameplay state for this NPC unless it is older than the
        /// current one; a state with the same server tick replaces it.</summary>
        public bool TryApplyState(TorvaRia.Shared.Packets.NpcStatePacket state)
        {
            // A state for a different NPC id is rejected. An equal server tick overwrites, so the
            // last arrival for a tick wins.
            if (state.NpcEntityId != NpcEntityId
                || (_state is { } current && state.ServerTick < current.ServerTick))
                return false;

            _state = state;
            return true;
        }

        public bool TryGetState(out TorvaRia.Shared.Packets.NpcStatePacket state)
        {
            // Returns a default packet when no state has arrived.
            state = _state.GetValueOrDefault();
            return _state.HasValue;
        }
    }
}
