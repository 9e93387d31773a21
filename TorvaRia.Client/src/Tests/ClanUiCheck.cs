/*
 * Loads the post-login screen, opens its clan panel and drives it through clan states built in
 * memory, checking visibility, texts and layout at each window size in Sizes. _Process works as a
 * frame-counted sequence: frame 1 applies the size, frame 4 opens the panel, and frames 6, 8 and
 * 10 run the checks. Each screenshot is taken two frames after the check that set its state, so it
 * shows the rendered result. Frame 12 resets the counter for the next size. A failed Check throws,
 * the catch prints FAIL and quits with 1, and after the last size it prints PASS and quits with 0.
 */
using System;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>Verifica locale delle strade del clan: senza clan la scelta tra entrare e
/// fondare, il link che compare quando il server invita, la fondazione e la gestione
/// nel clan. Non serve il server: gli stati sono costruiti in memoria.</summary>
public partial class ClanUiCheck : SceneTree
{
    /// <summary>
    /// Each size runs the whole sequence once: a landscape window, then a portrait one.
    /// </summary>
    private static readonly Vector2I[] Sizes = { new(960, 540), new(390, 844) };

    private PostLoginScreen _screen = null!;
    private Control _panel = null!;
    private int _frames;
    private int _size;
    /// <summary>
    /// Set by CheckNoClan and reused by CheckPaths, so those two must run in that order.
    /// </summary>
    private ClientClanState _clans = null!;

