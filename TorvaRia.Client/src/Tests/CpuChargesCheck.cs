/*
 * Loads a synthetic inventory page into the live network client and uses reflection to put that
 * client into an authenticated, in-world state. It then calls two private static helpers of
 * PostLoginScreen: one must count charges only for the active ship in the configuration in use,
 * and the other must turn activation results into readable text. The work starts on the third
 * frame. Every Check throws on failure, and the single catch turns that into a FAIL line and exit
 * code 1, while success prints PASS and exits with 0.
 */
using System;
using System.Reflection;
using TorvaRia.Client.Networking;
using Godot;
using Data = TorvaRia.Shared.Data;
using Packets = TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Una CPU a cariche conta solo le cariche della nave attiva nella configurazione in uso,
/// non quelle di un'altra nave, di un'altra configurazione o sfuse. I messaggi d'esito
/// dell'attivazione devono essere leggibili.
/// </summary>
public partial class CpuChargesCheck : SceneTree
{
    /// <summary>
    /// Ship id that the cargo state below carries; entries owned by OtherShip must not add to any
    /// count.
    /// </summary>
    private const long ActiveShip = 77L;
    private const long OtherShip = 78L;

    /// <summary>
    /// Counts calls to _Process so the check can wait for the third frame.
    /// </summary>
    private int _frames;

    /// <summary>
    /// One page holds every case: both ships, the active ship's modules in each configuration,
    /// another ship's module and loose copies, so a wrong filter changes the totals checked later.
    /// </summary>
    private static readonly Packets.InventoryEntryPacket[] Page =
    [
        // Le due navi: quella attiva usa la configurazione 2, l'altra la 1.
        new(Packets.InventoryEntryKind.OwnedShip, 3, 1, 0, ActiveShip, -1, 0, -1, 2, 0),
        new(Packets.InventoryEntryKind.OwnedShip, 4, 1, 0, OtherShip, -1, 0, -1, 1, 0),
        // La CPU a cariche della nave attiva nella configurazione in uso e il navigatore
        // nell'altra configurazione.
        new(Packets.InventoryEntryKind.CpuModule, 6012, 7, 61, ActiveShip, 0, 1, -1, 2, 0),
        new(Packets.InventoryEntryKind.CpuModule, 6011, 1, 62, ActiveShip, 0, 1, -1, 1, 0),
        // Quella di un'altra nave, che non deve contare.
        new(Packets.InventoryEntryKind.CpuModule, 6015, 20, 63, OtherShip, 0, 1, -1, 1, 0),
        // Le stesse sfuse, senza nave.
        new(Packets.InventoryEntryKind.CpuModule, 6012, 7, 61, 0, -1, 1, -1, 0, 0),
        new(Packets.InventoryEntryKind.CpuModule, 6011, 1, 62, 0, -1, 1, -1, 0, 0),
        new(Packets.InventoryEntryKind.CpuModule, 6015, 20, 63, 0, -1, 1, -1, 0, 0),
        // Una copia nella nave attiva ma nella configurazione non in uso.
        new(Packets.InventoryEntryKind.CpuModule, 6012, 7, 61, ActiveShip, 1, 1, -1, 1, 0),
    ];

    public override bool _Process(double delta)
    {
        // Frames one and two return false to keep the tree running, so the test body runs on the
        // third call.
        if (++_frames < 3)
        {
            return false;
        }

        try
        {
            var network = Root.GetNode<NetworkService>("/root/NetworkService").Client;
            // The refresh is opened first, and the page must both be accepted and leave the
            // inventory complete before any count is read.
            network.Inventory.BeginRefresh();
            Check(network.Inventory.TryApplyPage(new Packets.InventoryPagePacket(0, false, Page), out _)
                && network.Inventory.IsComplete, "pagina sintetica rifiutata");
            // These states and the private cargo field are set by reflection so the client looks
            // logged in and in the world without a server; the cargo packet names ActiveShip.
            typeof(NetworkClient).GetProperty("CurrentAuthenticationState")!
                .SetValue(network, ClientAuthenticationState.Authenticated);
            typeof(NetworkClient).GetProperty("CurrentWorldState")!
                .SetValue(network, ClientWorldState.InWorld);
            typeof(NetworkClient).GetField("_shipCargoState", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(network, new Packets.ShipCargoStatePacket(ActiveShip, 1500, 0, 0, 0, 0, 0, 0, 0));
            var charges = typeof(global::TorvaRia.Client.UI.PostLoginScreen)
                .GetMethod("CpuCharges", BindingFlags.Static | BindingFlags.NonPublic)!;
            // Only the active ship's entry in the configuration in use may contribute, giving 7;
            // the copy in the other configuration and the loose copies must add nothing.
            Check((int)charges.Invoke(null, [network, Data.CpuEffect.Cloak])! == 7,
                "il velo conta cariche fuori dalla nave attiva o dalla configurazione in uso");
            // HomeJump must total zero with this page, so none of its other entries may lend it a
            // charge.
            Check((int)charges.Invoke(null, [network, Data.CpuEffect.HomeJump])! == 0,
                "il navigatore di un'altra nave non deve contare");
            var describe = typeof(global::TorvaRia.Client.UI.PostLoginScreen)
                .GetMethod("DescribeCpuResult", BindingFlags.Static | BindingFlags.NonPublic)!;
            // Builds a result packet from the effect, code and charges left, and returns the
            // private formatter's text.
            string Said(Data.CpuEffect effect, Packets.CpuActivateCode code, ushort left) =>
                (string)describe.Invoke(null, [new Packets.CpuActivateResultPacket(effect, code, left)])!;
            // The Cloak acceptance with 6 left must show that number, and each HomeJump code needs
            // its own wording.
            Check(Said(Data.CpuEffect.Cloak, Packets.CpuActivateCode.Accepted, 6).Contains("primo attacco")
                && Said(Data.CpuEffect.Cloak, Packets.CpuActivateCode.Accepted, 6).Contains("6")
                && Said(Data.CpuEffect.HomeJump, Packets.CpuActivateCode.Accepted, 19).Contains("stazione")
                && Said(Data.CpuEffect.HomeJump, Packets.CpuActivateCode.InCombat, 0).Contains("fuori combattimento")
                && Said(Data.CpuEffect.HomeJump, Packets.CpuActivateCode.NotAllowedHere, 0).Contains("settore"),
                "messaggi delle CPU a cariche non leggibili");
            GD.Print("PASS cpu charges: cariche della nave attiva nella configurazione in uso, messaggi d'esito");
            Quit(0);
        }
        catch (Exception e)
        {
            GD.PrintErr($"FAIL cpu charges: {e}");
            Quit(1);
        }

        // Quit has already been requested on both paths that reach here, so false is returned in
        // every case.
        return false;
    }

    /// <summary>
    /// Throws with the message so the catch in _Process reports which expectation failed.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
