/*
 * Client connection states, from disconnected through connecting and handshaking to connected,
 * rejected or timed out.
 */
namespace TorvaRia.Client.Networking;

public enum ClientConnectionState
{
    Disconnected,
    Connecting,
    Handshaking,
    Connected,
    Rejected,
    TimedOut,
}
