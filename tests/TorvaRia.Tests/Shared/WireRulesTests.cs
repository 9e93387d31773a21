/*
 * Checks the wire rules for clan state and sector chat, and the chat word filter. Clan and chat
 * packets are checked on write and on read, and the filter is checked on masked text and on names.
 */
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Xunit;

namespace TorvaRia.Tests.Shared;

public class WireRulesTests
{
    [Theory]
    [InlineData(ClanMemberRole.Member, true)]
    [InlineData(ClanMemberRole.Officer, true)]
    [InlineData(ClanMemberRole.Leader, false)]
    [InlineData((ClanMemberRole)0, false)]
    [InlineData((ClanMemberRole)4, false)]
    public void ClanStateNeedsKnownRolesAndOneLeader(ClanMemberRole role, bool valid)
    {
        // The base clan has exactly one Leader and one Member, and it round-trips.
        var clan = new ClanStatePacket(9, FactionId.Two, "Ali Nere", "ALN",
            [new ClanMemberStatePacket("Capo", ClanMemberRole.Leader), new ClanMemberStatePacket("Marco", ClanMemberRole.Member)]);
        var frame = ClanStateSerializer.Serialize(clan);
        Assert.True(ClanStateSerializer.TryDeserialize(frame, out var read));
        Assert.Equal(clan.Members, read.Members);

        // Only the second member's role changes: Leader would make two leaders, and 0 and 4 are
        // not known roles.
        var changed = clan with { Members = [clan.Members[0], new ClanMemberStatePacket("Marco", role)] };
        if (valid) Assert.Equal(changed.Members, (ClanStateSerializer.TryDeserialize(ClanStateSerializer.Serialize(changed), out var back) ? back : default).Members);
        else Assert.Throws<ArgumentException>(() => ClanStateSerializer.Serialize(changed));
        // The last member is role, length, "Marco".
        frame[^7] = (byte)role;
        // The read side applies the same rule to the role byte.
        Assert.Equal(valid, ClanStateSerializer.TryDeserialize(frame, out _));
    }

    [Theory]
    [InlineData((byte)SectorId.S1_1, true)]
    [InlineData((byte)SectorId.S4_5, true)]
    [InlineData(0, false)]
    [InlineData(4, false)]
    public void SectorChatCarriesTheSectorIdAsScope(byte scope, bool valid)
    {
        // On the Sector channel the scope byte must be a sector id, so 0 and 4 are refused on
        // write.
        var message = new ChatMessagePacket(ChatChannel.Sector, scope, 7, 1_700_000_000_000, false, "ciao");
        if (!valid)
        {
            Assert.Throws<ArgumentException>(() => ChatMessageSerializer.Serialize(message));
            return;
        }
        Assert.True(ChatMessageSerializer.TryDeserialize(ChatMessageSerializer.Serialize(message), out var read));
        Assert.Equal(scope, read.ScopeId);
    }

    [Theory]
    [InlineData("ciao a tutti", "ciao a tutti", true)]
    [InlineData("che C4ZZ0 dici", "che ***** dici", false)]
    [InlineData("cazzone", "cazzone", true)]
    [InlineData("pilota_cazzo123", "pilota_cazzo123", false)]
    public void ChatFilterMasksWholeWordsAndNames(string text, string shown, bool nameAllowed)
    {
        // Mask replaces a matched whole word with one asterisk per character and leaves a longer
        // word containing it untouched, while IsNameAllowed refuses a name that contains it inside
        // an underscore-joined string.
        Assert.Equal(shown, ChatFilter.Mask(text));
        Assert.Equal(text != shown, ChatFilter.Contains(text));
        Assert.Equal(nameAllowed, ChatFilter.IsNameAllowed(text));
    }
}
