/*
 * Immutable invasion-event snapshot: phase, wave out of WaveCount, byte counters and two
 * countdowns in seconds.
 */
namespace TorvaRia.Shared.Packets
{
    public readonly record struct InvasionStatePacket(
        byte EventNetworkId,
        SectorId Sector,
        InvasionPhase Phase,
        byte Wave,
        byte WaveCount,
        byte Alive,
        byte Pending,
        ushort SecondsToNextWave,
        ushort SecondsLeft,
        uint CaptainNpcEntityId,
        byte OwnHits)
    {
        /// <summary>
        /// default(InvasionStatePacket) bypasses this initializer, leaving a zeroed header.
        /// </summary>
        public PacketHeader Header { get; } = new(PacketType.InvasionState);
    }
}
