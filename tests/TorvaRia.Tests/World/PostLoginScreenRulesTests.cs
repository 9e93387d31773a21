using System.Globalization;
using System.Reflection;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Xunit;

namespace TorvaRia.Tests.World;

// Static rules of the world screen that touch no engine call.
public class PostLoginScreenRulesTests
{
    // The clan panel answers each server result in the shared ClanAction/ClanResultCode vocabulary.
    [Theory]
    [InlineData(ClanAction.Create, ClanResultCode.Accepted, "Clan creato.")]
    [InlineData(ClanAction.Apply, ClanResultCode.Accepted, "Domanda inviata: aspetta la risposta del clan.")]
    [InlineData(ClanAction.QueryClanByTag, ClanResultCode.Accepted, "")]
    [InlineData(ClanAction.Kick, ClanResultCode.Accepted, "Fatto.")]
    [InlineData(ClanAction.QueryClanByTag, ClanResultCode.NotFound, "Nessun clan con quel tag.")]
    [InlineData(ClanAction.Kick, ClanResultCode.NotAllowed, "Il tuo ruolo non lo permette.")]
    [InlineData(ClanAction.Create, ClanResultCode.ServerError, "Errore del server: riprova.")]
    public void ClanResultTextFollowsActionAndCode(ClanAction action, ClanResultCode code, string expected)
        => Assert.Equal(expected, PostLoginScreen.ClanResultText(new ClanActionResultPacket(action, code, 0)));

    // The ship tab's hull and shield rows (DurabilityText); overhealth shows only on the hull
    // and only once it is a whole point.
    [Theory]
    [InlineData(1200.3f, 1000f, true, true, true, "1,200 / 1,000 (+200)")]
    [InlineData(1000.4f, 1000f, true, true, true, "1,000 / 1,000")]
    [InlineData(1200f, 1000f, true, true, false, "1,200 / 1,000")]
    [InlineData(500f, 0f, true, false, true, "500")]
    [InlineData(500f, 800f, false, true, true, "in attesa")]
    public void DurabilityTextShowsWaitingCurrentOrFraction(float current, float maximum, bool durable, bool hasStats,
        bool extraHull, string expected)
        => Assert.Equal(expected, PostLoginScreen.FormatStat(current, maximum, durable, hasStats, extraHull, CultureInfo.InvariantCulture));

    // The CPU result line names the veil or the return navigator and the charges left.
    [Fact]
    public void CpuResultTextNamesTheEffectAndChargesLeft()
    {
        MethodInfo describe = typeof(PostLoginScreen).GetMethod("DescribeCpuResult", BindingFlags.Static | BindingFlags.NonPublic)!;
        string Said(CpuEffect effect, CpuActivateCode code, ushort left)
            => (string)describe.Invoke(null, [new CpuActivateResultPacket(effect, code, left)])!;

        Assert.Equal("Velo ottico attivo fino al primo attacco · cariche 6", Said(CpuEffect.Cloak, CpuActivateCode.Accepted, 6));
        Assert.Equal("Rientro alla stazione fra 2 s · cariche 19", Said(CpuEffect.HomeJump, CpuActivateCode.Accepted, 19));
        Assert.Equal("Navigatore di rientro: non vale da questo settore", Said(CpuEffect.HomeJump, CpuActivateCode.NotAllowedHere, 0));
        Assert.Equal("Velo ottico: errore del server", Said(CpuEffect.Cloak, CpuActivateCode.ServerError, 0));
    }

    // A refused gate jump names its reason; the level case alone reads the client, so the
    // others are checked without one.
    [Theory]
    [InlineData(GateTravelRejectReason.TooFar, "Gate rifiutato: troppo lontano dal portale")]
    [InlineData(GateTravelRejectReason.WrongSector, "Gate rifiutato: portale di un altro settore")]
    [InlineData(GateTravelRejectReason.Wreck, "Gate rifiutato: nave distrutta")]
    [InlineData(GateTravelRejectReason.InvalidGate, "Gate rifiutato: portale non valido")]
    [InlineData(GateTravelRejectReason.ServerError, "Gate rifiutato: ServerError")]
    public void GateRejectTextNamesTheReason(GateTravelRejectReason reason, string expected)
    {
        MethodInfo describe = typeof(PostLoginScreen).GetMethod("DescribeGateReject", BindingFlags.Static | BindingFlags.NonPublic)!;
        var gate = new GateTravelResultPacket(GateId.None, SectorId.None, false, reason, 1, default);
        Assert.Equal(expected, (string)describe.Invoke(null, [null, gate])!);
    }
}
