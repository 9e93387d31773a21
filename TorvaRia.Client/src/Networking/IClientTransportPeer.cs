/*
 * Reduces a LiteNetLib peer to its connection state and channel-based sends.
 */
using LiteNetLib;

namespace TorvaRia.Client.Networking;

public interface IClientTransportPeer
{
    ConnectionState ConnectionState { get; }

    void Send(byte[] data, byte channelNumber, DeliveryMethod deliveryMethod);
}
