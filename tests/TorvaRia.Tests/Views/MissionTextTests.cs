/*
 * Checks the mission tracker text: the progress line of a step for each objective, and the idle
 * line of a track with no chain running.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using Xunit;

namespace TorvaRia.Tests.Views;

// The mission tracker line for the active step, and for a track with nothing running.
public class MissionTextTests
{
    /// <summary>
    /// Builds a step whose label is "Compra", so each line below can show whether that label
    /// appears.
    /// </summary>
    static MissionStep Step(MissionObjective objective, ushort count) => new(objective, count, "Compra", "Testo", default);

    [Fact]
    public void StepLineFollowsItsObjective()
    {
        Assert.Equal("Raggiungi 1-5, 2-5 o 3-5", MissionChainText.Progress(Step(MissionObjective.VisitSector, 1) with { Sectors = ["1-5", "2-5", "3-5"] }, 0));
        Assert.Equal("2/4 Wing-Pod al livello 6", MissionChainText.Progress(Step(MissionObjective.WingPodLevel, 4) with { Level = 6 }, 2));
        Assert.Equal("Compra: 1/3", MissionChainText.Progress(Step(MissionObjective.Purchase, 3), 1));
        // A Purchase step with a count of 1 shows only its label, with no "0/1".
        Assert.Equal("Compra", MissionChainText.Progress(Step(MissionObjective.Purchase, 1), 0));
    }

    [Fact]
    public void NextChainWaitsForItsLevel()
    {
        var next = new MissionChain(4, "Rotte di Ferro", [Step(MissionObjective.Purchase, 1)]) { MinimumLevel = 8 };
        var main = new MissionTrackState(MissionTrack.Main, MissionTrackPhase.Next, next, null);
        // At level 7, below MinimumLevel 8, the line names the required level; from level 8 on it
        // says that the chain is on its way.
        Assert.Equal("Prossima catena al livello 8 · Rotte di Ferro", MissionChainText.Idle(main, 7));
        Assert.Equal("Prossima catena: Rotte di Ferro · in arrivo", MissionChainText.Idle(main, 8));
        Assert.Equal("Fronte: dal livello 8", MissionChainText.Idle(main with { Track = MissionTrack.Front }, 7));
        // The Waiting phase shows the server wait regardless of level.
        Assert.Equal("In attesa del server", MissionChainText.Idle(main with { Phase = MissionTrackPhase.Waiting }, 8));
    }
}