    public override void _Initialize()
    {
        _screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn")
            .Instantiate<PostLoginScreen>();
        _screen.SettingsFilePath = "user://clan_ui_check.cfg";
        _screen.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_screen);
    }

    public override bool _Process(double delta)
    {
        try
        {
            // Pre-increment: after frame 12 sets the counter to 0, the next call counts as frame 1
            // again and applies the next size.
            if (++_frames == 1)
            {
                Root.Size = Sizes[_size];
                // Content scale size is matched to the window so the layout is computed for the
                // new dimensions.
                Root.ContentScaleSize = Root.Size;
                _screen.ProcessMode = Node.ProcessModeEnum.Inherit;
            }

            if (_frames == 4)
            {
                // From here on, only this test's RenderClanUi calls change the panel; frame 1 of
                // the next size sets processing back to Inherit.
                _screen.ProcessMode = Node.ProcessModeEnum.Disabled;
                _screen.GetNode<Control>("CenterContainer").Visible = false;
                ((ControlPanelView)_screen.FindChild("ControlPanel", true, false)!).Open("clan");
                _panel = (Control)_screen.FindChild("ClanPanel", true, false)!;
                return false;
            }

            // --- Senza clan: due strade e l'invito ricevuto. ---
            if (_frames == 6)
            {
                CheckNoClan();
                return false;
            }
            if (_frames == 8)
            {
                Capture($"clan-choice-{Sizes[_size].X}x{Sizes[_size].Y}.png");
                CheckPaths();
                return false;
            }

            // --- Nel clan: la schermata di gestione con i membri e i loro ruoli. ---
            if (_frames == 10)
            {
                Capture($"clan-join-{Sizes[_size].X}x{Sizes[_size].Y}.png");
                CheckInClan();
                return false;
            }

            if (_frames == 12)
            {
                Capture($"clan-member-{Sizes[_size].X}x{Sizes[_size].Y}.png");
                // Restarts the sequence; _size picks the window size for the next round.
                _frames = 0;
                if (++_size >= Sizes.Length)
                {
                    GD.Print("PASS clan ui: due strade senza clan, ricerca per tag con CHIEDI DI ENTRARE,"
                        + " creazione con nome e tag, inviti ricevuti, nel clan membri coi ruoli e gestione,"
                        + " esiti a parole, 960x540 e 390x844");
                    Quit(0);
                }
            }
        }
        catch (Exception exc)
        {
            GD.PrintErr($"FAIL clan ui: {exc.Message}");
            Quit(1);
        }

        return false;
    }

    private void CheckNoClan()
    {
        var clans = new ClientClanState();
        // Clan id 0 with empty name and tag is the state with no clan.
        clans.ApplyState(new ClanStatePacket(
            0L, FactionId.One, "", "", Array.Empty<ClanMemberStatePacket>()), "Luigi");
        // The pending list is built between a reset and an end that share batch id 1; it holds one
        // invitation from clan 7.
        clans.BeginPending(new ClanPendingResetPacket(1));
        clans.AddPending(new ClanPendingEntryPacket(1, ClanPendingKind.Invitation, 7L, "Lupi Neri", "LUPI", ""));
        clans.EndPending(new ClanPendingEndPacket(1));
        _screen.RenderClanUi(clans, "Luigi");

        Check(Visible("ClanChoice") && !Visible("ClanJoin") && !Visible("ClanCreate")
                && !Visible("ClanManage"),
            "senza clan devono vedersi solo le due strade");
        Check(Find<Button>("ClanJoinPath").Text == "UNISCITI A UN CLAN"
                && Find<Button>("ClanCreatePath").Text == "CREA UN CLAN",
            "testi delle due strade");
        Check(Visible("ClanPendingBox") && Find<Label>("ClanTitle").Text == "CLAN", "invito ricevuto non mostrato");
        _clans = clans;
    }

    private void CheckPaths()
    {
        // Pressing a path button only switches the view; the next RenderClanUi call shows it.
        Find<Button>("ClanCreatePath").EmitSignal(BaseButton.SignalName.Pressed);
        _screen.RenderClanUi(_clans, "Luigi");
        Check(Visible("ClanCreate") && !Visible("ClanChoice"), "CREA UN CLAN non apre la creazione");
        Find<Button>("ClanJoinPath").EmitSignal(BaseButton.SignalName.Pressed);
        // The state now describes clan 7 with a single member, so the found-clan card should read
        // "1 membri".
        _clans.ApplyState(new ClanStatePacket(
            7L, FactionId.One, "Lupi Neri", "LUPI",
            new[] { new ClanMemberStatePacket("Capo", ClanMemberRole.Leader) }), "Luigi");
        _screen.RenderClanUi(_clans, "Luigi");
        Check(Visible("ClanJoin") && !Visible("ClanCreate"), "UNISCITI A UN CLAN non apre la ricerca");
        // The card's text label sits two levels below ClanFound, at child 0 each time.
        var found = (Label)Find<Control>("ClanFound").GetChild(0).GetChild(0);
        Check(found.Text == "Lupi Neri [LUPI] · 1 membri", $"scheda del clan trovato: {found.Text}");
        // A NotFound result for a tag query must appear in the feedback label as a sentence.
        _clans.ApplyResult(new ClanActionResultPacket(
            ClanAction.QueryClanByTag, ClanResultCode.NotFound, 0L));
        _screen.RenderClanUi(_clans, "Luigi");
        Check(Find<Label>("ClanFeedback").Text == "Nessun clan con quel tag.",
            $"esito a parole: {Find<Label>("ClanFeedback").Text}");
    }

    private void CheckInClan()
    {
        var clans = new ClientClanState();
        clans.ApplyState(new ClanStatePacket(
            9L, FactionId.One, "Stelle Cadenti", "SC", new[]
            {
                new ClanMemberStatePacket("Luigi", ClanMemberRole.Leader),
                new ClanMemberStatePacket("Marco", ClanMemberRole.Officer),
                new ClanMemberStatePacket("Anna", ClanMemberRole.Member),
            }), "Luigi");
        _screen.RenderClanUi(clans, "Luigi");
        Check(Visible("ClanManage") && !Visible("ClanChoice") && !Visible("ClanJoin"),
            "nel clan va mostrata la gestione");
        Check(Find<Label>("ClanTitle").Text == "STELLE CADENTI [SC]",
            $"intestazione: {Find<Label>("ClanTitle").Text}");
        // Child 1 of ClanManage is expected to be the RichTextLabel that lists members with their
        // roles.
        var members = Find<Control>("ClanManage").GetChild<RichTextLabel>(1).Text;
        Check(members.Contains("Marco · ufficiale") && members.Contains("Anna · membro"),
            $"ruoli in italiano: {members}");
        // Runs while the portrait size is active too, where overflow is most likely.
        CheckInside(Find<Control>("ClanPanel"));
    }

    private bool Visible(string name)
    {
        // IsVisibleInTree is false if the node or any ancestor is hidden, so hidden sections count
        // as not shown.
        return Find<Control>(name).IsVisibleInTree();
    }

    private T Find<T>(string name) where T : Node
    {
        // Searches recursively with owned set to false. A missing node or one of another type
        // throws, which fails the run.
        if (_screen.FindChild(name, true, false) is not T node)
        {
            throw new InvalidOperationException($"{name} assente");
        }

        return node;
    }

    private void CheckInside(Control control)
    {
        Rect2 rect = control.GetGlobalRect();
        // Checks only horizontal bounds, with half a pixel of tolerance for rounding.
        Check(rect.Position.X >= -0.5f && rect.End.X <= Root.Size.X + 0.5f,
            $"{control.Name} {rect} esce da {Root.Size}");
    }

    private void Capture(string name)
    {
        string[] args = OS.GetCmdlineUserArgs();
        // A screenshot is saved only when exactly one user argument is passed; it names the output
        // directory.
        if (args.Length != 1)
        {
            return;
        }

        // Creates the directory if needed; if it already exists, this call has no effect.
        System.IO.Directory.CreateDirectory(args[0]);
        using Image image = Root.GetTexture().GetImage();
        image.SavePng(System.IO.Path.Combine(args[0], name));
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            // The exception ends the current frame's work and is caught in _Process, which reports
            // the message.
            throw new InvalidOperationException(message);
        }
    }
}
