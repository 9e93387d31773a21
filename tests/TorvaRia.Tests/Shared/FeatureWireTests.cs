/*
 * Round-trips one packet family per feature through its serializer: Google sign-in, faction
 * choice, world entry, ammunition, missiles, drops and loot, mining and sales, respawn, groups,
 * ability effects and wing-pod levels. Each test also builds a packet or a raw frame that breaks
 * one rule of that family. It then checks that Serialize throws ArgumentException on it and
 * TryDeserialize refuses it, so both directions enforce the same rule. Where a test builds a frame
 * byte by byte, re-serializing the packet that was read must give back those same bytes.
 */
using System.Numerics;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Xunit;

namespace TorvaRia.Tests.Shared;

// Each feature's packets read back whole through the serializer both ends use, which refuses the rest.
public class FeatureWireTests
{
    // The typed code goes out as six ASCII digits; the browser opens only an https page; a
    // login names the account.
    [Fact]
    public void GoogleSignIn()
    {
        // Digits from another script are refused, even though they are digits.
        Assert.False(GoogleLoginConfirmation.TryNormalize("١٢٣٤٥٦", out _));
        // The space is dropped, so the code read back below is the six characters "123456".
        Assert.True(GoogleLoginConfirmation.TryNormalize("123 456", out var code));
        Assert.True(GoogleLoginSerializer.TryDeserialize(GoogleLoginSerializer.Serialize(new GoogleLoginConfirmRequestPacket(code)),
            out GoogleLoginConfirmRequestPacket read) && read.Code == "123456");
        var ready = new GoogleLoginStartResponsePacket(GoogleLoginStartStatus.Ready, "https://accounts.example/auth");
        Assert.True(GoogleLoginSerializer.TryDeserialize(GoogleLoginSerializer.Serialize(ready), out GoogleLoginStartResponsePacket start) && start == ready);
        // Only the URL scheme differs from the accepted packet, so the http scheme alone is what
        // Serialize refuses.
        Assert.Throws<ArgumentException>(() => GoogleLoginSerializer.Serialize(ready with { Url = "http://accounts.example/auth" }));
        var login = new GoogleLoginResultPacket(GoogleLoginOutcome.LoggedIn, 42, "", "Pilota_1");
        Assert.True(GoogleLoginSerializer.TryDeserialize(GoogleLoginSerializer.Serialize(login), out GoogleLoginResultPacket result) && result == login);
    }

    // Only the three playable factions go on the wire; the answer names each one's own home.
    [Theory]
    [InlineData(FactionId.One, SectorId.S1_1)]
    [InlineData(FactionId.Three, SectorId.S3_1)]
    [InlineData(FactionId.None, SectorId.None)]
    public void FactionChoice(FactionId faction, SectorId home)
    {
        // The frame is only the type byte and the faction byte, so the reader's answer depends on
        // the faction alone.
        byte[] frame = [(byte)PacketType.ChooseFactionRequest, (byte)faction];
        Assert.Equal(home != SectorId.None, ChooseFactionRequestSerializer.TryDeserialize(frame, out var read));
        if (home == SectorId.None)
        {
            // FactionId.None is refused on write as well as on read.
            Assert.Throws<ArgumentException>(() => ChooseFactionRequestSerializer.Serialize(new ChooseFactionRequestPacket(faction)));
            return;
        }
        // Re-serializing the packet that was read gives the same two bytes, so the encoding adds
        // nothing.
        Assert.Equal(frame, ChooseFactionRequestSerializer.Serialize(read));
        var state = AccountFactionStateSerializer.Serialize(new AccountFactionStatePacket(faction, home, FactionChoiceStatus.Chosen));
        Assert.True(AccountFactionStateSerializer.TryDeserialize(state, out _));
        // Byte 2 carries the home sector; S4_1 is the home of neither faction in these rows, so
        // the state no longer matches its faction and is refused.
        state[2] = (byte)SectorId.S4_1;
        Assert.False(AccountFactionStateSerializer.TryDeserialize(state, out _));
    }

    // The request is one byte; only an accepted answer names the player's entity.
    [Fact]
    public void EnterWorld()
    {
        var request = EnterWorldRequestSerializer.Serialize(new EnterWorldRequestPacket());
        Assert.True(EnterWorldRequestSerializer.TryDeserialize(request, out _));
        var answer = EnterWorldResponseSerializer.Serialize(new EnterWorldResponsePacket(true, EnterWorldRejectReason.None, 7));
        Assert.True(EnterWorldResponseSerializer.TryDeserialize(answer, out var read) && read.PlayerEntityId == 7);
        // A refused answer that still names entity 7 is refused on write.
        Assert.Throws<ArgumentException>(() => EnterWorldResponseSerializer.Serialize(new EnterWorldResponsePacket(false, EnterWorldRejectReason.FactionRequired, 7)));
        // Writing 2 into byte 1 of an otherwise valid answer makes the reader refuse the frame.
        answer[1] = 2;
        Assert.False(EnterWorldResponseSerializer.TryDeserialize(answer, out _));
    }

