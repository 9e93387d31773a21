/*
 * Drives a Godot run frame by frame to check the auction section's single countdown for the turn.
 * It builds the post-login screen and forces the network client into the authenticated state. It
 * then loads three lots and opens the auction panel. Over later frames it checks the countdown
 * text, shifts the stored lots timestamp back to simulate time passing, and checks that the turn
 * closes and bidding is disabled. Each stage runs on one exact frame count. A failed check or
 * missing node prints FAIL and exits with code 1; reaching the end prints PASS and quits normally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class AuctionTurnCheck : SceneTree
{
    private PostLoginScreen? _screen;
    private NetworkClient? _client;
    /// <summary>
    /// Kept as object because it is read through reflection; it is cast to ClientAuctionState where
    /// lots are applied, and passed as is to Age.
    /// </summary>
    private object? _auction;
    /// <summary>
    /// The first countdown reading is kept so the frame-9 failure message can show both readings.
    /// </summary>
    private string _first = string.Empty;
    /// <summary>
    /// Frame counter that picks which stage runs; stages sit a few frames apart so the UI can
    /// update between them.
    /// </summary>
    private int _frames;

    public override void _Initialize()
    {
        _screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn")
            .Instantiate<PostLoginScreen>();
        _screen.SettingsFilePath = "user://auction_turn_check.cfg";
        _screen.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_screen);
    }

    public override bool _Process(double delta)
    {
        try
        {
            _frames++;
            if (_frames == 1)
            {
                // A fixed 960x540 viewport keeps the captured screenshot at the size its file name
                // states.
                Root.Size = new Vector2I(960, 540);
                Root.ContentScaleSize = Root.Size;
            }

            if (_frames == 4)
            {
                _client = Root.GetNode<NetworkService>("/root/NetworkService").Client!;
                // Sets the authentication state by reflection rather than through a real login.
                typeof(NetworkClient).GetProperty(nameof(NetworkClient.CurrentAuthenticationState))!
                    .SetValue(_client, ClientAuthenticationState.Authenticated);
                _auction = typeof(NetworkClient).GetField("_auction", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .GetValue(_client)!;
                // Unix time in milliseconds, the unit the lot packets are given here.
                var now = (long)(Time.GetUnixTimeFromSystem() * 1000);
                // 1,800,000 ms is 30 minutes, so the countdown should start at 30:00.
                var closes = now + 1800000;
                ((ClientAuctionState)_auction).ApplyLots(new AuctionLotsPacket(new[]
                {
                    new AuctionStatePacket(400, now, closes, 3007, 1500, 1600, true),
                    new AuctionStatePacket(401, now, closes, 3007, 0, 100, false),
                    new AuctionStatePacket(402, now, closes, 3007, 0, 100, false),
                }));
                ((ControlPanelView)_screen!.FindChild("ControlPanel", true, false)).Open("auction");
                // Returning false keeps the main loop running so the later stages get their
                // frames.
                return false;
            }

            if (_frames == 7)
            {
                Check(Find<Control>("AuctionLot401").IsVisibleInTree(), "la lista dei lotti non si vede");
                Check(_screen!.FindChild("LotTime", true, false) == null, "c'è ancora un tempo per riga");
                _first = Countdown();
                // 29:59 is also accepted because a second may tick over between applying the lots
                // and this frame.
                Check(_first == "CHIUDE TRA 30:00" || _first == "CHIUDE TRA 29:59", "conto alla rovescia: " + _first);
                Capture("auction-turn-960x540.png");
                // Moves the lots 90 seconds into the past, so 30:00 should read 28:30 by frame 9.
                Age(90);
                return false;
            }

            if (_frames == 9)
            {
                var later = Countdown();
                Check(later == "CHIUDE TRA 28:30" || later == "CHIUDE TRA 28:29",
                    "il conto non scorre: " + _first + " → " + later);
                // 90 + 1860 = 1950 seconds in total, past the 1800-second window, so the turn must
                // show as closed.
                Age(1860);
                return false;
            }

            if (_frames == 11)
            {
                Check(Countdown() == "TURNO CHIUSO · ARRIVA IL NUOVO", "a zero: " + Countdown());
                Check(((Button)Find<Control>("AuctionLot401").FindChild("Bid", true, false)!).Disabled,
                    "a turno chiuso le offerte si spengono");
                GD.Print("PASS auction turn: un conto alla rovescia in cima per tutti i lotti, "
                    + "niente tempo per riga, scorre da sé con la sola sezione Asta aperta, "
                    + "a zero turno chiuso e offerte spente");
                Quit();
            }
        }
        catch (Exception ex)
        {
            // Every failed Check, missing node or failed cast lands here, and the run exits with
            // code 1.
            GD.PrintErr("FAIL auction turn: " + ex.Message);
            Quit(1);
        }

        return false;
    }

    void Age(int seconds)
    {
        var field = typeof(ClientAuctionState).GetField("_lotsTimestamp", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var timestamp = (long)field.GetValue(_auction)!;
        // The timestamp is in Stopwatch ticks, so seconds are scaled by ticks per second; with
        // Age(90) it moves back by 90 × Frequency.
        field.SetValue(_auction, timestamp - Stopwatch.Frequency * seconds);
    }

    string Countdown() => Find<Label>("AuctionCountdown").Text;

    T Find<T>(string name) where T : Node =>
        _screen!.FindChild(name, true, false) as T ?? throw new InvalidOperationException(name + " assente");

    void Capture(string name)
    {
        var args = OS.GetCmdlineUserArgs();
        // A screenshot is taken only when exactly one user argument is passed; that argument is
        // the output folder.
        if (args.Length != 1)
        {
            return;
        }

        Directory.CreateDirectory(args[^1]);
        using var image = Root.GetTexture().GetImage();
        image.SavePng(Path.Combine(args[^1], name));
    }

    static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
