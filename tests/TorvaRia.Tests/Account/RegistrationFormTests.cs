/*
 * Runs the shared registration rules and the registration serializer the way the form uses them.
 * One good form passes every check and survives a serialize-then-read round trip, and then one
 * theory per field lists the inputs that check refuses or allows. Every birth-date check is given
 * an explicit today, so the results do not follow the clock.
 */
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Xunit;

namespace TorvaRia.Tests.Account;

// The checks RegistrationView.OnCreatePressed makes before the form may be sent.
public class RegistrationFormTests
{
    /// <summary>
    /// Fixed today for the good form's birth-date check; each BirthDate row passes its own today
    /// instead.
    /// </summary>
    static readonly DateOnly Today = new(2026, 12, 13);

    [Fact]
    public void GoodFormPassesEveryCheckAndGoesOutWithTheTermsBox()
    {
        // The test trims the nickname before the check, as the form would, so CheckNickname gets
        // the bare name.
        Assert.Equal(RegisterRejectReason.None, RegistrationRules.CheckNickname(" Nuovo_Pilota ".Trim()));
        Assert.True(RegistrationRules.TryNormalizeEmail(" Nuovo@Example.com ", out _));
        Assert.True(RegistrationRules.IsValidPassword("password lunga 1"));
        Assert.Equal(RegisterRejectReason.None, RegistrationRules.CheckBirthDate(new DateOnly(2000, 5, 1), Today));
        // The spaced lowercase key is expected to normalize, and the dashed one to be refused;
        // only the normalized key from this call goes into the packet.
        Assert.True(InviteKeyRules.TryNormalize("sfe 2345 6789 abcd", out var key));
        Assert.False(InviteKeyRules.TryNormalize("SFE-1234-5678-9ABC", out _));

        var frame = RegistrationSerializer.Serialize(new RegisterRequestPacket(
            "Nuovo_Pilota", "Nuovo@Example.com", "password lunga 1", new DateOnly(2000, 5, 1), true, key));
        // The frame's first byte must be the packet type, and reading the frame back must keep
        // AcceptedTerms true.
        Assert.Equal((byte)PacketType.RegisterRequest, frame[0]);
        Assert.True(RegistrationSerializer.TryDeserialize(frame, out RegisterRequestPacket sent));
        Assert.True(sent.AcceptedTerms);
    }

    /// <summary>
    /// Model is expected to pass while ModPower and Ad_Min are refused as NicknameNotAllowed;
    /// empty, leading-underscore, doubled-underscore and all-digit names are NicknameInvalid.
    /// </summary>
    [Theory]
    [InlineData("", RegisterRejectReason.NicknameInvalid)]
    [InlineData("_ab", RegisterRejectReason.NicknameInvalid)]
    [InlineData("ab__cd", RegisterRejectReason.NicknameInvalid)]
    [InlineData("12345", RegisterRejectReason.NicknameInvalid)]
    [InlineData("Ad_Min", RegisterRejectReason.NicknameNotAllowed)]
    [InlineData("ModPower", RegisterRejectReason.NicknameNotAllowed)]
    [InlineData("Model", RegisterRejectReason.None)]
    public void Nickname(string nickname, RegisterRejectReason expected)
        => Assert.Equal(expected, RegistrationRules.CheckNickname(nickname));

    [Theory]
    [InlineData("", false)]
    [InlineData("nope", false)]
    [InlineData("a..b@example.com", false)]
    [InlineData("pilota@-example.com", false)]
    [InlineData("pilota@example.c0m", false)]
    public void EmptyOrMalformedEmailIsRefused(string email, bool expected)
        => Assert.Equal(expected, RegistrationRules.TryNormalizeEmail(email, out _));

    [Theory]
    [InlineData("", false)]
    [InlineData("corta", false)]
    [InlineData("password\tlunga", false)]
    public void EmptyShortOrControlPasswordIsRefused(string password, bool expected)
        => Assert.Equal(expected, RegistrationRules.IsValidPassword(password));

    /// <summary>
    /// With today 2026-12-13, a birth on 2010-12-14 is one day short of sixteen years and is
    /// TooYoung, while 2010-12-13 passes. A 2008-02-29 birth is still TooYoung on 2024-02-28. A
    /// future date and a very old one are BirthDateInvalid.
    /// </summary>
    [Theory]
    [InlineData("2010-12-14", "2026-12-13", RegisterRejectReason.TooYoung)]
    [InlineData("2010-12-13", "2026-12-13", RegisterRejectReason.None)]
    [InlineData("2008-02-29", "2024-02-28", RegisterRejectReason.TooYoung)]
    [InlineData("2027-01-01", "2026-12-13", RegisterRejectReason.BirthDateInvalid)]
    [InlineData("1900-01-01", "2026-12-13", RegisterRejectReason.BirthDateInvalid)]
    public void BirthDate(string born, string today, RegisterRejectReason expected)
        => Assert.Equal(expected, RegistrationRules.CheckBirthDate(DateOnly.Parse(born), DateOnly.Parse(today)));
}