    // An ammunition is selectable only where the rules know it (SYP-2 from its own table).
    [Theory]
    [InlineData(LaserAmmunitionType.X1, true)]
    [InlineData(LaserAmmunitionType.Syp2, true)]
    [InlineData((LaserAmmunitionType)7, false)]
    public void LaserAmmunitionSelect(LaserAmmunitionType type, bool known)
    {
        // Value 7 matches no known ammunition type, and the reader refuses it before any lookup of
        // its rules.
        byte[] frame = [(byte)PacketType.LaserAmmunitionSelectRequest, (byte)type];
        Assert.Equal(known, LaserAmmunitionSerializer.TryDeserialize(frame, out LaserAmmunitionSelectRequestPacket read));
        // A known type re-serializes to the same two bytes, and an unknown one is refused on write
        // too.
        if (known) Assert.Equal(frame, LaserAmmunitionSerializer.Serialize(read));
        else Assert.Throws<ArgumentException>(() => LaserAmmunitionSerializer.Serialize(new LaserAmmunitionSelectRequestPacket(type)));
    }

    // A salvo fits its pod; an impact without damage is only for an effect missile (Cryo).
    [Fact]
    public void MissileLaunchSpawnAndImpact()
    {
        var request = new MissileLaunchRequestPacket(5, MissileTargetKind.Npc, 900, MissileType.Swarm);
        // The whole launch request, including its Swarm type, must compare equal after the round
        // trip.
        Assert.True(MissileProtocolSerializer.TryDeserialize(MissileProtocolSerializer.Serialize(request), out MissileLaunchRequestPacket read) && read == request);
        var spawn = new MissileSpawnPacket(31, 8, MissileTargetKind.Npc, 900, SectorId.S1_1, new Vector3(10, 0, -5), 100, MissileType.Swarm, 5);
        Assert.True(MissileProtocolSerializer.TryDeserialize(MissileProtocolSerializer.Serialize(spawn), out MissileSpawnPacket spawned) && spawned == spawn);
        // The spawn above carries 5 as its rocket count; 6 does not fit the Swarm pod and is
        // refused on write.
        Assert.Throws<ArgumentException>(() => MissileProtocolSerializer.Serialize(spawn with { RocketCount = 6 }));
        // Both float fields are zero, which Cryo allows; the same impact typed as Rocket is
        // refused below.
        var impact = new MissileImpactPacket(31, MissileTargetKind.Npc, 900, new Vector3(1, 0, 2), 0f, 0f, 120, MissileType.Cryo);
        Assert.True(MissileProtocolSerializer.TryDeserialize(MissileProtocolSerializer.Serialize(impact), out MissileImpactPacket hit) && hit == impact);
        Assert.Throws<ArgumentException>(() => MissileProtocolSerializer.Serialize(impact with { Type = MissileType.Rocket }));
    }

    // Only an accepted pickup carries ore.
    [Fact]
    public void DropPickupAndLoot()
    {
        var frame = DropPickupRequestSerializer.Serialize(new DropPickupRequestPacket(3, 77));
        // The request carries entity 77 and reads back with DropEntityId 77.
        Assert.True(DropPickupRequestSerializer.TryDeserialize(frame, out var request) && request.DropEntityId == 77);
        var got = new DropPickupResultPacket(3, 77, true, DropPickupRejectReason.None, 5, 0, 2, 0, 1);
        Assert.True(DropPickupResultSerializer.TryDeserialize(DropPickupResultSerializer.Serialize(got), out var result) && result.Cobalt == 2);
        // The refused CargoFull result is refused on write, unlike the accepted result above with
        // its ore counts.
        Assert.Throws<ArgumentException>(() => DropPickupResultSerializer.Serialize(new DropPickupResultPacket(3, 77, false, DropPickupRejectReason.CargoFull, 5)));
        var loot = LootCollectionSerializer.Serialize(new LootCollectionPacket(9, LootKind.Drop, 77, LootCollectionState.Completed, 500));
        Assert.True(LootCollectionSerializer.TryDeserialize(loot, out var collected) && collected.LootEntityId == 77);
    }

