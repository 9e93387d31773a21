/*
 * Round-trips the account packets (login, session token and registration) through their
 * serializers, and checks the shared rules for session tokens and invite keys. Each reader is also
 * fed frames that are one byte short, one byte long, of the wrong type or with an inconsistent
 * field, and must refuse them.
 */
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Xunit;

namespace TorvaRia.Tests.Shared;

public class AccountWireTests
{
    [Fact]
    public void LoginRequestAndResponseGoThereAndBackAndWrongFramesAreRefused()
    {
        // The frame starts with a header that PacketHeaderSerializer can read on its own, so a
        // receiver can pick the reader from the type before decoding the body.
        var request = LoginRequestSerializer.Serialize(new LoginRequestPacket("Pilota_1", "segreta-123", rememberMe: true));
        Assert.True(PacketHeaderSerializer.TryDeserialize(request, out var header));
        Assert.Equal(PacketType.LoginRequest, header.Type);
        Assert.True(LoginRequestSerializer.TryDeserialize(request, out var login));
        Assert.Equal(("Pilota_1", "segreta-123", true), (login.Username, login.Password, login.RememberMe));

        var response = LoginResponseSerializer.Serialize(new LoginResponsePacket(true, LoginRejectReason.None, 42));
        Assert.True(LoginResponseSerializer.TryDeserialize(response, out var answer));
        Assert.Equal((true, LoginRejectReason.None, 42L), (answer.Accepted, answer.RejectReason, answer.AccountId));

        var wrongType = (byte[])request.Clone();
        // Byte 0 holds the packet type, so swapping it to LoginResponse is enough for the request
        // reader to refuse an otherwise intact frame.
        wrongType[0] = (byte)PacketType.LoginResponse;
        Assert.False(LoginRequestSerializer.TryDeserialize(wrongType, out _));
        // A frame one byte short or one byte long is refused, so the length must match exactly and
        // trailing bytes are not ignored.
        Assert.False(LoginRequestSerializer.TryDeserialize(request[..^1], out _));
        Assert.False(LoginResponseSerializer.TryDeserialize(response[..^1], out _));
        Assert.False(LoginResponseSerializer.TryDeserialize([.. response, 0], out _));
    }

    /// <summary>
    /// An accepted answer needs reason None and a nonzero id, and a refused one needs a real reason
    /// and id 0; each of the four rows breaks one of these, for example (true, None, 0) is accepted
    /// with no account.
    /// </summary>
    [Theory]
    [InlineData(true, LoginRejectReason.None, 0L)]
    [InlineData(true, LoginRejectReason.InvalidCredentials, 5L)]
    [InlineData(false, LoginRejectReason.None, 0L)]
    [InlineData(false, LoginRejectReason.InvalidCredentials, 5L)]
    public void InconsistentLoginResponsesAreRefused(bool accepted, LoginRejectReason reason, long accountId)
    {
        Assert.Throws<ArgumentException>(() => LoginResponseSerializer.Serialize(new LoginResponsePacket(accepted, reason, accountId)));
        // The hand-built frame is type, accepted byte, reason byte, then the account id as eight
        // bytes with its low byte first, 11 bytes in all, so the reader gets a frame of the right
        // size with the same inconsistency.
        byte[] frame = [(byte)PacketType.LoginResponse, accepted ? (byte)1 : (byte)0, (byte)reason, (byte)accountId, 0, 0, 0, 0, 0, 0, 0];
        Assert.False(LoginResponseSerializer.TryDeserialize(frame, out _));
    }

    [Fact]
    public void IssuedSessionTokenGoesThereAndBack()
    {
        var token = SessionTokenRules.Create();
        Assert.True(SessionTokenRules.IsValid(token));
        var frame = SessionTokenSerializer.Serialize(new SessionTokenIssuedPacket(token, 1_700_000_000));
        Assert.True(SessionTokenSerializer.TryDeserialize(frame, out SessionTokenIssuedPacket issued));
        Assert.Equal((token, 1_700_000_000L), (issued.Token, issued.ExpiresAtUnixSeconds));
        // The login request reuses the token rules, so a token one character short is refused on
        // write.
        Assert.Throws<ArgumentException>(() => SessionTokenSerializer.Serialize(new SessionTokenLoginRequestPacket(token[..^1])));
    }

    // 42 'A' plus a tail: the last character carries two spare bits that must be zero.
    [Theory]
    [InlineData("A", true)]
    [InlineData("g", true)]
    [InlineData("B", false)]
    [InlineData("_", false)]
    [InlineData("+", false)]
    [InlineData("", false)]
    [InlineData("AA", false)]
    public void SessionTokenFormat(string tail, bool valid)
        => Assert.Equal(valid, SessionTokenRules.IsValid(new string('A', 42) + tail));

    /// <summary>
    /// Spaces, lower case, a missing prefix and missing dashes are all accepted and come out as one
    /// canonical SFE-XXXX-XXXX-XXXX form, while an 'O', a key one character short and a non-ASCII
    /// letter are refused.
    /// </summary>
    [Theory]
    [InlineData("sfe abcd-2345 6789", "SFE-ABCD-2345-6789")]
    [InlineData("ABCD23456789", "SFE-ABCD-2345-6789")]
    [InlineData("SFEABCD23456789", "SFE-ABCD-2345-6789")]
    [InlineData("SFE-ABCD-2345-678O", null)]
    [InlineData("SFE-ABCD-2345-678", null)]
    [InlineData("SFE-ABCD-2345-678É", null)]
    public void InviteKeysAreNormalisedOrRefused(string typed, string? expected)
    {
        Assert.Equal(expected is not null, InviteKeyRules.TryNormalize(typed, out var key));
        // On a refusal the out key is the empty string, never the partly normalised input.
        Assert.Equal(expected ?? string.Empty, key);
    }

    [Fact]
    public void RegisterRequestCarriesOnlyANormalisedInviteKey()
    {
        var packet = new RegisterRequestPacket("Pilota_1", "pilota@example.com", "segreta-123",
            new DateOnly(2000, 2, 29), true, "SFE-ABCD-2345-6789");
        var frame = RegistrationSerializer.Serialize(packet);
        Assert.True(RegistrationSerializer.TryDeserialize(frame, out RegisterRequestPacket read));
        Assert.Equal(packet, read);
        // An empty invite key is accepted, so the key is optional on the wire.
        Assert.True(RegistrationSerializer.TryDeserialize(RegistrationSerializer.Serialize(packet with { InviteKey = "" }), out RegisterRequestPacket _));
        // Serialize takes only the canonical form, so a lower-case key is refused on write even
        // though TryNormalize would accept it.
        Assert.Throws<ArgumentException>(() => RegistrationSerializer.Serialize(packet with { InviteKey = "sfe-abcd-2345-6789" }));
        // The key's 18 bytes sit before the 5 date and terms bytes; 'O' is not in the alphabet.
        frame[frame.Length - 5 - InviteKeyRules.NormalizedLength + 5] = (byte)'O';
        // The index works out to the key's start plus 5, which overwrites the 'B' of ABCD; the
        // frame length is unchanged, so only the alphabet check can make the reader refuse it.
        Assert.False(RegistrationSerializer.TryDeserialize(frame, out RegisterRequestPacket _));
    }
}
