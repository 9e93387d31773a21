/*
 * Checks the Italian text RiftText builds for Rift portal answers and for the run HUD. It calls
 * RiftText with fixed actions, result codes and run records, and compares the whole line or its
 * opening words.
 */
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Xunit;

namespace TorvaRia.Tests.Views;

// The Rift Nexus answers and the run HUD.
public class RiftTextTests
{
    [Fact]
    public void PortalAnswerNamesTheActionAndTheSide()
    {
        Assert.Equal("Salto nel Rift.", RiftText.EnterCode(RiftAction.Enter, RiftEnterCode.Ok, null));
        // A TooFarFromPortal answer names the portal for the requested action: CONTINUA on the
        // left, ESCI E SALVA on the right.
        Assert.Equal("Avvicinati al portale CONTINUA, a sinistra.", RiftText.EnterCode(RiftAction.Continue, RiftEnterCode.TooFarFromPortal, null));
        Assert.Equal("Avvicinati al portale ESCI E SALVA, a destra.", RiftText.EnterCode(RiftAction.ExitSave, RiftEnterCode.TooFarFromPortal, null));
        Assert.StartsWith("Il server sta ancora", RiftText.EnterCode(RiftAction.BuyLife, RiftEnterCode.Busy, null));
        // When an action and code pair has no text of its own, the answer falls back to an
        // unknown-outcome line with a number in parentheses, 6 here.
        Assert.Equal("Esito sconosciuto (6).", RiftText.EnterCode(RiftAction.ArmMultiplier, RiftEnterCode.TooFar, null));
    }

    [Fact]
    public void RunHudShowsTheCaptainInCombatAndLivesOutOfTheTotal()
    {
        var run = new RiftActiveRun(1, RiftRunPhase.SubWave, 3, 10, 2, 4, 5, 6, 0, 3, 77);
        // Passing 5 as the total turns the lives field into 3/5, and the CAPO suffix appears while
        // the run carries a nonzero captain id, 77 here.
        Assert.Equal(["Ondata 3/10 · sotto-ondata 2/4", "Vivi 5 · in arrivo 6 · vite 3/5 · CAPO in campo"], RiftText.PhaseLines(run, 0, 5));
        // Without the total argument only the lives count shows, and a captain id of 0 drops the
        // suffix.
        Assert.Equal("Vivi 5 · in arrivo 6 · vite 3", RiftText.PhaseLines(run with { CaptainNpcEntityId = 0 }, 0)[1]);
        // Captain returns 0 once the phase is Choice, even though the run still holds a captain
        // id.
        Assert.Equal(0u, RiftText.Captain(run with { Phase = RiftRunPhase.Choice }));
        Assert.Equal("DISTRUTTO", RiftText.PhaseTime(run with { Phase = RiftRunPhase.Closed, Lives = 0 }, 0));
    }
}
