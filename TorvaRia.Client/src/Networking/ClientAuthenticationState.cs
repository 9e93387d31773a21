/*
 * States of client authentication: not started, in progress, accepted, rejected, timed out.
 */
namespace TorvaRia.Client.Networking;

public enum ClientAuthenticationState
{
    NotAuthenticated,
    Authenticating,
    Authenticated,
    Rejected,
    TimedOut,
}