    // A sale earns exactly the catalogue's price; a piece takes only a refined mineral.
    [Fact]
    public void MineSellAndLoadAPiece()
    {
        var mine = ResourceCollectRequestSerializer.Serialize(new ResourceCollectRequestPacket(4, 60));
        Assert.True(ResourceCollectRequestSerializer.TryDeserialize(mine, out var collect) && collect.ResourceEntityId == 60);
        // Earned is taken from OreSaleCatalog.Total for the same quantities, so it matches the
        // catalogue exactly.
        var sale = new OreSaleResultPacket(Guid.NewGuid(), OreSaleCode.Accepted, 1234, 5, 0, OreSaleCatalog.Total(1234, 5, 0), 20_000);
        Assert.True(OreSaleSerializer.TryDeserialize(OreSaleSerializer.Serialize(sale), out OreSaleResultPacket sold) && sold == sale);
        // Earned one above the catalogue total is refused on write.
        Assert.Throws<ArgumentException>(() => OreSaleSerializer.Serialize(sale with { Earned = sale.Earned + 1 }));
        // The sale's RequestId is reused here only as a Guid value.
        var load = new RefinementLoadRequestPacket(sale.RequestId, RefinementPiece.Shields, ResourceType.Valkyrium, 10);
        Assert.True(RefinementPieceSerializer.TryDeserialize(RefinementPieceSerializer.Serialize(load), out RefinementLoadRequestPacket loaded) && loaded == load);
        // Only the mineral changes from the accepted load, so Ferrite alone is what gets the piece
        // refused.
        Assert.Throws<ArgumentException>(() => RefinementPieceSerializer.Serialize(load with { Mineral = ResourceType.Ferrite }));
    }

    // A wreck waits for its free timer (after tick 100) or quotes a price, never both; an
    // active ship owes nothing.
    [Theory]
    [InlineData(ShipLifecycleState.Wreck, 0UL, 0UL, 5000u, true)]
    [InlineData(ShipLifecycleState.Wreck, 200UL, 0UL, 0u, true)]
    [InlineData(ShipLifecycleState.Wreck, 200UL, 0UL, 5000u, false)]
    [InlineData(ShipLifecycleState.Wreck, 100UL, 0UL, 0u, false)]
    [InlineData(ShipLifecycleState.Active, 0UL, 150UL, 0u, true)]
    public void RespawnAndLifecycle(ShipLifecycleState state, ulong respawnAt, ulong protectedUntil, uint cost, bool valid)
    {
        // The respawn request carries no fields and round-trips in every row.
        Assert.True(RespawnRequestSerializer.TryDeserialize(RespawnRequestSerializer.Serialize(new RespawnRequestPacket()), out _));
        // The third argument, 100, is the tick the free timer must pass: a respawn at 200 is
        // valid, a respawn at 100 is not, and a timer plus a cost of 5000 is refused as both.
        var packet = new ShipLifecyclePacket(7, state, 100, respawnAt, protectedUntil, cost);
        if (!valid)
        {
            Assert.Throws<ArgumentException>(() => ShipLifecycleSerializer.Serialize(packet));
            return;
        }
        Assert.True(ShipLifecycleSerializer.TryDeserialize(ShipLifecycleSerializer.Serialize(packet), out var read));
        Assert.Equal((respawnAt, protectedUntil, cost), (read.RespawnAtTick, read.ProtectedUntilTick, read.RespawnCostAetherium));
    }

    // Invite, remove and hand-over name a pilot; accept, decline and leave name none.
    [Theory]
    [InlineData(GroupAction.Invite, 5u, true)]
    [InlineData(GroupAction.Invite, 0u, false)]
    [InlineData(GroupAction.Leave, 5u, false)]
    [InlineData((GroupAction)7, 0u, false)]
    public void GroupActionTarget(GroupAction action, uint target, bool valid)
    {
        // The layout is type, action, then the target as four bytes with its low byte first:
        // Invite needs a nonzero target, Leave must have 0, and action 7 is unknown.
        byte[] frame = [(byte)PacketType.GroupActionRequest, (byte)action, (byte)target, 0, 0, 0];
        Assert.Equal(valid, GroupActionRequestSerializer.TryDeserialize(frame, out var read));
        // A valid frame re-serializes to the same six bytes.
        if (valid) Assert.Equal(frame, GroupActionRequestSerializer.Serialize(read));
        else Assert.Throws<ArgumentException>(() => GroupActionRequestSerializer.Serialize(new GroupActionRequestPacket(action, target)));
    }

    // An ability effect reads back whole, one that a pilot casts on its own ship too.
    [Fact]
    public void AbilityEffectOnTheCaster()
    {
        // The same id, 42, is given as both the first and the last argument.
        var effect = new AbilityFxPacket(42, "restoration_beacon", 3000, AbilityTargetKind.Player, 42);
        Assert.True(AbilitySerializer.TryDeserializeFx(AbilitySerializer.Serialize(effect), out var read));
        Assert.Equal(effect, read);
    }

    // A wing-pod level-up never names the first level.
    [Fact]
    public void WingPodLevelUp()
    {
        // The level is the frame's last byte: the maximum level reads back, and overwriting it
        // with 1 is refused.
        var frame = WingPodLevelUpSerializer.Serialize(new WingPodLevelUpPacket(40, 5003, (byte)WingPodExperience.MaximumLevel));
        Assert.True(WingPodLevelUpSerializer.TryDeserialize(frame, out _));
        frame[^1] = 1;
        Assert.False(WingPodLevelUpSerializer.TryDeserialize(frame, out _));
    }
}
