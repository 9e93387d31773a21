/*
 * Adapts a LiteNetLib NetPeer to IClientTransportPeer, passing connection state and sends straight
 * through; a null peer is rejected at construction.
 */
using LiteNetLib;

namespace TorvaRia.Client.Networking;

public sealed class UdpClientTransportPeer(NetPeer peer) : IClientTransportPeer
{
    private readonly NetPeer _peer = peer ?? throw new ArgumentNullException(nameof(peer));

    public ConnectionState ConnectionState => _peer.ConnectionState;

    public void Send(byte[] data, byte channelNumber, DeliveryMethod deliveryMethod)
    {
        _peer.Send(data, channelNumber, deliveryMethod);
    }
}
