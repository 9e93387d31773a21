using System;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;

namespace TorvaRia.Client.Networking;

public sealed partial class NetworkClient
{
    /// <summary>Maturati dallo stesso evento del server, non da una seconda simulazione.
    /// Arriva solo a chi e' autenticato e gia' nel mondo.</summary>
    public event Action<WingPodLevelUpPacket>? WingPodLevelUpReceived;

    private void HandleWingPodLevelUp(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        // Dropped unless it comes from the current server to an authenticated player already in
        // the world, which is the audience the event promises.
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) ||
            !IsAuthenticated || !IsInWorld ||
            !WingPodLevelUpSerializer.TryDeserialize(data, out var levelUp)) return;
        WingPodLevelUpReceived?.Invoke(levelUp);
    }
}
