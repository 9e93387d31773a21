/*
 * Loads the post-login screen and then feeds wing pod level-up packets straight into the
 * NetworkClient's private DispatchPacket. It uses reflection to install a fake server peer and to
 * set the connected and authenticated states. Rejected inputs are sent first: the packet while not
 * in the world, from another peer, on channel 1 with Sequenced delivery, cut short by one byte, or
 * with its last byte set above the maximum or to 1. None of them may raise WingPodLevelUpReceived
 * or show the notice. Then the valid packet must raise the event once and show a white notice near
 * the top, above the open control panel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;

namespace TorvaRia.Client.Tests;

// Controllo del salto di livello di un pod d'ala ricevendo il pacchetto dal
// dispatcher del client: pacchetto corretto accettato una volta con avviso in
// alto; pacchetti non validi, da peer o canale sbagliati o fuori dal mondo
// senza effetto.
public partial class WingPodLevelUpCheck : SceneTree
{
    private PostLoginScreen _world;
    private int _frames;

    public override void _Initialize()
    {
        // A separate settings file keeps this run apart from other runs, and the flag shows the
        // HUD without a world.
        _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        _world.SettingsFilePath = "user://wing_pod_level_up_check.cfg";
        _world.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_world);
    }

    public override bool _Process(double delta)
    {
        // Waits until the fourth frame. After one pass _world is set to null, so later frames
        // return here.
        if (_world == null || ++_frames < 4) return false;
        var client = GetRoot().GetNode<NetworkService>("/root/NetworkService").Client;

        // Sets a property of the client by name through reflection.
        void Write(string name, object value) =>
            typeof(NetworkClient).GetProperty(name).SetValue(client, value);

        try
        {
            var received = new List<WingPodLevelUpPacket>();
            Action<WingPodLevelUpPacket> onLevelUp = packet => received.Add(packet);
            var panel = (ControlPanelView)_world.FindChild("ControlPanel", true, false);
            panel.Open("equipment");
            var feedback = (Control)_world.FindChild("ActionFeedback", true, false);
            var label = (Label)feedback.GetChild(0);
            var peer = new Peer();
            // The fake peer becomes the server peer, so a different Peer instance counts as a
            // wrong sender.
            typeof(NetworkClient).GetField("_serverPeer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, peer);
            Write("CurrentState", ClientConnectionState.Connected);
            Write("CurrentAuthenticationState", ClientAuthenticationState.Authenticated);
            // Binds the private DispatchPacket to this client. The Dispatch delegate must match
            // its parameter list.
            var dispatch = typeof(NetworkClient).GetMethod("DispatchPacket", BindingFlags.NonPublic | BindingFlags.Instance)
                .CreateDelegate<Dispatch>(client);
            client.WingPodLevelUpReceived += onLevelUp;
            var packet = new WingPodLevelUpPacket(60, 5003, 4);
            byte[] data = WingPodLevelUpSerializer.Serialize(packet);
            // The last byte holds the level, so these copies carry MaximumLevel + 1 and level 1,
            // and both must be rejected.
            byte[] tooHigh = (byte[])data.Clone(), malformed = (byte[])data.Clone();
            tooHigh[^1] = (byte)(WingPodExperience.MaximumLevel + 1);
            malformed[^1] = 1;
            // Only this first dispatch happens outside the world. The state is switched to InWorld
            // right after it.
            Write("CurrentWorldState", ClientWorldState.NotInWorld);
            dispatch(peer, data, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
            Write("CurrentWorldState", ClientWorldState.InWorld);
            dispatch(new Peer(), data, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
            dispatch(peer, data, 1, LiteNetLib.DeliveryMethod.Sequenced);
            // The same packet with its last byte dropped.
            dispatch(peer, data[..^1], 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
            dispatch(peer, tooHigh, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
            dispatch(peer, malformed, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
            Check(received.Count == 0 && label.Text != "Reaper salito al livello 4",
                $"pacchetti non validi accettati: {received.Count}, avviso «{label.Text}»");
            dispatch(peer, data, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
            Check(received.Count == 1 && received[0] == packet, "evento del pod: " + received.Count);
            Check(WingPodLevelText.LevelUp(packet) == "Reaper salito al livello 4", WingPodLevelText.LevelUp(packet));
            Check(label.Text == "Reaper salito al livello 4" && feedback.Visible, "avviso: «" + label.Text + "»");
            // The notice must be white and start within the top quarter of the screen.
            Check(label.LabelSettings.FontColor == Colors.White &&
                  feedback.GetGlobalRect().Position.Y < _world.Size.Y * 0.25f,
                $"l'avviso deve essere bianco e in alto: {feedback.GetGlobalRect()}");
            // The panel opened earlier must still be visible, with the notice drawn at a higher
            // ZIndex.
            Check(panel.Visible && feedback.ZIndex > panel.ZIndex,
                $"l'avviso resta sotto il Pannello aperto: {feedback.ZIndex} contro {panel.ZIndex}");
            // Unsubscribes the handler and returns the world state to NotInWorld before quitting.
            client.WingPodLevelUpReceived -= onLevelUp;
            GD.Print("PASS wing pod level up: pacchetto 146 dal dispatcher, evento una volta, avviso bianco in alto «Reaper salito al livello 4» sopra il Pannello aperto; corto, fuori scala, peer o canale sbagliati e fuori dal mondo ignorati");
            Write("CurrentWorldState", ClientWorldState.NotInWorld);
            Quit(0);
        }
        catch (Exception error) { GD.PrintErr("FAIL wing pod level up: " + (error.InnerException ?? error)); Quit(1); }
        _world = null;
        return false;
    }

    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    private sealed class Peer : IClientTransportPeer
    {
        /// <summary>
        /// Always reports Connected, and Send discards whatever it gets.
        /// </summary>
        public LiteNetLib.ConnectionState ConnectionState => LiteNetLib.ConnectionState.Connected;
        public void Send(byte[] data, byte channelNumber, LiteNetLib.DeliveryMethod deliveryMethod) { }
    }

    private delegate void Dispatch(IClientTransportPeer peer, ReadOnlySpan<byte> data, byte channel, LiteNetLib.DeliveryMethod delivery);
}
