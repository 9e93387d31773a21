/*
 * Checks login over a pinned WSS connection against a server stub holding one account, 4242: a
 * login attempted before the connect handshake throws, and on a connected client a refused login
 * keeps the account id at zero while an accepted one sets it to 4242.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Packets;
using TorvaRia.Stubs;
using Xunit;

namespace TorvaRia.Tests.Networking;

public class WssAuthenticationTests
{
    [Fact]
    public async Task LoginOverPinnedWssRunsAfterTheHandshakeAndKeepsTheAccountOnARefusal()
    {
        using var server = new GameServerWssStub("pilota", "giusta", 4242);

        await using var early = new WssAuthenticationClient(server.Endpoint, server.CertificateSha256);
        // This client never called ConnectAsync, so LoginAsync must throw
        // InvalidOperationException at once.
        await Assert.ThrowsAsync<InvalidOperationException>(() => early.LoginAsync("pilota", "giusta"));

        await using var client = new WssAuthenticationClient(server.Endpoint, server.CertificateSha256);
        // The stub's certificate SHA-256 is given to the client, and the handshake must be
        // accepted before any login.
        Assert.True((await client.ConnectAsync()).Accepted);

        var refused = await client.LoginAsync("pilota", "sbagliata");
        Assert.Equal((false, LoginRejectReason.InvalidCredentials, 0L), (refused.Accepted, refused.RejectReason, client.AuthenticatedAccountId));
        Assert.True((await client.LoginAsync("pilota", "giusta")).Accepted);
        Assert.Equal(4242, client.AuthenticatedAccountId);
        // A later refusal leaves the authenticated account in place.
        Assert.False((await client.LoginAsync("pilota", "sbagliata")).Accepted);
        Assert.Equal(4242, client.AuthenticatedAccountId);
    }
}
