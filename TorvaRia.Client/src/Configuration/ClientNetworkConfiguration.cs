/*
 * Fixed client network settings: a loopback server host and millisecond timeouts for connecting,
 * handshake, authentication and ping.
 */
namespace TorvaRia.Client.Configuration;

public static class ClientNetworkConfiguration
{
    public const string ServerHost = "127.0.0.1";
    public const int ConnectionTimeoutMilliseconds = 5000;
    public const int HandshakeTimeoutMilliseconds = 5000;
    public const int AuthenticationTimeoutMilliseconds = 5000;
    public const int PingIntervalMilliseconds = 2000;
    /// <summary>
    /// 10000 ms equals five 2000 ms ping intervals.
    /// </summary>
    public const int PendingPingTimeoutMilliseconds = 10000;
}
