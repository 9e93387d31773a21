/*
 * Runs as a Godot SceneTree that drives one client through a scripted playtest and talks to an
 * outside coordinator through files in a shared directory. _Process moves through phases: connect,
 * log in, load the inventory screen and wait for server state, then write a "ready" marker. After
 * that it polls for "<role>-command-*.json" files and hands one at a time to Execute. Execute
 * presses buttons and reads private screen fields by reflection, waits for server-confirmed state,
 * saves screenshots and writes an "ack-<id>" marker. Any failed check writes a "failure" marker
 * and quits with code 1; the "finish" command writes a report and quits with code 0.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorvaRia.Client.Tests;

public partial class StabilizationPlaytest : SceneTree
{
    /// <summary>
    /// Holds one "name:value" entry per completed command; "finish" requires at least four and puts
    /// them in the report.
    /// </summary>
    private readonly List<string> _checks = new();
    /// <summary>
    /// Phase of the startup state machine in _Process: 0 connecting, 1 waiting for authentication,
    /// 2 waiting for initial state, 3 polling commands.
    /// </summary>
    private int _phase;
    /// <summary>
    /// Id of the last completed command; command files with an Id at or below it are skipped, so
    /// each file runs once.
    /// </summary>
    private int _commandId;
    /// <summary>
    /// True while an Execute call is running, so _Process starts no second command until the
    /// current one acknowledges.
    /// </summary>
    private bool _busy;
    private string _directory = "";
    private string _role = "";
    private ulong _started;
    private InventoryManagementScreen? _inventory;
    private PostLoginScreen? _world;
    /// <summary>
    /// Looks up the NetworkService node on every access instead of caching it.
    /// </summary>
    private NetworkClient Client => GetRoot().GetNode<NetworkService>("NetworkService").Client;

    /// <summary>
    /// Throws when a required environment variable is absent, so setup fails before any scene work
    /// starts.
    /// </summary>
    private static string Env(string name) => System.Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException("Missing " + name);
    /// <summary>
    /// Checks report failure by throwing; the catch blocks in _Process and Execute turn the
    /// exception into a failure marker and exit code 1.
    /// </summary>
    private static void Check(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }
    /// <summary>
    /// Reads a non-public instance field by reflection on the object's runtime type; a missing
    /// field or a null value both raise MissingFieldException.
    /// </summary>
    private static T Field<T>(object screen, string name)
        => (T)(screen.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(screen) ?? throw new MissingFieldException(name));
    /// <summary>
    /// Valid only after the "world" command has stored _world.
    /// </summary>
    private GroupPanelView GroupPanel => Field<GroupPanelView>(_world!, "_groupPanel");

    public override void _Initialize()
    {
        // Start time for the overall 150-second deadline checked in _Process.
        _started = Time.GetTicksMsec();
        _directory = Env("DGW_STAB4_DIRECTORY");
        _role = Env("DGW_STAB4_ROLE");
        int width = int.Parse(Env("DGW_STAB4_WIDTH"));
        // Keeps the viewport at 16:9, e.g. width 1280 gives 1280 * 9 / 16 = 720; the content scale
        // size follows so UI layout uses the same size.
        Root.Size = new Vector2I(width, width * 9 / 16);
        Root.ContentScaleSize = Root.Size;
        // Only direct children of the root trigger this; each PostLoginScreen gets a per-role
        // settings file in the shared directory.
        Root.ChildEnteredTree += node =>
        {
            if (node is PostLoginScreen world)
                world.SettingsFilePath = Path.Combine(_directory, _role + "-settings.cfg");
        };
    }

    public override bool _Process(double delta)
    {
        try
        {
            // Deadline is 150000 ms from _Initialize, checked every frame before any phase work.
            Check(Time.GetTicksMsec() - _started < 150000, "STAB-4 client deadline");
            // Reconnect is requested on every phase-0 frame until the client reports a connection.
            if (_phase == 0)
                GetRoot().GetNode<NetworkService>("NetworkService").Reconnect();
            if (_phase == 0 && Client.IsConnected)
            {
                Check(Client.SendLoginRequest(Env("DGW_TEST_ACCOUNT"), Env("DGW_TEST_ACCOUNT_PASSWORD"), false), "login");
                _phase = 1;
                return false;
            }
            if (_phase == 1 && Client.IsAuthenticated)
            {
                _inventory = GD.Load<PackedScene>("res://Scenes/UI/InventoryManagementScreen.tscn").Instantiate<InventoryManagementScreen>();
                Root.AddChild(_inventory);
                CurrentScene = _inventory;
                _phase = 2;
                return false;
            }
            // All four pieces of server state must have arrived before the client signals
            // readiness.
            if (_phase == 2
                && Client.Inventory.IsComplete
                && Client.TryGetAuctionState(out _)
                && Client.TryGetEconomyState(out _)
                && Client.TryGetAccountFaction(out var seeded))
            {
                Check(seeded.Faction == FactionId.One, "seeded faction");
                // The ready marker holds the authenticated account id for the coordinator.
                Mark("ready", Client.AuthenticatedAccountId.ToString());
                _phase = 3;
                return false;
            }
            // Command files are checked only when no command is running; the first file found with
            // a newer Id starts and the loop stops.
            if (_phase == 3 && !_busy)
            {
                foreach (var file in Directory.GetFiles(_directory, _role + "-command-*.json"))
                {
                    try
                    {
                        // Default serializer options match the record's property names Id, Name
                        // and Value case-sensitively.
                        var command = JsonSerializer.Deserialize<Command>(File.ReadAllText(file))!;
                        if (command.Id <= _commandId)
                            continue;
                        // Set before Execute because Execute returns at its first await and
                        // _Process keeps running on later frames.
                        _busy = true;
                        Execute(command);
                        break;
                    }
                    catch (IOException exception) when ((exception.HResult & 0xffff) is 32 or 33)
                    {
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
        // Returning false keeps the SceneTree running; only Quit ends the process.
        return false;
    }

    /// <summary>
    /// Polls the predicate once per frame with a 12-second limit per call, then waits three more
    /// frames so UI updates from the new state can finish laying out before the next step.
    /// </summary>
    private async Task Until(Func<bool> predicate, string label)
    {
        var start = Time.GetTicksMsec();
        while (!predicate())
        {
            // A timeout throws inside the async chain and reaches Execute's catch block, naming
            // the wait in the failure message.
            Check(Time.GetTicksMsec() - start < 12000, "Timeout " + label);
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        }
        for (var i = 0; i < 3; i++)
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Writes to a ".tmp" file first and moves it over the final name with overwrite, so a reader
    /// never sees a half-written marker.
    /// </summary>
    private void Mark(string name, string value)
    {
        string final = Path.Combine(_directory, _role + "-" + name);
        File.WriteAllText(final + ".tmp", value);
        File.Move(final + ".tmp", final, true);
    }

    /// <summary>
    /// Requires the control to be visible and fully inside the viewport, and fully inside every
    /// ancestor Control that clips its contents.
    /// </summary>
    private void Bounds(Control control, string label)
    {
        Check(control.IsVisibleInTree() && GetRoot().GetVisibleRect().Encloses(control.GetGlobalRect()), label + " outside viewport");
        for (var parent = control.GetParent(); parent != null; parent = parent.GetParent())
            if (parent is Control range && range.ClipContents)
                Check(range.GetGlobalRect().Encloses(control.GetGlobalRect()), label + " clipped by parent");
    }

    /// <summary>
    /// Asks every enclosing ScrollContainer to scroll the control into view, waits three frames for
    /// scrolling and layout, then checks bounds.
    /// </summary>
    private async Task Reveal(Control control)
    {
        for (var parent = control.GetParent(); parent != null; parent = parent.GetParent())
            if (parent is ScrollContainer scroll)
                scroll.EnsureControlVisible(control);
        for (var i = 0; i < 3; i++)
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        Bounds(control, control.Name);
    }

    /// <summary>
    /// Simulates a click: the button must be visible, in bounds and enabled; a toggle button's
    /// state is flipped before Pressed is emitted.
    /// </summary>
    private async Task Press(Button button)
    {
        await Reveal(button);
        Check(!button.Disabled, "Disabled " + button.Text);
        if (button.ToggleMode) button.ButtonPressed = !button.ButtonPressed;
        button.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>
    /// Does nothing if the panel is already visible; otherwise opens the control panel with the
    /// menu button if needed and presses the matching section button.
    /// </summary>
    private async Task OpenPanel(string name)
    {
        var panel = Field<PanelContainer>(_world!, name);
        if (panel.IsVisibleInTree()) return;
        var controlPanel = Field<ControlPanelView>(_world!, "_controlPanel");
        if (!controlPanel.Visible) await Press(Field<Button>(_world!, "_menuButton"));
        // Section buttons are found by recursive name search: "_groupPanel" maps to
        // "groupSection", "_clanPanel" to "clanSection", and any other name to name + "Section".
        await Press((Button)controlPanel.FindChild((name == "_groupPanel" ? "group" : name == "_clanPanel" ? "clan" : name) + "Section", true, false));
        await Until(() => panel.IsVisibleInTree(), "control panel section " + name);
    }

    private async Task Capture(string name)
    {
        // Waiting for FramePostDraw makes the viewport texture hold the frame just drawn.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using var image = Root.GetTexture().GetImage();
        // The width check makes sure the image was taken at the configured size before it is saved
        // as "<role>-<name>.png".
        Check(image.GetWidth() == Root.Size.X && image.SavePng(Path.Combine(_directory, _role + "-" + name + ".png")) == Error.Ok, "capture " + name);
    }

    /// <summary>
    /// Runs as async void, so _Process does not wait for it; completion shows only through _busy,
    /// _commandId and the ack marker, and any exception is handled by the catch block below.
    /// </summary>
    private async void Execute(Command command)
    {
        try
        {
            switch (command.Name)
            {
                case "inventory":
                {
                    var list = Field<ItemList>(_inventory!, "_warehouse");
                    // 99 rows are expected in the warehouse list.
                    await Until(() => list.ItemCount == 99, "99 warehouse rows from paged inventory");
                    var ships = Field<ItemList>(_inventory!, "_ships");
                    var owned = Field<List<InventoryEntryPacket>>(_inventory!, "_shipEntries");
                    // The leader needs at least three owned ships and other roles at least one,
                    // and stats must exist for every owned ship before comparing.
                    await Until(() => owned.Count >= (_role == "leader" ? 3 : 1) && owned.All(ship => Client.TryGetShipEffectiveStats(ship.ShipId, out _)), "authoritative stats for owned ships");
                    // The single selected ship row indexes _shipEntries, so list rows and entries
                    // are taken to share order.
                    var selected = owned[ships.GetSelectedItems().Single()];
                    Check(Client.TryGetEconomyState(out var economy), "active ship state received");
                    if (_role == "leader") Check(selected.ShipId != economy.ActiveShipId, "leader must compare two different ships");
                    Check(Client.TryGetShipEffectiveStats(selected.ShipId, out var selectedStats), "selected ship stats received");
                    Check(Client.TryGetShipEffectiveStats(economy.ActiveShipId, out var activeStats), "active ship stats received");
                    var comparison = Field<Label>(_inventory!, "_shipStatsComparison");
                    // Hull values are formatted with Italian grouping ("N0", it-IT) to match the
                    // Italian comparison text.
                    string selectedHull = selectedStats.MaximumHull.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("it-IT"));
                    string activeHull = activeStats.MaximumHull.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("it-IT"));
                    await Until(() => comparison.Text.Contains($"Selezionata #{selected.ShipId}") && (selected.ShipId == economy.ActiveShipId ? comparison.Text.Contains("(attiva)") : comparison.Text.Contains($"Attiva #{economy.ActiveShipId}")) && comparison.Text.Contains(selectedHull) && comparison.Text.Contains(activeHull) && comparison.Text.Contains("laser") && comparison.Text.Contains("slot armi/equip."), "rendered authoritative ship stats comparison");
                    await Reveal(comparison);
                    await Capture("ship-stats");
                    // Index 98 is the last of the 99 rows; Select does not emit ItemSelected, so
                    // the signal is emitted by hand for the screen to react.
                    list.Select(98);
                    list.EmitSignal(ItemList.SignalName.ItemSelected, 98);
                    list.EnsureCurrentIsVisible();
                    // A scroll value above zero shows the list really scrolled to reach the last
                    // row.
                    await Until(() => list.GetVScrollBar().Value > 0, "warehouse last row scrolling");
                    Check(list.GetSelectedItems().Single() == 98, "last warehouse selection");
                    // The slot picker must offer exactly as many entries as the server's weapon
                    // slot count for the selected ship.
                    Check(Field<OptionButton>(_inventory!, "_slot").ItemCount == selectedStats.WeaponSlots, "slot choices differ from server stats");
                    await Reveal(list);
                    await Capture("warehouse-last");
                    await Reveal(Field<Button>(_inventory!, "_auctionBid"));
                    await Reveal(Field<Button>(_inventory!, "_enter"));
                    await Capture("inventory-actions");
                    break;
                }
                case "auction-timeout":
                {
                    // Six queries and one bid of 100 are sent at once; the wait below needs the
                    // client to time out the bid and clear its pending flag.
                    for (var i = 0; i < 6; i++)
                        Check(Client.SendAuctionQuery(), "burst query");
                    Check(Client.SendAuctionBid(100), "burst bid intention");
                    await Until(() => Client.AuctionBidTimedOut && !Client.HasPendingAuctionBid, "dropped bid timeout");
                    // After the timeout no result or auction state may remain, the bid button must
                    // be disabled and the status must say the outcome was not received.
                    Check(Client.LastAuctionResult == null && !Client.TryGetAuctionState(out _)
                        && Field<Button>(_inventory!, "_auctionBid").Disabled
                        && Field<Label>(_inventory!, "_auctionStatus").Text.Contains("Esito non ricevuto"), "timeout recovery feedback");
                    await Reveal(Field<Button>(_inventory!, "_auctionRefresh"));
                    await Capture("auction-timeout");
                    await Press(Field<Button>(_inventory!, "_auctionRefresh"));
                    // Refresh must clear the timeout flag and return state with highest bid 0 and
                    // 10,000 credits.
                    await Until(() => !Client.AuctionBidTimedOut
                        && Client.TryGetAuctionState(out var state)
                        && state.HighestBid == 0 && Client.TryGetEconomyState(out var economy)
                        && economy.Credits == 10_000, "refresh unknown bid outcome");
                    break;
                }
                case "bid":
                {
                    // The amount comes from the command value; one frame lets the screen update
                    // the bid button before it is pressed.
                    Field<LineEdit>(_inventory!, "_auctionAmount").Text = command.Value.ToString();
                    await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                    await Press(Field<Button>(_inventory!, "_auctionBid"));
                    Check(Client.HasPendingAuctionBid, "real bid submitted");
                    await Until(() => !Client.HasPendingAuctionBid, "bid response");
                    Check(Client.LastAuctionResult is { Code: AuctionResultCode.Accepted }, "Bid rejected: " + Client.LastAuctionResult?.Code);
                    // Success needs an accepted result and auction state showing the bid amount as
                    // highest with this client leading.
                    await Until(() => Client.TryGetAuctionState(out var state) && state.HighestBid == command.Value && state.IsLeader, "bid state confirmation");
                    Check(Field<Label>(_inventory!, "_auctionStatus").Text.Contains("Sei in testa"), "bid leader feedback");
                    await Capture("bid-" + command.Value);
                    break;
                }
                case "auction-query":
                {
                    // Records the version before refreshing so only a newer auction state meets
                    // the wait.
                    var version = Client.AuctionVersion;
                    await Press(Field<Button>(_inventory!, "_auctionRefresh"));
                    // The command value is the other client's higher bid, so this client must no
                    // longer lead.
                    await Until(() => Client.AuctionVersion > version && Client.TryGetAuctionState(out var state) && state.HighestBid == command.Value && !state.IsLeader, "outbid replicated");
                    // An amount of 0 must disable the bid button without sending a bid.
                    Field<LineEdit>(_inventory!, "_auctionAmount").Text = "0";
                    await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                    Check(Field<Button>(_inventory!, "_auctionBid").Disabled && !Client.HasPendingAuctionBid, "invalid bid disabled");
                    await Capture("outbid");
                    break;
                }
                case "world":
                    await Press(Field<Button>(_inventory!, "_enter"));
                    await Until(() => CurrentScene is PostLoginScreen && Client.IsInWorld && Client.HasReceivedWorldSnapshot, "real world entry");
                    _world = (PostLoginScreen)CurrentScene!;
                    // The world marker holds this client's player entity id, which the coordinator
                    // can pass to the other role as a command value.
                    Mark("world", Client.PlayerEntityId.ToString());
                    break;
                case "ships":
                {
                    // The value is the peer's entity id; checked throws OverflowException for
                    // values outside the uint range.
                    uint peer = checked((uint)command.Value);
                    await Until(() => Client.TryGetLocalShipState(out var localState) && localState.ShipType == ShipType.Raptor && Client.TryGetRemoteShipState(peer, out var remoteState) && remoteState.ShipType == ShipType.Raptor && Field<Dictionary<uint, MeshInstance3D>>(_world!, "_remotePlayerVisuals").ContainsKey(peer), "two Raptor states");
                    var stealther = Field<Mesh>(_world!, "_stealtherMesh"); var local = Field<MeshInstance3D>(_world!, "_localPlayerMesh"); var remote = Field<Dictionary<uint, MeshInstance3D>>(_world!, "_remotePlayerVisuals")[peer];
                    // Both ships must use the same loaded "_stealtherMesh" with at least one
                    // surface and no material override, and the remote ship must be visible.
                    Check(stealther is ArrayMesh mesh && mesh.GetSurfaceCount() > 0 && local.Mesh == stealther && remote.Mesh == stealther && local.MaterialOverride == null && remote.MaterialOverride == null && remote.Visible, "Stealther local/remote imported mesh/material");
                    await Capture("stealther");
                    break;
                }
                case "move":
                {
                    var origin = Client.LocalPlayerSpatialState!.Position;
                    // Targets X + 12 and Z + 6 from the start, about 13.4 units away, so the check
                    // for more than 10 units passes only after snapshots show real movement.
                    Check(Client.SendMoveToRequest(origin.X + 12, origin.Z + 6), "move intention");
                    await Until(() => Client.LocalPlayerSpatialState is { HasSnapshot: true } state && System.Numerics.Vector3.Distance(state.Position, origin) > 10, "authoritative movement");
                    Check(Field<MeshInstance3D>(_world!, "_localPlayerMesh").Mesh == Field<Mesh>(_world!, "_stealtherMesh"), "mesh survives movement");
                    await Capture("stealther-moving");
                    break;
                }
                case "invite":
                {
                    await OpenPanel("_groupPanel");
                    // Setting Text does not emit TextChanged, so the signal is sent by hand for
                    // the panel to update its invite button.
                    Field<LineEdit>(GroupPanel, "_groupInviteTarget").Text = command.Value.ToString();
                    Field<LineEdit>(GroupPanel, "_groupInviteTarget").EmitSignal(LineEdit.SignalName.TextChanged, command.Value.ToString());
                    await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                    // Group version is captured before the press so only a result arriving
                    // afterwards counts.
                    var version = Client.Groups.Version;
                    await Press(Field<Button>(GroupPanel, "_groupInviteButton"));
                    await Until(() => Client.Groups.Version > version && Client.Groups.LastActionResult is { Action: GroupAction.Invite, Code: GroupResultCode.Accepted }, "UI invite accepted");
                    break;
                }
                case "accept":
                    // The invitation must arrive before the accept button can do anything.
                    await Until(() => Client.Groups.PendingInvitation != null, "invitation");
                    await OpenPanel("_groupPanel");
                    await Press(Field<Button>(GroupPanel, "_groupAcceptButton"));
                    await Until(() => Client.Groups.HasGroup && Client.Groups.LastActionResult is { Action: GroupAction.Accept, Code: GroupResultCode.Accepted }, "UI accept");
                    break;
                case "group-full":
                    // Five members are expected; the picker below must list four, and the
                    // filled-in invite target must leave inviting disabled.
                    await Until(() => Client.Groups.MemberPlayerEntityIds.Count == 5, "full group replicated");
                    await OpenPanel("_groupPanel");
                    Field<LineEdit>(GroupPanel, "_groupInviteTarget").Text = command.Value.ToString();
                    Field<LineEdit>(GroupPanel, "_groupInviteTarget").EmitSignal(LineEdit.SignalName.TextChanged, command.Value.ToString());
                    await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                    Check(Field<Button>(GroupPanel, "_groupInviteButton").Disabled, "full group invite disabled");
                    Check(Field<OptionButton>(GroupPanel, "_groupMemberPicker").ItemCount == 4, "all other members selectable");
                    Bounds(Field<PanelContainer>(_world!, "_groupPanel"), "full group panel");
                    await Capture("group-full");
                    break;
                case "remove-last":
                {
                    var picker = Field<OptionButton>(GroupPanel, "_groupMemberPicker");
                    // Picks the last member entry and emits ItemSelected by hand, since Select
                    // does not emit it.
                    picker.Select(picker.ItemCount - 1);
                    picker.EmitSignal(OptionButton.SignalName.ItemSelected, picker.Selected);
                    await Press(Field<Button>(GroupPanel, "_groupRemoveButton"));
                    await Until(() => Client.Groups.MemberPlayerEntityIds.Count == 4 && Client.Groups.LastActionResult is { Action: GroupAction.Remove, Code: GroupResultCode.Accepted }, "last member removal");
                    break;
                }
                case "clan":
                    await OpenPanel("_clanPanel");
                    // Expects 50 clan members and 30 pending proposals; the pickers must list 49
                    // and 30 entries, and the texts must include the last seeded names.
                    await Until(() => Client.Clans.OwnClan?.Members.Count == 50 && Client.Clans.Pending.Count == 30, "50 members/30 proposals from DB");
                    var members = Field<RichTextLabel>(_world!, "_clanMembers"); var pending = Field<RichTextLabel>(_world!, "_clanPending");
                    var memberPicker = Field<OptionButton>(_world!, "_clanMemberPicker"); var proposalPicker = Field<OptionButton>(_world!, "_clanProposalPicker");
                    Check(memberPicker.ItemCount == 49 && proposalPicker.ItemCount == 30 && members.Text.Contains("stab_member_49") && pending.Text.Contains("stab_pending_29"), "no truncated clan lists");
                    // Indexes 48 and 29 are the last picker entries, chosen to show the ends of
                    // both lists can be selected.
                    memberPicker.Select(48); memberPicker.EmitSignal(OptionButton.SignalName.ItemSelected, 48);
                    proposalPicker.Select(29); proposalPicker.EmitSignal(OptionButton.SignalName.ItemSelected, 29);
                    // Both text lists are scrolled to their maximum; after one frame a value above
                    // zero shows they can scroll.
                    members.GetVScrollBar().Value = members.GetVScrollBar().MaxValue;
                    pending.GetVScrollBar().Value = pending.GetVScrollBar().MaxValue;
                    await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                    Check(members.GetVScrollBar().Value > 0 && pending.GetVScrollBar().Value > 0, "clan lists scroll to bottom");
                    Bounds(Field<PanelContainer>(_world!, "_clanPanel"), "clan panel");
                    await Capture("clan-lists");
                    var panel = Field<PanelContainer>(_world!, "_clanPanel");
                    // The panel's first child must be a ScrollContainer; scrolling it to the
                    // bottom must keep both picker selections and bring the member picker inside
                    // bounds.
                    var outer = panel.GetChild<ScrollContainer>(0);
                    outer.ScrollVertical = (int)outer.GetVScrollBar().MaxValue;
                    await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                    Check(outer.ScrollVertical > 0 && memberPicker.Selected == 48 && proposalPicker.Selected == 29, "outer scroll and selection");
                    Bounds(memberPicker, "last clan member picker");
                    await Capture("clan-actions");
                    break;
                case "finish":
                    // Returns before the shared acknowledge path, so "finish" is never added to
                    // _checks and the report is written before its ack.
                    Check(_checks.Count >= 4, "empty playtest");
                    Mark("report.json", JsonSerializer.Serialize(new { success = true, role = _role, width = Root.Size.X, checks = _checks, coverage = "Godot PC rendered, WSS isolated DB, automated UI signals; Dummy audio, no human assessment/mobile/WAN" }));
                    GD.Print("PASS STAB-4 Godot " + _role + ": " + string.Join(", ", _checks));
                    Mark("ack-" + command.Id, "finish");
                    Quit(0);
                    return;
                default: throw new InvalidOperationException("Unknown command " + command.Name);
            }
            // Order matters: the check is recorded and _commandId advanced before the ack, and
            // _busy is cleared last, so the next poll skips this file.
            _checks.Add(command.Name + ":" + command.Value);
            _commandId = command.Id;
            Mark("ack-" + command.Id, command.Name);
            _busy = false;
        }
        catch (Exception exception) { Fail(exception); }
    }

    /// <summary>
    /// Logs the full exception, writes its message to the "failure" marker and quits with exit code
    /// 1.
    /// </summary>
    private void Fail(Exception error)
    {
        GD.PushError("FAIL STAB-4 " + _role + ": " + error);
        Mark("failure", error.Message);
        Quit(1);
    }

    /// <summary>
    /// Shape of a command file; Value is an amount, id or target depending on Name.
    /// </summary>
    private record Command(int Id, string Name, long Value);
}
