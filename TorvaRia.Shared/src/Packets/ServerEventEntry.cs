/*
 * Holds one server event's network id, phase and a count in seconds.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct ServerEventEntry(byte NetworkId, ServerEventPhase Phase, int Seconds);
