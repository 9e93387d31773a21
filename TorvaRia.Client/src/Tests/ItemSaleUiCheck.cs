/*
 * Drives an inventory screen through the item-sale flow frame by frame, with a fake transport in
 * place of the client's server peer so outgoing packets can be counted and server replies
 * injected. Setup swaps that peer and a connected state into the shared NetworkClient by
 * reflection, seeds a balance and loads a synthetic inventory page. Later steps select warehouse
 * rows, press the sell button and read its text and the status label. Results reach the client
 * through its private dispatch method, and expiries are forced by rewriting private timestamps
 * instead of waiting. Any failed check throws, which prints FAIL, restores the client and quits
 * with code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;
using LiteNetLib;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Interfaccia della vendita di un modulo: la stima al 25% del listino, il blocco delle
/// scelte che non si vendono (munizioni, Aetherium, senza listino) e dei moduli montati,
/// il doppio tocco, l'attesa del server, il rifiuto e la scadenza. La riga si prova anche
/// nel mondo e sul telefono; «Vendi drone» resta un pulsante a parte.
/// </summary>
public partial class ItemSaleUiCheck : SceneTree
{
    /// <summary>
    /// Resolved once at type initialization through Definition, so a data id missing from the craft
    /// catalog fails before any UI step runs.
    /// </summary>
    private static readonly int CannonId = Definition("phase_cannon_mk2");
    private static readonly int IonId = Definition("ion_disruptor_pve");
    private static readonly int ShieldId = Definition("aegis_shell_a1");

    /// <summary>
    /// Private members reached by reflection: the server peer is swapped for the fake Peer and the
    /// connection state forced, and both are restored on exit.
    /// </summary>
    private static readonly FieldInfo PeerField =
        typeof(NetworkClient).GetField("_serverPeer", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly PropertyInfo StateProperty = typeof(NetworkClient).GetProperty("CurrentState")!;

    /// <summary>
    /// The same scene is instantiated three ways: menu (not in world), in world, and in world on a
    /// phone-sized layout.
    /// </summary>
    private InventoryManagementScreen? _screen;
    private InventoryManagementScreen? _world;
    private InventoryManagementScreen? _phone;
    private NetworkClient? _client;
    /// <summary>
    /// The fake transport; its Sent list is the only record of what the client tried to put on the
    /// wire.
    /// </summary>
    private Peer _peer = null!;
    /// <summary>
    /// Values captured before the swap so Restore can put the client back as it was.
    /// </summary>
    private object? _oldPeer;
    private object? _oldState;
    private int _frames;

    /// <summary>
    /// Ids of owned ships and stored modules in the synthetic page; Select finds rows by these ids.
    /// </summary>
    private const long DartId = 77;
    private const long TitanId = 88;
    private const long FreeCannon = 101;
    private const long MountedCannon = 102;
    private const long Aetherium = 103;
    private const long Reaper = 104;
    private const long Vortex = 105;
    private const long Shield = 107;
    /// <summary>
    /// Starting Solaris balance; an accepted 50,000 sale must raise it to 1,050,000.
    /// </summary>
    private const long Credits = 1_000_000;

    public override void _Initialize()
    {
        _screen = GD.Load<PackedScene>("res://Scenes/UI/InventoryManagementScreen.tscn")
            .Instantiate<InventoryManagementScreen>();
        _screen.OpenedInWorld = false;
        // Il controllo non scrive nei comandi veri del giocatore.
        _screen.SettingsFilePath = "user://item_sale_ui_check.cfg";
        Root.AddChild(_screen);
    }

    /// <summary>
    /// Returning false keeps the SceneTree running; the check ends only through Quit.
    /// </summary>
    public override bool _Process(double delta)
    {
        if (_screen is null)
        {
            return false;
        }

        try
        {
            // Steps run only on these frame numbers, so the screen gets idle frames in between to
            // run its own processing before the next step reads it.
            switch (++_frames)
            {
                case 1:
                    Root.Size = new Vector2I(1920, 1080);
                    Root.ContentScaleSize = Root.Size;
                    Setup();
                    break;
                // Refusals and the first press of the sale run in one frame; the forced expiry is
                // only observed two frames later.
                case 4:
                    Refusals();
                    ArmAndExpire();
                    break;
                case 6:
                    CheckExpiredThenSell();
                    break;
                // Checks the accepted result from frame 6, then starts the refused and timed-out
                // shield sales.
                case 8:
                    CheckAccepted();
                    RejectAndTimeout();
                    break;
                case 10:
                    CheckTimedOut();
                    OpenWorld();
                    break;
                // The in-world screen added on frame 10 has had three frames to lay out before its
                // row is checked.
                case 13:
                    CheckWorldRow();
                    OpenPhone();
                    break;
                case 17:
                    CheckPhone();
                    GD.Print("PASS item sale ui: laser in Solaris libero vendibile con la stima del 25%, " +
                             "stesso laser montato sul Titan «smontalo», Aetherium e senza listino non " +
                             "vendibili, munizioni non vendibili, Wing-Pod rimandato a «Vendi drone»; prima " +
                             "pressione senza pacchetti, seconda con una richiesta sola (ItemSaleSerializer, " +
                             "canale Reliable), scadenza dei 4 s, niente seconda richiesta in attesa, esito " +
                             "accettato con saldo e inventario riletto, rifiuto InCombat, vendita senza " +
                             "risposta sbloccata e inventario riletto, esito tardivo scartato, testi di ogni " +
                             "codice; nel mondo sotto le schede, solo con Nave e Droni; telefono a misura di dito");
                    // Restore runs before Quit on both the success and the failure path.
                    Restore();
                    Quit();
                    break;
            }
        }
        catch (Exception error)
        {
            // Every Check failure, and any reflection lookup that returns null, lands here.
            GD.PrintErr("FAIL item sale ui: " + error);
            Restore();
            Quit(1);
        }

        return false;
    }

    /// <summary>
    /// Must run before any step that sends or receives, since it installs the fake peer and the
    /// balance that the sale estimate and button read.
    /// </summary>
    private void Setup()
    {
        _client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
        _peer = new Peer();
        // Saved before SetValue overwrites them; reversing the order would make Restore write the
        // fake peer back.
        _oldPeer = PeerField.GetValue(_client);
        _oldState = StateProperty.GetValue(_client);
        PeerField.SetValue(_client, _peer);
        StateProperty.SetValue(_client, ClientConnectionState.Connected);
        typeof(NetworkClient).GetProperty(nameof(NetworkClient.CurrentAuthenticationState))!
            .SetValue(_client, ClientAuthenticationState.Authenticated);
        // Il saldo è quello che la videata legge per la stima e per il pulsante.
        typeof(NetworkClient).GetField("_economyState", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(_client, new EconomyStatePacket(Credits, DartId, 0));
        // Starts with the free cannon present so it can be sold.
        ApplyPage(true);
    }

    private void ApplyPage(bool withCannon)
    {
        // BeginRefresh opens a fresh load, so a page applied later replaces the previous contents
        // instead of adding to them.
        _client!.Inventory.BeginRefresh();
        Check(_client.Inventory.TryApplyPage(
                  new InventoryPagePacket(0, false, Page(withCannon)), out _) &&
              _client.Inventory.IsComplete, "pagina sintetica rifiutata");
    }

    /// <summary>Magazzino d'esempio: due scafi, a richiesta il laser libero, i moduli da
    /// provare, le munizioni e, in chiusura, il laser montato sul Titan.</summary>
    private static InventoryEntryPacket[] Page(bool withCannon)
    {
        // Entries are positional: stored modules carry their own id with 0 where ships hold a ship
        // id, while the closing entry repeats MountedCannon's id with TitanId, which is what makes
        // the screen report it as mounted on the Titan.
        InventoryEntryPacket[] entries =
        [
            new(InventoryEntryKind.OwnedShip, 5, 1, 0, DartId, -1, 0, -1, 1, 0),
            new(InventoryEntryKind.OwnedShip, 4, 1, 0, TitanId, -1, 0, -1, 1, 0),
            ..withCannon ? new[] { Stored(InventoryEntryKind.WeaponModule, CannonId, FreeCannon, level: 7) }
                : Array.Empty<InventoryEntryPacket>(),
            Stored(InventoryEntryKind.WeaponModule, CannonId, MountedCannon, level: 3),
            Stored(InventoryEntryKind.WeaponModule, IonId, Aetherium),
            Stored(InventoryEntryKind.WingPodModule, 5003, Reaper),
            Stored(InventoryEntryKind.WeaponModule, 3007, Vortex),
            Stored(InventoryEntryKind.EquipmentModule, ShieldId, Shield),
            new(InventoryEntryKind.Consumable, 2003, 5000, 0, 0, -1, 0, -1, 0, 0),
            new(InventoryEntryKind.WeaponModule, CannonId, 1, MountedCannon, TitanId, 0, 3, -1, 1, 0),
        ];
        return entries;
    }

    /// <summary>
    /// Builds a warehouse entry with quantity 1 and the given level; the cannon uses level 7 for
    /// the free copy and 3 for the mounted one.
    /// </summary>
    private static InventoryEntryPacket Stored(InventoryEntryKind kind, int definition, long id,
        byte level = 1) =>
        new(kind, definition, 1, id, 0, -1, level, -1, 0, 0);

    /// <summary>
    /// Also clears the mobile layout override set by OpenPhone, even when Setup never ran.
    /// </summary>
    private void Restore()
    {
        PostLoginScreen.MobileLayoutForProbes = null;
        if (_client is null)
        {
            return;
        }

        PeerField.SetValue(_client, _oldPeer);
        StateProperty.SetValue(_client, _oldState);
    }

    /// <summary>
    /// Both lookups search recursively by node name, so they work on any of the three screen
    /// instances.
    /// </summary>
    private Button Sell(Node screen) => (Button)screen.FindChild("SellItem", true, false)!;
    private Label Status(Node screen) => (Label)screen.FindChild("ItemSaleStatus", true, false)!;

    /// <summary>
    /// Selects the warehouse row whose text contains "#id " and fires ItemSelected by hand, because
    /// ItemList.Select alone does not emit that signal and the screen reacts only to the signal.
    /// </summary>
    private void Select(long moduleId)
    {
        ItemList items = _screen!.GetNode<ItemList>(
            "Margin/ContentScroll/Content/Columns/Warehouse/Items");
        for (int i = 0; i < items.ItemCount; i++)
        {
            // The trailing space keeps "#101 " from matching a row for "#1010 ".
            if (items.GetItemText(i).Contains($"#{moduleId} "))
            {
                items.Select(i);
                items.EmitSignal(ItemList.SignalName.ItemSelected, i);
                return;
            }
        }

        throw new InvalidOperationException($"modulo {moduleId} assente dalla lista del magazzino");
    }

    /// <summary>
    /// Gets the display name through a throwaway entry, so expected texts follow whatever naming
    /// HangarItems uses.
    /// </summary>
    private static string Name(int definition, InventoryEntryKind kind = InventoryEntryKind.WeaponModule) =>
        HangarItems.Name(new InventoryEntryPacket(kind, definition, 1, 1, 0, -1, 0, -1, 0, 0));

    /// <summary>
    /// Counts every packet sent so far that decodes as a sale request; inventory queries and other
    /// packets are skipped.
    /// </summary>
    private int ItemSaleRequests() =>
        _peer.Sent.Count(sent => ItemSaleSerializer.TryDeserialize(sent.data, out ItemSaleRequestPacket _));

    /// <summary>
    /// Walks every refusal case before any sale, so the button must stay disabled for each, then
    /// ends with the free cannon selected for the next step.
    /// </summary>
    private void Refusals()
    {
        Button sell = Sell(_screen!);
        Label status = Status(_screen!);

        // Il listino del server: ogni modulo si vende al 25%.
        Check(ShopCatalog.ItemSaleRefundPercent == 25, "percentuale di vendita diversa dal 25%");
        // 25% of a 200,000 list price gives the 50,000 that every later text and balance check
        // assumes.
        Check(ShopCatalog.TryItemSaleRefund(CannonId, out long cannonRefund) &&
              cannonRefund == 50_000, $"stima del Phase Cannon Mk2: {cannonRefund}, attesa 50.000 (25% di 200.000)");

        // Nessuna selezione: nessun nome a caso, pulsante spento e testo d'attesa.
        Check(sell.Disabled && sell.Text == "VENDI" && status.Text == InventoryManagementScreen.ItemSaleIdleText,
              $"nessuna scelta: «{sell.Text}» «{status.Text}»");

        Select(MountedCannon);
        Check(sell.Disabled && status.Text.StartsWith("Montato (Titan") && status.Text.EndsWith("smontalo prima di venderlo."),
              $"Phase Cannon montato sul Titan: spento={sell.Disabled} «{status.Text}»");

        Select(Aetherium);
        Check(sell.Disabled && status.Text == "Non vendibile: listino in Aetherium o senza listino.",
              $"Ion Disruptor in Aetherium: spento={sell.Disabled} «{status.Text}»");
        Select(Vortex);
        Check(sell.Disabled && status.Text == "Non vendibile: listino in Aetherium o senza listino.",
              $"Vortex Repeater senza listino: spento={sell.Disabled} «{status.Text}»");

        Select(Reaper);
        Check(sell.Disabled && status.Text == "Per i droni usa «Vendi drone».",
            $"Reaper: spento={sell.Disabled} «{status.Text}»");
        Check(!((Button)_screen!.FindChild("SellPod", true, false)!).Disabled,
            $"il Reaper resta vendibile con «Vendi drone»");

        // Munizioni e materiale non si vendono: righe «×», mai confuse con i moduli.
        ItemList items = _screen!.GetNode<ItemList>(
            "Margin/ContentScroll/Content/Columns/Warehouse/Items");
        // Selecting each "×" row in turn leaves the last one selected, and the check below reads
        // the status for that row.
        for (int i = 0; i < items.ItemCount; i++)
        {
            if (items.GetItemText(i).Contains('×'))
            {
                items.Select(i);
                items.EmitSignal(ItemList.SignalName.ItemSelected, i);
            }
        }
        Check(sell.Disabled && status.Text == "Non vendibile: munizioni, razzi e materiali per ora non si vendono.",
            $"munizioni: spento={sell.Disabled} «{status.Text}»");

        Select(FreeCannon);
        string freeName = Name(CannonId);
        Check(!sell.Disabled && sell.Text == "VENDI" && status.Text == freeName + ": rende 50.000 Solaris (25% del listino).",
            $"Phase Cannon libero: spento={sell.Disabled} «{sell.Text}» «{status.Text}»");
    }

    /// <summary>
    /// The first press only arms the confirmation and must send nothing.
    /// </summary>
    private void ArmAndExpire()
    {
        Button sell = Sell(_screen!);
        int before = _peer.Sent.Count;
        sell.EmitSignal(BaseButton.SignalName.Pressed);
        string armed = "Premi di nuovo entro 4 s per vendere " + Name(CannonId) +
                       " per 50.000 Solaris (il potenziamento si perde).";
        // The packet count is compared against the count before the press, so earlier traffic does
        // not matter.
        Check(_peer.Sent.Count == before && sell.Text == "CONFERMA VENDITA" &&
              Status(_screen!).Text == armed,
            $"prima pressione: {_peer.Sent.Count - before} pacchetti, «{sell.Text}» «{Status(_screen!).Text}»");

        // La conferma scade: al passo dopo la pressione deve ripartire da capo.
        typeof(InventoryManagementScreen).GetField("_itemSellArmedUntil", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(_screen, 0UL);
    }

    /// <summary>
    /// Verifies the forced expiry reset the button, then performs a full two-press sale and the
    /// server's accepted reply.
    /// </summary>
    private void CheckExpiredThenSell()
    {
        Button sell = Sell(_screen!);
        Label status = Status(_screen!);
        Check(sell.Text == "VENDI" && status.Text.Contains("rende 50.000 Solaris"),
            $"dopo 4 s la conferma resta: «{sell.Text}» «{status.Text}»");
        int before = _peer.Sent.Count;
        // After expiry the first press has to arm again rather than sell; only the second press
        // sends.
        sell.EmitSignal(BaseButton.SignalName.Pressed);
        Check(_peer.Sent.Count == before && sell.Text == "CONFERMA VENDITA",
            "dopo la scadenza la prima pressione ha venduto");
        sell.EmitSignal(BaseButton.SignalName.Pressed);

        // Un solo pacchetto, canale Reliable.
        Check(_peer.Sent.Count == before + 1,
            $"seconda pressione: {_peer.Sent.Count - before} pacchetti");
        (byte[] data, byte channel, DeliveryMethod delivery) = _peer.Sent[^1];
        // The request must decode, name the free cannon, carry a non-empty request Guid and be
        // exactly 25 bytes on channel 0 with ReliableOrdered delivery.
        Check(data.Length == 25 && ItemSaleSerializer.TryDeserialize(data, out ItemSaleRequestPacket sale) &&
              sale.ModuleId == FreeCannon && sale.RequestId != Guid.Empty &&
              channel == 0 && delivery == DeliveryMethod.ReliableOrdered,
            "richiesta di vendita non valida sul filo");
        // While a sale is pending the button is disabled and shows the waiting text.
        Check(_client!.HasPendingItemSale && sell.Disabled && status.Text == "Vendita in attesa del server...",
            $"in attesa: spento={sell.Disabled} «{status.Text}»");

        // Nessun secondo tocco e nessuna seconda richiesta mentre il server non ha risposto.
        for (int i = 0; i < 3; i++)
        {
            sell.EmitSignal(BaseButton.SignalName.Pressed);
        }
        // Both the button and a direct SendItemSale call are checked: SendItemSale must return
        // false and add no packet while the first sale waits.
        Check(_peer.Sent.Count == before + 1 && !_client.SendItemSale(Shield) && _peer.Sent.Count == before + 1,
            "una seconda richiesta è partita mentre la prima era in attesa");

        // L'esito giusto sblocca la videata e legge l'inventario da capo.
        ItemSaleSerializer.TryDeserialize(data, out ItemSaleRequestPacket sent);
        int sentBefore = _peer.Sent.Count;
        // The reply reuses the request's Guid; the client matches the result to the pending sale
        // by it.
        Receive(ItemSaleSerializer.Serialize(new ItemSaleResultPacket(
            sent.RequestId, FreeCannon, ItemSaleCode.Accepted, 50_000, 1_050_000)));
        Check(!_client.HasPendingItemSale && _client.LastItemSaleResult is { Code: ItemSaleCode.Accepted },
            "esito accettato non registrato");
        Check(_client.TryGetEconomyState(out EconomyStatePacket updated) && updated.Credits == 1_050_000,
            "saldo Solaris non aggiornato dall'esito");
        // Exactly one new packet: an inventory query for page 0, and the inventory enters its
        // loading state.
        Check(_peer.Sent.Count == sentBefore + 1 &&
              InventoryQueryRequestSerializer.TryDeserialize(_peer.Sent[^1].data, out InventoryQueryRequestPacket reload) &&
              reload.PageIndex == 0, "inventario non riletto dopo la vendita");
        Check(_client.Inventory.IsLoading, "rilettura dell'inventario non iniziata");

        // Un esito ripetuto non rilegge l'inventario un'altra volta.
        Receive(ItemSaleSerializer.Serialize(new ItemSaleResultPacket(
            sent.RequestId, FreeCannon, ItemSaleCode.Accepted, 50_000, 1_050_000)));
        // Same Guid a second time: the sale is no longer pending, so nothing more is sent.
        Check(_peer.Sent.Count == sentBefore + 1, "un esito ripetuto ha riletto di nuovo l'inventario");

        // Il server ha tolto il laser: la pagina riletta non lo ha più.
        ApplyPage(false);
    }

    /// <summary>
    /// Runs after ApplyPage(false), so the reread page must no longer contain the sold cannon.
    /// </summary>
    private void CheckAccepted()
    {
        Label status = Status(_screen!);
        Check(status.Text == Name(CannonId) + " venduto: +50.000 Solaris.",
            "esito accettato: «" + status.Text + "»");
        Check(_client!.Inventory.Entries.All(e => e.ModuleId != FreeCannon),
            "il laser venduto è ancora nell'inventario");

        // Ogni codice si traduce in un testo che nomina il motivo, nessuno resta nudo.
        foreach (ItemSaleCode code in Enum.GetValues<ItemSaleCode>())
        {
            // Iterates every ItemSaleCode value, so a code added to the enum without a text fails
            // here.
            Check(!string.IsNullOrEmpty(InventoryManagementScreen.ItemSaleCodeText(code)),
                $"testo mancante per {code}");
        }

        Check(InventoryManagementScreen.ItemSaleCodeText(ItemSaleCode.Mounted).Contains("smontalo") &&
              InventoryManagementScreen.ItemSaleCodeText(ItemSaleCode.NotSellable) ==
                  "Non vendibile: listino in Aetherium o senza listino.",
            "testi dei rifiuti Mounted e NotSellable");
    }

    /// <summary>
    /// Sells the shield twice: first refused for combat, then left without a reply until the
    /// client's timeout fires.
    /// </summary>
    private void RejectAndTimeout()
    {
        Button sell = Sell(_screen!);

        // Lo scudo dell'A1, libero, si vende al 25% dalla videata.
        Select(Shield);
        // 500 Solaris at 25% means a shield list price of 2,000.
        Check(!sell.Disabled && Status(_screen!).Text == Name(ShieldId, InventoryEntryKind.EquipmentModule) +
              ": rende 500 Solaris (25% del listino).",
            $"scudo A1: «{Status(_screen!).Text}»");
        sell.EmitSignal(BaseButton.SignalName.Pressed);
        sell.EmitSignal(BaseButton.SignalName.Pressed);
        (byte[] data, _, _) = _peer.Sent[^1];
        Check(ItemSaleSerializer.TryDeserialize(data, out ItemSaleRequestPacket first) &&
              first.ModuleId == Shield, "vendita dello scudo non mandata");
        int before = _peer.Sent.Count;
        // The refusal carries a balance of 1,000,000, yet the balance must stay at 1,050,000, so a
        // refusal's balance field is not applied.
        Receive(ItemSaleSerializer.Serialize(new ItemSaleResultPacket(
            first.RequestId, Shield, ItemSaleCode.InCombat, 0, Credits)));
        Check(_peer.Sent.Count == before && !_client!.Inventory.IsLoading,
            "un rifiuto ha riletto l'inventario");
        Check(_client.TryGetEconomyState(out EconomyStatePacket kept) && kept.Credits == 1_050_000,
            "un rifiuto ha cambiato il saldo");
        Check(InventoryManagementScreen.DescribeItemSale(_client.LastItemSaleResult!.Value, "x") ==
              "Attendi 10 s fuori combattimento per vendere.",
            "testo del rifiuto InCombat");

        // Il rifiuto lascia riprovare: niente muro per un'altra voce.
        sell.EmitSignal(BaseButton.SignalName.Pressed);
        Check(Status(_screen!).Text.StartsWith("Premi di nuovo entro 4 s"),
            $"il rifiuto deve lasciare riprovare: {Status(_screen!).Text}");
        sell.EmitSignal(BaseButton.SignalName.Pressed);
        Check(_client.HasPendingItemSale,
            "seconda vendita dello scudo non in attesa");
        ItemSaleSerializer.TryDeserialize(_peer.Sent[^1].data, out ItemSaleRequestPacket second);
        // Each new sale must get a fresh Guid, otherwise a stale result could be matched to it.
        Check(second.RequestId != first.RequestId, "la nuova vendita riusa il Guid della precedente");

        // Scadenza: senza esito sblocca da sola e non scrive mai il testo di un esito inventato.
        FieldInfo sentAt = typeof(NetworkClient)
            .GetField("_itemSaleSentTimestamp", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // The private timeout check is invoked directly instead of waiting for the client to run
        // it.
        Action timeout = typeof(NetworkClient)
            .GetMethod("CheckItemSaleTimeout", BindingFlags.Instance | BindingFlags.NonPublic)!
            .CreateDelegate<Action>(_client);
        before = _peer.Sent.Count;
        // Una vendita appena inviata non scade: niente falso allarme a ogni rete normale.
        sentAt.SetValue(_client, Stopwatch.GetTimestamp() - (long)(Stopwatch.Frequency * 9.0));
        timeout();
        Check(_client.HasPendingItemSale && _peer.Sent.Count == before,
            "la vendita è scaduta prima di 10 s");

        sentAt.SetValue(_client, Stopwatch.GetTimestamp() - (long)(Stopwatch.Frequency * 11.0));
        timeout();
        Check(!_client.HasPendingItemSale && _client.ItemSaleTimedOut && _client.LastItemSaleResult is null,
            "vendita senza esito ancora in attesa o con un esito inventato");
        // Three sale requests in total: the cannon, the refused shield and the timed-out shield;
        // the timeout sends only an inventory query, never a repeat.
        Check(_peer.Sent.Count == before + 1 &&
              InventoryQueryRequestSerializer.TryDeserialize(_peer.Sent[^1].data, out InventoryQueryRequestPacket _) &&
              ItemSaleRequests() == 3,
            "dopo la scadenza l'inventario non è stato riletto, o la vendita è stata ripetuta");

        // Senza esito nessuno sa se è partita: l'inventario riletto governa, e un esito
        // tardivo non sblocca e non scrive il testo della vendita persa.
        Receive(ItemSaleSerializer.Serialize(new ItemSaleResultPacket(
            second.RequestId, Shield, ItemSaleCode.Accepted, 500, 1_050_500)));
        // A late accepted result for the expired Guid must leave both the result and the 1,050,000
        // balance untouched, not 1,050,500.
        Check(_client.LastItemSaleResult is null &&
              _client.TryGetEconomyState(out EconomyStatePacket late) && late.Credits == 1_050_000,
            "esito tardivo applicato");

        // La pagina riletta: lo scudo è tornato.
        ApplyPage(false);
    }

    /// <summary>
    /// Runs two frames after the timeout so the screen has redrawn its status.
    /// </summary>
    private void CheckTimedOut()
    {
        Check(Status(_screen!).Text ==
              "Il server non ha risposto: inventario riletto, controlla il magazzino prima di riprovare.",
            "testo della scadenza: " + Status(_screen!).Text);
        Check(!Sell(_screen!).Disabled, "dopo la scadenza il pulsante resta spento");
    }

    /// <summary>
    /// A second instance opened in world mode, sharing the settings path with the first.
    /// </summary>
    private void OpenWorld()
    {
        _world = GD.Load<PackedScene>("res://Scenes/UI/InventoryManagementScreen.tscn")
            .Instantiate<InventoryManagementScreen>();
        _world.OpenedInWorld = true;
        _world.SettingsFilePath = "user://item_sale_ui_check.cfg";
        Root.AddChild(_world);
    }

    /// <summary>
    /// Checks layout and visibility of the sale row per tab, then frees the world instance before
    /// the phone step.
    /// </summary>
    private void CheckWorldRow()
    {
        TabContainer tabs = (TabContainer)_world!.FindChild("EquipmentTabs", true, false)!;
        Control row = (Control)_world.FindChild("ItemSale", true, false)!;

        // Nel mondo la riga sta subito sotto le schede.
        Check(ReferenceEquals(row.GetParent(), tabs.GetParent()) &&
              row.GetIndex() == tabs.GetIndex() + 1,
            $"nel mondo la riga deve stare subito sotto le schede: {row.GetParent().Name} #{row.GetIndex()}");

        // La riga si vede solo con le schede Nave e Droni.
        Node parent = row.GetParent();
        // Switching to Overview and back must hide then show the row without moving it to another
        // parent.
        tabs.CurrentTab = TabIndex("Nave", tabs);
        Check(row.Visible, "con la scheda Nave la riga deve vedersi");
        tabs.CurrentTab = TabIndex("Droni", tabs);
        Check(row.Visible, "con la scheda Droni la riga deve vedersi");
        tabs.CurrentTab = TabIndex("Panoramica", tabs);
        Check(!row.Visible, "con la Panoramica la riga non deve vedersi");
        tabs.CurrentTab = TabIndex("Nave", tabs);
        Check(row.Visible && ReferenceEquals(row.GetParent(), parent),
            "tornando alla Nave la riga deve vedersi, senza cambiare genitore");

        // «Vendi drone» resta nella scheda Droni.
        Node pod = (Node)_world.FindChild("PodSale", true, false)!;
        Check(pod.GetParent().Name == "Droni", "«Vendi drone» resta nella scheda Droni: " + pod.GetParent().Name);
        Check(Sell(_world).Text == "VENDI" && Sell(_world).Disabled,
            "nel mondo senza scelta il pulsante è spento");

        // Freed so only the menu screen, now hidden, and the phone screen remain for the final
        // step.
        _world.QueueFree();
    }

    /// <summary>
    /// Forces the mobile layout, shrinks the window to 390 by 844 and opens a third instance on the
    /// Ship tab.
    /// </summary>
    private void OpenPhone()
    {
        PostLoginScreen.MobileLayoutForProbes = true;
        Root.Size = new Vector2I(390, 844);
        Root.ContentScaleSize = Root.Size;
        // The first screen is hidden so its controls do not overlap the phone checks.
        _screen!.Visible = false;

        _phone = GD.Load<PackedScene>("res://Scenes/UI/InventoryManagementScreen.tscn")
            .Instantiate<InventoryManagementScreen>();
        _phone.OpenedInWorld = true;
        _phone.SettingsFilePath = "user://item_sale_ui_check.cfg";
        Root.AddChild(_phone);

        // Sul telefono si apre la scheda Nave, dove sta la riga della vendita.
        TabContainer tabs = (TabContainer)_phone.FindChild("EquipmentTabs", true, false)!;
        // No break: if several tabs share the name, the last one stays selected.
        for (int i = 0; i < tabs.GetTabCount(); i++)
        {
            if (tabs.GetTabControl(i).Name == "Nave")
            {
                tabs.CurrentTab = i;
            }
        }
    }

    /// <summary>
    /// Runs four frames after OpenPhone so the layout has settled at phone size.
    /// </summary>
    private void CheckPhone()
    {
        Button sell = Sell(_phone!);
        Label status = Status(_phone!);
        // Half a pixel of tolerance against a 44-pixel touch target absorbs rounding from scaling.
        Check(sell.IsVisibleInTree() && sell.Size.Y >= 43.5f,
            $"telefono: pulsante alto {sell.Size.Y}, atteso almeno {44f}");

        // Pulsante e riga di stato cadono dentro la larghezza dello schermo.
        foreach (Control control in new Control[] { sell, status })
        {
            Rect2 rect = control.GetGlobalRect();
            // Each control's global rectangle must fit within 0 to the viewport width, with half a
            // pixel of tolerance on each side.
            Check(rect.Position.X >= -0.5f && rect.End.X <= Root.Size.X + 0.5f,
                $"telefono: {control.Name} {rect} esce dallo schermo largo {Root.Size.X}");
        }
        // La riga di stato ha testo e una larghezza utile.
        Check(status.GetLineCount() >= 1 && status.Size.X > 40,
            $"telefono: riga di stato larga {status.Size.X}");
    }

    /// <summary>
    /// A custom delegate is needed because ReadOnlySpan&lt;byte&gt; cannot be a generic argument of
    /// Action; its signature must match the private DispatchPacket for CreateDelegate to bind.
    /// </summary>
    private delegate void Dispatch(IClientTransportPeer peer, ReadOnlySpan<byte> data,
        byte channel, DeliveryMethod delivery);

    /// <summary>
    /// Feeds a packet into the client as if it came from the fake peer on channel 0 with
    /// ReliableOrdered delivery; the byte array converts to the span implicitly.
    /// </summary>
    private void Receive(byte[] data) =>
        typeof(NetworkClient).GetMethod("DispatchPacket", BindingFlags.Instance | BindingFlags.NonPublic)!
            .CreateDelegate<Dispatch>(_client!)(_peer, data, 0, DeliveryMethod.ReliableOrdered);

    /// <summary>
    /// Called from static initializers, so a missing id surfaces as a type initialization failure.
    /// </summary>
    private static int Definition(string dataId)
    {
        Check(ItemCraftCatalog.TryGetEquipmentDefinitionId(dataId, out int id), dataId + " assente dal catalogo");
        return id;
    }

    /// <summary>
    /// Throws instead of logging, so the first failing condition stops the run and reaches the
    /// catch in _Process.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>Indice della scheda del contenitore con quel nome.</summary>
    private static int TabIndex(string name, TabContainer tabs)
    {
        for (int i = 0; i < tabs.GetTabCount(); i++)
        {
            if (tabs.GetTabControl(i).Name == name)
            {
                return i;
            }
        }

        // Throws rather than returning an index, so a renamed tab stops the run instead of
        // selecting the wrong one.
        throw new InvalidOperationException("scheda assente: " + name);
    }

    /// <summary>Trasporto finto: niente rete, solo i pacchetti in uscita da contare.</summary>
    private sealed class Peer : IClientTransportPeer
    {
        /// <summary>
        /// Stores each outgoing packet with its channel and delivery method in send order; checks
        /// read the latest through Sent[^1].
        /// </summary>
        public readonly List<(byte[] data, byte channel, DeliveryMethod delivery)> Sent = new();

        /// <summary>
        /// Always reports connected, so the client never treats the fake link as dropped.
        /// </summary>
        public ConnectionState ConnectionState => ConnectionState.Connected;

        public void Send(byte[] data, byte channelNumber, DeliveryMethod deliveryMethod)
        {
            Sent.Add((data, channelNumber, deliveryMethod));
        }
    }
}
