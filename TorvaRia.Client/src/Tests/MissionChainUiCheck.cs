/*
 * Checks the pure text functions that turn a `MissionChainStatePacket` into the HUD tracker,
 * minimap objective, step list with rewards, and step notice. It covers no state, a visit step, a
 * hunt step with a count, and the finished chain, with no scene and no server. Every expectation
 * goes through `Check`, which throws. The catch in `_Initialize` reports the first failure and
 * quits with 1; a full pass prints a summary and quits with 0.
 */
using System;
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

// I testi della catena: il tracker della HUD, l'obiettivo della minimappa,
// l'elenco coi premi e l'avviso del passo. Sono funzioni pure sul
// `MissionChainStatePacket`. Così i controlli coprono ogni passo, la catena
// finita e chi non ha ancora uno stato, senza la scena né il server.
public partial class MissionChainUiCheck : SceneTree
{
    public MissionChainUiCheck()
    {
        // Setting a project setting to an empty Variant erases it, so the NetworkService autoload
        // entry is removed before the checks run.
        ProjectSettings.SetSetting("autoload/NetworkService", new Godot.Variant());
    }

    public override void _Initialize()
    {
        try
        {
            byte chainId = 1;
            // Step value the catalog uses for a finished tutorial chain; the checks use it as the
            // step past the last one.
            byte chainDone = MissionChainCatalog.Tutorial.CompletedStep;

            Check(MissionChainText.Hud(null) == "MISSIONE\nIn attesa del server", "senza stato");
            // Steps are 0-based in the packet and 1-based on screen: step 0 shows as "passo 1/4"
            // with no counter, while step 1 with progress 2 shows "Caccia: 2/3".
            Check(
                MissionChainText.Hud(new MissionChainStatePacket(chainId, 0, 0))
                    == "MISSIONE · passo 1/4\nVisita",
                "visita: " + MissionChainText.Hud(new MissionChainStatePacket(chainId, 0, 0)));
            Check(
                MissionChainText.Hud(new MissionChainStatePacket(chainId, 1, 2))
                    == "MISSIONE · passo 2/4\nCaccia: 2/3",
                "caccia: " + MissionChainText.Hud(new MissionChainStatePacket(chainId, 1, 2)));
            // A finished chain shows the chain name instead of a step number.
            Check(
                MissionChainText.Hud(new MissionChainStatePacket(chainId, chainDone, 0))
                    == "MISSIONE · Primi passi\nCompletata",
                "finita: " + MissionChainText.Hud(new MissionChainStatePacket(chainId, chainDone, 0)));

            // The finished chain and a missing state both give the default objective.
            Check(MissionChainText.CurrentObjective(new MissionChainStatePacket(chainId, 0, 0))
                    == MissionObjective.VisitGate
                && MissionChainText.CurrentObjective(new MissionChainStatePacket(chainId, 3, 0))
                    == MissionObjective.Purchase
                && MissionChainText.CurrentObjective(new MissionChainStatePacket(chainId, chainDone, 0))
                    == default(MissionObjective)
                && MissionChainText.CurrentObjective(null) == default(MissionObjective),
                "obiettivo in corso");
            Check(MissionChainText.Hint(new MissionChainStatePacket(chainId, 2, 0))
                .Contains("20 ferrite + 10 silicium"), "suggerimento della raffinazione");

            string details = MissionChainText.Details(new MissionChainStatePacket(chainId, 1, 1));
            // In the list, ✓ marks a done step, ▶ marks the current one with its progress, and ·
            // marks a future one.
            Check(details.StartsWith("Primi passi · passo 2 di 4")
                && details.Contains("✓ 1. Visita") && details.Contains("▶ 2. Caccia (1/3)")
                && details.Contains("· 4. Compra")
                && details.Contains("Premio: +2.500 Solaris, +2.000 XP, +1 onore, +5 Aetherium"),
                $"elenco dei passi:\n{details}");

            Check(MissionChainText.Completed(chainId, 0)
                    == "Missione: Visita completata · +1.000 Solaris, +500 XP",
                "avviso della visita");
            // Asking for the notice of a step past the end gives an empty string.
            Check(MissionChainText.Completed(chainId, chainDone) == string.Empty, "avviso oltre la fine");

            GD.Print("PASS mission chain ui: tracker per passo e a catena finita, obiettivo della minimappa,"
                + " elenco coi premi, avviso del passo");
            Quit(0);
        }
        catch (Exception exception)
        {
            GD.PushError($"FAIL mission chain ui: {exception}");
            // Exit code 1 marks the failure for whatever launched the script.
            Quit(1);
        }
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
