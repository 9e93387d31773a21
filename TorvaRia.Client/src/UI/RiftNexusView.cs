/*
 * Builds and refreshes the Nexus Rift panel: rift rows on the left, the selected rift's portal and
 * jump or life actions in the centre, and the generator bench on the right. While the panel is
 * visible and a client is bound, _Process snapshots the client's rift, economy and progression
 * state into a RiftPanelData through Collect every 0.25 s. It passes that snapshot to Show, which
 * redraws rows, centre, wallet, multiplier, spin controls and log from it. Button handlers send
 * spin or action requests through the bound client, show a local message when a send fails, and
 * zero the timer so the next frame refreshes. Sizes are registered as rescaling closures that
 * FitColumns replays when the window crosses the compact width. Successful spin results are queued
 * and drained into the log a few lines per frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// The Nexus Rift panel: the rift rows on the left (shared-pool rifts grouped in their own box), the selected
/// rift's portal in the centre, and the generator bench on the right (price, multiplier chain, ×N batch,
/// confirmation, log).
///
/// What the player wants to know is almost always there without a click: every row shows parts X/N. The
/// refresh is a plain 0.25 s timer while the panel is visible.
/// </summary>
internal sealed partial class RiftNexusView : HBoxContainer
{
    /// <summary>Ticket batches in the order the batch selector offers them.</summary>
    private static readonly byte[] Batches = [1, 5, 10, 100];

    // _mobile is an adaptation baseline: measured when the panel is built, like every other surface. The
    // column widths are not: they adapt to the window we actually got (see FitColumns).
    private readonly bool _mobile;
    /// <summary>
    /// One entry per rift, added by BuildRow in the same order the rows were placed in the left
    /// column (shared-pool rows first); ShowRow walks this list on every Show.
    /// </summary>
    private readonly List<GateRow> _rows = [];
    private readonly Label _aetherium;
    private readonly Label _tickets;
    private readonly Label _price;
    private readonly HFlowContainer _badges;
    /// <summary>
    /// Five cells for ×2 through ×6: index i shows multiplier i + 2, so ×2 is index 0 and ×6 is
    /// index 4.
    /// </summary>
    private readonly Label?[] _multiplierCells = new Label?[5];
    private readonly CheckBox _armed;
    private readonly Label _multiplierNote;
    private readonly OptionButton _batch;
    private readonly Button _spin;
    private readonly HBoxContainer _confirmRow;
    private readonly Label _confirmText;
    private readonly Label _spinReason;
    private readonly RichTextLabel _log;
    private readonly Label _riftTitle;
    private readonly RiftPiecesControl _portal;
    private readonly Label _counter;
    private readonly Label _info;
    private readonly Button _prepare;
    private readonly Button _buyLife;
    private readonly Label _actionReason;
    private readonly ColorRect _tint;
    private readonly Button _oddsToggle;
    private readonly PanelContainer _oddsPanel;
    private readonly RichTextLabel _odds;
    private readonly PanelContainer _logPanel;
    private readonly VBoxContainer _lifeConfirmRow;
    private readonly Label _lifeConfirmText;
    /// <summary>
    /// True while the centre shows the life-purchase confirmation instead of the BUY LIVES button;
    /// ShowCentre clears it whenever that button is hidden or disabled.
    /// </summary>
    private bool _confirmingLife;
    /// <summary>
    /// Log lines produced by FeedLog and waiting for DrainLog; each entry carries its own colour.
    /// </summary>
    private readonly Queue<(string Text, Color Color)> _pendingLog = new();

    /// <summary>
    /// Returns the current client or null; a null client stops _Process from polling, and send
    /// handlers treat null as a failed send.
    /// </summary>
    private Func<NetworkClient?> _client = static () => null;
    /// <summary>
    /// Last snapshot passed to Show; UI handlers re-run Show(_data) so local state changes such as
    /// confirmations redraw without waiting for new server data.
    /// </summary>
    private RiftPanelData _data = new();
    /// <summary>
    /// Network id of the rift shown in the centre and targeted by spins and portal actions.
    /// </summary>
    private byte _selected;
    /// <summary>
    /// Set once the player picks a row; from then on Show no longer moves the selection to the rift
    /// of the active run.
    /// </summary>
    private bool _selectionFromUser;
    /// <summary>
    /// Seconds until the next poll; handlers set it to 0 so the frame after a request polls
    /// immediately.
    /// </summary>
    private double _refreshTimer;
    // Immediate feedback for our own actions, cleared when the matching server answer arrives (spin) or when
    // the next one is asked for (action).
    private string _localSpinMessage = string.Empty;
    /// <summary>
    /// Set by OnAction when a send fails and cleared on the next successful send; while non-empty
    /// it replaces the centre's reason text.
    /// </summary>
    private string _localActionMessage = string.Empty;
    /// <summary>
    /// Spin result version already handed to FeedLog; starting at uint.MaxValue makes the first
    /// snapshot count as new unless its version is that value.
    /// </summary>
    private uint _shownSpinVersion = uint.MaxValue;
    /// <summary>
    /// Highest spin request number already queued for the log, so a result present in several
    /// snapshots is logged only once.
    /// </summary>
    private uint _lastLoggedRequest;
    /// <summary>
    /// True while the ×100 confirmation row replaces the spin button.
    /// </summary>
    private bool _confirming;
    /// <summary>
    /// Badge texts plus the compact flag from the last badge rebuild; null forces ShowWallet to
    /// rebuild the badges.
    /// </summary>
    private string? _badgeKey;
    /// <summary>
    /// Closures that reapply a font size or minimum size from _small; FitColumns runs all of them
    /// when compact mode flips.
    /// </summary>
    private readonly List<Action> _scalers = [];
    /// <summary>
    /// Current compact state: starts equal to _mobile and is recomputed by FitColumns from the
    /// window width.
    /// </summary>
    private bool _small;
    /// <summary>
    /// Kept so FitColumns can resize the side columns after construction.
    /// </summary>
    private VBoxContainer _left;
    private VBoxContainer _right;

    public RiftNexusView()
    {
        // The constructor builds every control once; later updates only change text, colours,
        // visibility and sizes, and only the discount badges are rebuilt.
        Name = "RiftNexus";
        // Read once here; FitColumns never turns a mobile layout back to the wide one, because
        // compact is forced on whenever _mobile is set.
        _mobile = PostLoginScreen.IsMobileLayout;
        _small = _mobile;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        // The panel is a full-screen Control over the world; its containers, texture and shade ignore the
        // mouse so only the real controls take clicks.
        MouseFilter = MouseFilterEnum.Ignore;
        // Gap between the three columns.
        AddThemeConstantOverride("separation", _mobile ? 6 : 12);

        // Each column also bounds itself: the fill fraction sets the target when there is room, and the
        // narrower bound is what keeps the text readable on a smaller window.
        VBoxContainer left = Column("Left", _mobile ? 4 : 8);
        // Initial minimum only: FitColumns replaces it with a width derived from the window on the
        // first Show.
        left.CustomMinimumSize = new Vector2(_mobile ? 150 : 170, 0);
        _left = left;
        AddChild(left);

        // Uses TitleS, so the title font shrinks and grows with compact mode.
        var leftTitle = new Label { Name = "Title", Text = "GENERATORE DEL RIFT", LabelSettings = TitleS(17, 12, HudStyle.Amber), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        left.AddChild(leftTitle);

        // Boxed group holding the rows of rifts whose pool is shared; it is added to the left
        // column only if at least one such rift exists.
        var pool = new PanelContainer { Name = "SharedPool", MouseFilter = MouseFilterEnum.Ignore };
        var poolBox = HudStyle.Slot();
        poolBox.SetContentMarginAll(_mobile ? 4 : 8);
        pool.AddThemeStyleboxOverride("panel", poolBox);
        var poolBody = Column("Body", _mobile ? 3 : 6);
        pool.AddChild(poolBody);
        var poolTitle = new Label { Name = "PoolTitle", Text = "BACINO CONDIVISO", LabelSettings = TitleS(12, 10, HudStyle.Muted) };
        poolBody.AddChild(poolTitle);
        // Lets the pool box be skipped entirely when the catalog has no shared-pool rift.
        bool anyInPool = false;
        // Shared-pool rifts are built inside the box in catalog order.
        foreach (var rift in RiftCatalog.All)
        {
            if (!RiftCatalog.TryGetPool(rift, out var p) || p.Kind != RiftPoolKind.Shared)
                continue;
            poolBody.AddChild(BuildRow(rift));
            anyInPool = true;
        }
        // The box goes in before the other rows, so shared-pool rifts appear first in the column
        // and first in _rows.
        if (anyInPool)
            left.AddChild(pool);

        // Second pass over the catalog for every rift not in a shared pool, including rifts with
        // no pool at all.
        foreach (var rift in RiftCatalog.All)
        {
            if (RiftCatalog.TryGetPool(rift, out var p) && p.Kind == RiftPoolKind.Shared)
                continue;
            left.AddChild(BuildRow(rift));
        }

        // The mobile text is a shorter version of the same rule.
        var poolHint = new Label
        {
            Name = "PoolHint",
            Text = _mobile
                ? "Una parte del bacino va a caso a uno dei tre portali."
                : "Ogni parte del bacino va a caso a uno dei tre portali. Lo Zenith riceve 1 parte a ogni completamento.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            ThemeTypeVariation = "SecondaryLabel",
        };
        FontS(poolHint, "font_size", 12, 10);
        left.AddChild(poolHint);

        // Toggle that swaps the log area for the odds table; ShowOddsPanel reads its pressed
        // state.
        _oddsToggle = ActionButton("OddsToggle", HudStyle.Accent, "PROBABILITÀ");
        _oddsToggle.ToggleMode = true;
        _oddsToggle.Toggled += _ => ShowOddsPanel();
        left.AddChild(_oddsToggle);

        // ClipContents keeps the covered backdrop texture from drawing past the centre panel's
        // edges.
        var centre = new PanelContainer
        {
            Name = "Centre",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ClipContents = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        var bench = HudStyle.Slot();
        bench.SetContentMarginAll(0);
        centre.AddThemeStyleboxOverride("panel", bench);
        AddChild(centre);

        // Backdrop covers the whole centre while keeping its aspect ratio; IgnoreSize stops the
        // texture size from driving the layout.
        var cosmos = new TextureRect
        {
            Name = "Cosmos",
            Texture = CosmosTexture(),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        centre.AddChild(cosmos);
        // Colour set per selected rift in ShowCentre at 8% opacity, layered between the backdrop
        // and the dark shade.
        _tint = new ColorRect { Name = "Tint", MouseFilter = MouseFilterEnum.Ignore };
        centre.AddChild(_tint);
        // Fixed 35% black layer that darkens the backdrop so the text above stays legible.
        centre.AddChild(new ColorRect { Name = "Shade", Color = new Color(0f, 0f, 0f, 0.35f), MouseFilter = MouseFilterEnum.Ignore });

        // Same inset on all four edges of the centre content.
        var margin = new MarginContainer { Name = "Margin", MouseFilter = MouseFilterEnum.Ignore };
        int centreMargin = _mobile ? 6 : 12;
        foreach (string edge in new[] { "left", "right", "top", "bottom" })
            margin.AddThemeConstantOverride($"margin_{edge}", centreMargin);
        centre.AddChild(margin);
        var body = Column("Body", _mobile ? 2 : 6);
        margin.AddChild(body);

        _riftTitle = new Label { Name = "RiftTitle", HorizontalAlignment = HorizontalAlignment.Center, LabelSettings = TitleS(20, 13, Colors.White) };
        body.AddChild(_riftTitle);

        // Takes the remaining space in the centre column; its minimum size follows compact mode
        // through MinS.
        _portal = new RiftPiecesControl { Name = "Portal", SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        MinS(_portal, new Vector2(200, 200), new Vector2(120, 120));
        body.AddChild(_portal);

        _counter = new Label { Name = "Counter", HorizontalAlignment = HorizontalAlignment.Center, LabelSettings = NumbersS(30, 18) };
        body.AddChild(_counter);
        _info = new Label { Name = "Info", HorizontalAlignment = HorizontalAlignment.Center, LabelSettings = TitleS(13, 10, HudStyle.Muted), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        body.AddChild(_info);

        // Centred row holding PREPARE JUMP and BUY LIVES; ShowCentre makes one of them visible
        // depending on whether the portal is placed.
        var actions = Row("Actions", _mobile ? 6 : 10);
        actions.Alignment = BoxContainer.AlignmentMode.Center;
        body.AddChild(actions);
        _prepare = ActionButton("Prepare", HudStyle.Hull, "PREPARA IL SALTO");
        // Reads _selected when pressed, so it acts on whichever rift is shown at that moment.
        _prepare.Pressed += () => OnAction(RiftAction.PrepareJump, _selected);
        actions.AddChild(_prepare);
        // This button does not send anything itself: it opens the life confirmation, and only
        // CONFERMA sends the purchase.
        _buyLife = ActionButton("BuyLife", HudStyle.Amber, "COMPRA VITE");
        // Redraws from the stored snapshot so the confirmation appears at once.
        _buyLife.Pressed += () => { _confirmingLife = true; Show(_data); };
        actions.AddChild(_buyLife);

        (_lifeConfirmRow, _lifeConfirmText) = BuildConfirmColumn("LifeConfirmRow", "LifeConfirm", "LifeCancel",
            () =>
            {
                // The flag is cleared before sending, and the following Show brings the button
                // back.
                _confirmingLife = false;
                OnAction(RiftAction.BuyLife, _selected);
                Show(_data);
            },
            () => { _confirmingLife = false; Show(_data); });
        // Hidden until the player presses BUY LIVES.
        body.AddChild(_lifeConfirmRow);
        _actionReason = Reason("ActionReason", HorizontalAlignment.Center);
        body.AddChild(_actionReason);

        // Right column with the wallet, price, multiplier and spin controls, the ×100
        // confirmation, and the odds or log area.
        var right = Column("Right", _mobile ? 3 : 8);
        right.CustomMinimumSize = new Vector2(_mobile ? 280 : 300, 0);
        _right = right;
        // FitColumns runs on every resize of the panel as well as on every Show.
        Resized += FitColumns;
        AddChild(right);

        // Aetherium balance, ticket icon and ticket count on one line.
        var wallet = Row("Wallet", _mobile ? 8 : 14);
        right.AddChild(wallet);
        _aetherium = new Label { Name = "Aetherium", LabelSettings = NumbersS(16, 12) };
        wallet.AddChild(_aetherium);
        var ticketIcon = new TextureRect
        {
            Name = "TicketIcon",
            Texture = InterfaceTextureCatalog.LoadItemIcon("rift_tickets"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(_mobile ? 18 : 26, _mobile ? 18 : 26),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        wallet.AddChild(ticketIcon);
        _tickets = new Label { Name = "Tickets", LabelSettings = NumbersS(16, 12) };
        wallet.AddChild(_tickets);
        _price = new Label { Name = "Price", LabelSettings = NumbersS(14, 11) };
        right.AddChild(_price);

        // Flow container so discount badges wrap onto extra lines when the column is narrow.
        _badges = new HFlowContainer { Name = "Badges", MouseFilter = MouseFilterEnum.Ignore };
        _badges.AddThemeConstantOverride("h_separation", 4);
        _badges.AddThemeConstantOverride("v_separation", 3);
        right.AddChild(_badges);

        // Row of multiplier cells; ShowMultiplier sets their colours and boxes from the server's
        // progress.
        var mult = Row("Multiplier", _mobile ? 3 : 4);
        right.AddChild(mult);
        var multTitle = new Label { Name = "MultiplierTitle", Text = "MOLT.", VerticalAlignment = VerticalAlignment.Center, LabelSettings = TitleS(12, 10, HudStyle.Muted) };
        mult.AddChild(multTitle);
        // Cells are created in order ×2 through ×6 so the array index matches value − 2.
        for (int i = 0; i < _multiplierCells.Length; i++)
        {
            int value = i + 2;
            var cell = new Label
            {
                Name = $"Cell{value}",
                Text = $"×{value}",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(0, _mobile ? 20 : 26),
                LabelSettings = NumbersS(13, 11),
            };
            mult.AddChild(cell);
            _multiplierCells[i] = cell;
        }
        // Reflects the server's armed state; a toggle sends a request and the box only stays
        // changed once the snapshot agrees.
        _armed = new CheckBox
        {
            Name = "Armed",
            Text = "Usa il moltiplicatore al prossimo giro",
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, _mobile ? 44 : 30),
        };
        FontS(_armed, "font_size", 13, 11);
        _armed.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Only player toggles reach this handler, because code updates use SetPressedNoSignal.
        _armed.Toggled += OnArmedToggled;
        // Registers the checkbox with TouchScroll so touch drags over it can still scroll.
        TouchScroll.Pass(_armed);
        right.AddChild(_armed);
        _multiplierNote = Reason("MultiplierNote", HorizontalAlignment.Left);
        right.AddChild(_multiplierNote);

        // Batch selector and spin button side by side.
        var spinRow = Row("SpinRow", _mobile ? 4 : 6);
        right.AddChild(spinRow);
        // Item ids are the batch sizes themselves, so SelectedBatch reads the id rather than the
        // index.
        _batch = new OptionButton
        {
            Name = "Batch",
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(_mobile ? 70 : 96, _mobile ? 44 : 52),
        };
        foreach (byte batch in Batches)
            _batch.AddItem($"×{batch}", batch);
        // ×1 is selected by default.
        _batch.Selected = 0;
        HudStyle.ApplyButton(_batch, HudStyle.Accent, _mobile ? 12 : 14);
        FontS(_batch, "font_size", 14, 12);
        MinS(_batch, new Vector2(96, 52), new Vector2(70, _mobile ? 44 : 44));
        // Native popup text is a separate theme from the menu controls, so its regular touch size is set in
        // logical pixels too; the list keeps automatic spacing rather than changing touch semantics per item.
        PopupMenu popup = _batch.GetPopup();
        // Larger text and spacing in the mobile popup so each batch entry is easier to tap.
        popup.AddThemeFontSizeOverride("font_size", _mobile ? 18 : 15);
        popup.AddThemeConstantOverride("v_separation", _mobile ? 22 : 10);
        // Changing the batch cancels any pending ×100 confirmation.
        _batch.ItemSelected += _ => { _confirming = false; Show(_data); };
        TouchScroll.Pass(_batch);
        spinRow.AddChild(_batch);
        // ShowSpin rewrites the label with the batch and its cost on every Show.
        _spin = ActionButton("Spin", HudStyle.Accent, "GIRA");
        _spin.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _spin.Pressed += OnSpinPressed;
        spinRow.AddChild(_spin);

        (_confirmRow, _confirmText) = BuildConfirmRow("ConfirmRow", "Confirm", "Cancel",
            () => SendSpin(100),
            () => { _confirming = false; Show(_data); });
        // Placed directly under the spin row; ShowSpin shows it in place of the spin button while
        // _confirming is true.
        right.AddChild(_confirmRow);
        _spinReason = Reason("SpinReason", HorizontalAlignment.Left);
        right.AddChild(_spinReason);

        // Starts hidden: the log is shown until the odds toggle is pressed.
        _oddsPanel = new PanelContainer
        {
            Name = "OddsPanel",
            SizeFlagsVertical = SizeFlags.ExpandFill,
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        var oddsBox = HudStyle.Slot(HudStyle.Accent);
        oddsBox.SetContentMarginAll(_mobile ? 4 : 6);
        _oddsPanel.AddThemeStyleboxOverride("panel", oddsBox);
        right.AddChild(_oddsPanel);
        // Plain text with scrolling; colours come from PushColor instead of BBCode.
        _odds = new RichTextLabel
        {
            Name = "Odds",
            ScrollActive = true,
            BbcodeEnabled = false,
            SelectionEnabled = false,
            FitContent = false,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, _mobile ? 60 : 80),
        };
        FontS(_odds, "normal_font_size", 13, 11);
        _oddsPanel.AddChild(_odds);
        // The odds table is filled once here and never refreshed afterwards.
        FillOdds();

        // Log area, visible whenever the odds panel is hidden.
        var logBox = new PanelContainer
        {
            Name = "LogPanel",
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        var logStyle = HudStyle.Slot();
        logStyle.SetContentMarginAll(_mobile ? 4 : 6);
        logBox.AddThemeStyleboxOverride("panel", logStyle);
        right.AddChild(logBox);
        _logPanel = logBox;
        // ScrollFollowing keeps the newest lines in view as DrainLog appends.
        _log = new RichTextLabel
        {
            Name = "Log",
            ScrollActive = true,
            ScrollFollowing = true,
            BbcodeEnabled = false,
            SelectionEnabled = false,
            FitContent = false,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, _mobile ? 60 : 80),
        };
        FontS(_log, "normal_font_size", 13, 11);
        logBox.AddChild(_log);

        // Default selection: the first extractable rift, else the first catalog entry, else 0 for
        // an empty catalog (Show then stops early if no rift has that id).
        _selected = RiftCatalog.All.FirstOrDefault(static r => r.Extractable)?.NetworkId
                    ?? (RiftCatalog.All.Count > 0 ? RiftCatalog.All[0].NetworkId : (byte)0);
        // The initial snapshot has no state, so every section starts in its waiting-for-server
        // form.
        Show(_data);
    }

    /// <summary>Upper bound of the left column's width.</summary>
    public float LeftWidth => _small ? 190 : 300;

    /// <summary>
    /// Upper bound of the right column's width, lower in compact mode.
    /// </summary>
    public float RightWidth => _small ? 340 : 480;

    /// <summary>Width target as a fraction of the window, clamped between a floor and the normal target.</summary>
    private void FitColumns()
    {
        // Nothing is resized when the viewport has no width yet.
        Vector2 viewport = GetViewportRect().Size;
        if (viewport.X <= 0)
            return;
        // Below 1400 px the layout turns compact; a mobile layout is compact at any width.
        bool compact = _mobile || viewport.X < CompactBelowWidth;
        // Scalers run only when the mode actually flips, and the badge key is reset so badges are
        // rebuilt at the new font size.
        if (compact != _small)
        {
            _small = compact;
            foreach (Action rescale in _scalers)
                rescale();
            _badgeKey = null;
        }
        // Each side column targets a share of the window (16% left, 25% right), bounded below by a
        // floor and above by LeftWidth or RightWidth. For 1920 px: left = min(300, max(170, 307))
        // = 300 and right = min(480, max(300, 480)) = 480. For 1280 px in compact mode: left =
        // min(190, max(150, 205)) = 190 and right = min(340, max(270, 320)) = 320.
        float left = Mathf.Min(LeftWidth, Mathf.Max(_small ? 150 : 170, Mathf.Round(viewport.X * 0.16f)));
        float right = Mathf.Min(RightWidth, Mathf.Max(_small ? 270 : 300, Mathf.Round(viewport.X * 0.25f)));
        // Writes the minimum size only when it differs, so repeated calls from Show do not keep
        // triggering relayouts.
        if (!Mathf.IsEqualApprox(_left.CustomMinimumSize.X, left))
            _left.CustomMinimumSize = new Vector2(left, 0);
        if (!Mathf.IsEqualApprox(_right.CustomMinimumSize.X, right))
            _right.CustomMinimumSize = new Vector2(right, 0);
    }

    /// <summary>True when the window is narrower than the comfortable three-column layout.</summary>
    public bool Compact => _small;

    /// <summary>Size of a dense-region item: the normal target, or the smaller one when the columns are narrow.</summary>
    private int S(int normal, int small) => _small ? small : normal;

    /// <summary>
    /// <see cref="HudStyle.Title"/> registered for rescaling. Label settings are referenced by the labels
    /// that hold them, so changing the size in place is what updates the text.
    /// </summary>
    private Godot.LabelSettings TitleS(int normal, int small, Color color)
    {
        // The same LabelSettings object is kept by the label and captured by the closure, so
        // changing FontSize later resizes that label's text.
        var settings = HudStyle.Title(S(normal, small), color);
        _scalers.Add(() => settings.FontSize = S(normal, small));
        return settings;
    }

    /// <summary>
    /// Same as TitleS, for the numeric style with an optional colour.
    /// </summary>
    private Godot.LabelSettings NumbersS(int normal, int small, Color? color = null)
    {
        var settings = HudStyle.Numbers(S(normal, small), color);
        _scalers.Add(() => settings.FontSize = S(normal, small));
        return settings;
    }

    /// <summary>
    /// Applies the font size override now and registers the same call so compact mode can reapply
    /// it.
    /// </summary>
    private void FontS(Control control, string item, int normal, int small)
    {
        // The local function captures control, item and both sizes, and reads _small each time it
        // runs.
        void Apply() => control.AddThemeFontSizeOverride(item, S(normal, small));
        Apply();
        _scalers.Add(Apply);
    }

    /// <summary>
    /// Applies the normal or small minimum size now and again whenever compact mode flips.
    /// </summary>
    private void MinS(Control control, Vector2 normal, Vector2 small)
    {
        void Apply() => control.CustomMinimumSize = _small ? small : normal;
        Apply();
        _scalers.Add(Apply);
    }

    /// <summary>Below this window width the panel switches to its compact sizes.</summary>
    public const float CompactBelowWidth = 1400f;

    /// <summary>Log lines actually added to the control per idle frame (the rest stay queued for the next one).</summary>
    public const int LogLinesPerFrame = 20;

    /// <summary>Cap on log paragraphs so a long session cannot grow the RichTextLabel without bound.</summary>
    public const int LogMaxParagraphs = 300;

    /// <summary>
    /// Pairs a rift with its row button so ShowRow can update the button from that rift's gate
    /// state.
    /// </summary>
    private sealed record GateRow(RiftDefinition Rift, Button Button);

    /// <summary>Rift selected in the panel and shown in the centre.</summary>
    public byte SelectedRift => _selected;

    /// <summary>The portal control that draws the selected rift's parts.</summary>
    internal RiftPiecesControl Portal => _portal;

    /// <summary>The X/N count — every rift row previews the same information.</summary>
    internal Label Counter => _counter;

    /// <summary>Secondary line under the count (lives and wave when placed, else wave count; completions).</summary>
    internal Label Info => _info;

    /// <summary>PREPARE JUMP button.</summary>
    internal Button PrepareButton => _prepare;

    /// <summary>BUY LIVES button.</summary>
    internal Button BuyLifeButton => _buyLife;

    /// <summary>Spin button (its label carries the batch and its cost).</summary>
    internal Button SpinButton => _spin;

    /// <summary>Ticket batch selector.</summary>
    internal OptionButton BatchButton => _batch;

    /// <summary>Armed multiplier checkbox.</summary>
    internal CheckBox ArmedBox => _armed;

    /// <summary>Price line (shows the base price too when the spin is discounted).</summary>
    internal Label PriceLabel => _price;

    /// <summary>Badges of the discounts in effect.</summary>
    internal IEnumerable<string> BadgeTexts => _badges.GetChildren().OfType<PanelContainer>()
        .SelectMany(panel => panel.GetChildren().OfType<Label>()).Select(label => label.Text);

    /// <summary>Spin availability explanation (coded reason or last result).</summary>
    internal Label SpinReason => _spinReason;

    /// <summary>Portal/life/feedback explanation.</summary>
    internal Label ActionReason => _actionReason;

    /// <summary>Multiplier-specific wording, kept separate from Spin so an armed free pull is unmistakable.</summary>
    internal Label MultiplierNote => _multiplierNote;

    /// <summary>The ticket balance line.</summary>
    internal Label TicketsLabel => _tickets;

    /// <summary>The Aetherium balance line.</summary>
    internal Label AetheriumLabel => _aetherium;

    /// <summary>The 100-run confirmation row.</summary>
    internal HBoxContainer ConfirmRow => _confirmRow;

    /// <summary>
    /// The life-purchase confirmation column shown in the centre.
    /// </summary>
    internal VBoxContainer LifeConfirmRow => _lifeConfirmRow;

    internal Label LifeConfirmText => _lifeConfirmText;

    /// <summary>The odds/log switch.</summary>
    internal Button OddsToggle => _oddsToggle;

    /// <summary>
    /// Panel holding the odds table; visible only while the odds toggle is pressed.
    /// </summary>
    internal PanelContainer OddsPanel => _oddsPanel;

    /// <summary>
    /// The odds table text, filled once by FillOdds.
    /// </summary>
    internal RichTextLabel Odds => _odds;

    /// <summary>
    /// Panel holding the log; shown whenever the odds panel is hidden.
    /// </summary>
    internal PanelContainer LogPanel => _logPanel;

    /// <summary>
    /// The spin log that DrainLog appends to.
    /// </summary>
    internal RichTextLabel Log => _log;

    /// <summary>Log lines waiting for an idle frame (the bench drains a few per frame instead of all at once).</summary>
    internal int PendingLogLines => _pendingLog.Count;

    /// <summary>The ×N label at multiplier <c>N</c> (2..6).</summary>
    internal Label MultiplierCell(int multiplier) => _multiplierCells[multiplier - 2]!;

    /// <summary>The clickable row of one rift.</summary>
    internal Button RowButton(byte riftNetworkId) => _rows.First(r => r.Rift.NetworkId == riftNetworkId).Button;

    /// <summary>All rows, in the order they were built (one Button per rift, never rebuilt).</summary>
    internal IReadOnlyList<Button> RowButtons => _rows.Select(r => r.Button).ToList();

    /// <summary>
    /// A cell counts as lit when its font colour is anything but the muted colour ShowMultiplier
    /// gives to cells not yet reached.
    /// </summary>
    internal bool IsMultiplierCellLit(int multiplier) => _multiplierCells[multiplier - 2]!.LabelSettings.FontColor
                                                         != HudStyle.Muted;

    /// <summary>Connected-only source of feature state (null/closed shows the unavailable state).</summary>
    public void Bind(Func<NetworkClient?>? client) => _client = client ?? (static () => null);

    /// <summary>Switches the shown rift (a click on a row).</summary>
    public void Select(byte riftNetworkId)
    {
        // Unknown ids leave the selection unchanged.
        if (!RiftCatalog.TryGet(riftNetworkId, out _))
            return;
        _selected = riftNetworkId;
        // From here on Show stops following the active run's rift, and nothing shown here clears
        // this flag.
        _selectionFromUser = true;
        _confirming = false;
        _confirmingLife = false;
        Show(_data);
    }

    /// <summary>The currently selected ticket batch.</summary>
    public byte SelectedBatch => (byte)_batch.GetItemId(Math.Max(0, _batch.Selected));

    /// <summary>Selects a batch (used by the touch surface too; unknown values are ignored).</summary>
    public void SelectBatch(byte batch)
    {
        // Looks the batch up in the same array the selector was filled from, so the array index is
        // the item index.
        int index = Array.IndexOf(RiftNexusView.Batches, batch);
        if (index < 0)
            return;
        _batch.Selected = index;
        _confirming = false;
        Show(_data);
    }

    /// <summary>
    /// Runs every frame: drains the log, then polls the client at most every 0.25 s while visible.
    /// </summary>
    public override void _Process(double delta)
    {
        // Draining happens before the visibility check, so queued lines keep being added while the
        // panel is hidden.
        DrainLog();
        if (!IsVisibleInTree())
            return;
        // With no bound or connected client nothing is polled and the last snapshot stays on
        // screen.
        var client = _client();
        if (client is null)
            return;
        // Counts down by frame time; a handler setting the timer to 0 makes the next frame poll.
        _refreshTimer -= delta;
        if (_refreshTimer > 0)
            return;
        // Resets to the fixed 0.25 s interval before redrawing.
        _refreshTimer = 0.25;
        Show(Collect(client));
    }

    // ---- state collection ----------------------------------------------------------------------

    internal static RiftPanelData Collect(NetworkClient client)
    {
        // Current time in seconds since the engine started, used by the pending-spin and
        // pending-action checks.
        double now = Time.GetTicksMsec() / 1000.0;
        ClientRiftState rift = client.Rift;
        // Copies every field the panel needs into one snapshot; RecentSpins is copied into an
        // array, and values the client cannot provide stay null, which the Show methods render as
        // unknown.
        return new RiftPanelData
        {
            State = rift.TryGet(out var state) ? state : null,
            LastSpin = rift.LastSpinResult,
            SpinResultVersion = rift.SpinResultVersion,
            RecentSpins = rift.RecentSpins.ToArray(),
            LastEnter = rift.LastEnterResult,
            SpinPending = rift.HasPendingSpin(now),
            ActionPending = rift.HasPendingAction(now),
            Level = client.TryGetAccountProgression(out var xp) ? xp.Level : (int?)null,
            AetheriumCents = client.TryGetEconomyState(out var economy) ? economy.VanadiumCents : (long?)null,
            InWorld = client.IsInWorld,
            Sector = client.CurrentSectorId,
        };
    }

    public void Show(RiftPanelData data)
    {
        // Kept so later UI handlers can redraw without fresh server data.
        _data = data;
        // Column widths follow the window on every redraw, not only on resize.
        FitColumns();
        // Until the player has picked a row, the centre follows the rift of an active run if the
        // catalog knows it.
        if (!_selectionFromUser && data.State is { } state && state.Active.Phase != RiftRunPhase.None
            && RiftCatalog.TryGet(state.Active.RiftNetworkId, out _))
            _selected = state.Active.RiftNetworkId;
        // Only the selected rift is checked: with no matching definition the whole redraw is
        // skipped, and _data is already updated.
        if (!RiftCatalog.TryGet(_selected, out var rift))
            return;
        // Every row is refreshed, not only the selected one, so every row's parts count and status
        // stay current.
        foreach (var row in _rows)
            ShowRow(row, data);
        ShowCentre(rift, data);
        ShowWallet(data);
        ShowMultiplier(data);
        ShowSpin(rift, data);
        // Runs last; it only queues log lines and returns early when the spin result version has
        // not changed.
        FeedLog(data);
    }

    /// <summary>
    /// Creates one toggle-style row button coloured for its rift and appends it to _rows; callers
    /// decide which container it goes in.
    /// </summary>
    private Button BuildRow(RiftDefinition rift)
    {
        // Row text and styling use the rift's gate colour.
        Color color = RiftText.GateColor(rift);
        var button = new Button
        {
            Name = "Gate" + rift.NetworkId,
            ToggleMode = true,
            FocusMode = FocusModeEnum.None,
            Alignment = HorizontalAlignment.Left,
            CustomMinimumSize = new Vector2(0, _mobile ? 44 : 56),
            TooltipText = $"{rift.Name}: {rift.Parts} parti, livello {rift.MinLevel}+",
        };
        // Styles the button with the gate colour; FontS and MinS then make the font size and
        // height follow compact mode.
        HudStyle.ApplyButton(button, color, _mobile ? 10 : 13);
        FontS(button, "font_size", 13, 10);
        MinS(button, new Vector2(0, 56), new Vector2(0, _mobile ? 44 : 44));
        // The small row cannot hold the normal padding next to its text.
        foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
            if (button.GetThemeStylebox(state) is StyleBoxFlat box)
            {
                // Applies tight padding to every state's stylebox so switching state does not
                // shift the text.
                box.ContentMarginLeft = box.ContentMarginRight = _mobile ? 6 : 10;
                box.ContentMarginTop = box.ContentMarginBottom = 2;
            }
        // Pressed and hover text colours are lightened versions of the gate colour.
        button.AddThemeColorOverride("font_color", color);
        button.AddThemeColorOverride("font_pressed_color", color.Lightened(0.25f));
        button.AddThemeColorOverride("font_hover_color", color.Lightened(0.2f));
        button.AddThemeColorOverride("font_hover_pressed_color", color.Lightened(0.25f));
        button.AddThemeConstantOverride("line_spacing", 0);
        // Pressing a row goes through Select, which validates the id and clears both
        // confirmations.
        button.Pressed += () => Select(rift.NetworkId);
        TouchScroll.Pass(button);
        // Registered here, so _rows follows creation order, not catalog order.
        _rows.Add(new GateRow(rift, button));
        return button;
    }

    /// <summary>
    /// Writes one row's two-line label: name and parts count, then a status line.
    /// </summary>
    private void ShowRow(GateRow row, RiftPanelData data)
    {
        RiftDefinition rift = row.Rift;
        // Marks only the selected row as pressed without raising its signals.
        row.Button.SetPressedNoSignal(rift.NetworkId == _selected);
        // Compact mode uses the rift's short name to fit the narrower column.
        string name = (_small ? RiftText.Short(rift) : rift.Name).ToUpperInvariant();
        // With no gate state for this rift the count shows a dash and the status line says the row
        // is waiting.
        if (!TryGate(data, rift, out RiftGateState gate))
        {
            row.Button.Text = $"{name}  —/{rift.Parts}\nIN ATTESA";
            return;
        }
        // One line under the count: running state (vite/ondata), else the not-yet blocker.
        string info;
        // Status precedence: placed portal (lives left of total), then all parts present, then not
        // extractable, then a level requirement if the player's level is known and too low,
        // otherwise still building.
        if (gate.Placed)
            info = $"PIAZZATO · VITE {gate.LivesLeft}/{RiftText.LivesTotal(gate)}";
        else if (gate.Parts.IsComplete(rift.Parts))
            info = "COMPLETO";
        else if (!rift.Extractable)
            info = "NON SI GIRA";
        else
            info = data.Level is { } level && level < rift.MinLevel ? $"LIV. {rift.MinLevel}+" : "IN COSTRUZIONE";
        // A completion count is appended only once the rift has been completed at least once.
        if (gate.CompletedCount > 0)
            info += $" · COMPL. {gate.CompletedCount}";
        // The count uses CountWithin(rift.Parts), the same figure the centre counter shows.
        row.Button.Text = $"{name}  {gate.Parts.CountWithin(rift.Parts)}/{rift.Parts}\n{info}";
    }

    /// <summary>
    /// Redraws the centre for the selected rift: title, portal, count, info line, which action
    /// button is shown and enabled, and one reason line.
    /// </summary>
    private void ShowCentre(RiftDefinition rift, RiftPanelData data)
    {
        Color color = RiftText.GateColor(rift);
        // Keeps the gate colour but with 0.08 alpha, so the backdrop is only faintly tinted.
        _tint.Color = new Color(color, 0.08f);
        _riftTitle.Text = rift.Name.ToUpperInvariant();
        // Changes the label's shared LabelSettings colour in place, which recolours the title.
        _riftTitle.LabelSettings.FontColor = color;
        // When unknown, gate stays default and everything that reads it is guarded by known.
        bool known = TryGate(data, rift, out RiftGateState gate);
        // With no state the portal is drawn with no parts.
        _portal.Show(rift, known ? gate.Parts : RiftPartsMask.Empty);
        int count = known ? gate.Parts.CountWithin(rift.Parts) : 0;
        // Unknown state shows a dash in place of the count.
        _counter.Text = known ? $"{count} / {rift.Parts}" : $"— / {rift.Parts}";
        List<string> info = [];
        if (known && gate.Placed)
        {
            info.Add($"VITE {gate.LivesLeft}/{RiftText.LivesTotal(gate)}");
            info.Add($"ONDATA {gate.Wave}.{gate.SubWave}");
        }
        else
            info.Add($"{rift.WaveCount} ONDATE");
        info.Add($"COMPLETATI {(known ? gate.CompletedCount : 0)}");
        _info.Text = string.Join(" · ", info);

        // With no state, Active is default and inRun counts as false.
        var active = data.State?.Active ?? default;
        bool inRun = active.Phase != RiftRunPhase.None;
        bool complete = known && gate.Parts.IsComplete(rift.Parts);
        // An unknown level does not block anything.
        bool belowLevel = data.Level is { } level && level < rift.MinLevel;
        Color accent = HudStyle.Muted;
        // Exactly one of the two buttons is visible: PREPARE when the gate is unknown or unplaced,
        // BUY LIVES when placed.
        _prepare.Visible = !known || !gate.Placed;
        _buyLife.Visible = known && gate.Placed;
        // Both start disabled; only the final branch of each case enables one, and only when no
        // action is pending.
        _prepare.Disabled = true;
        _buyLife.Disabled = true;
        // The first branch that matches sets the reason and its accent colour.
        string reason;
        if (!known)
            reason = "In attesa dello stato del Rift dal server.";
        else if (!gate.Placed)
        {
            if (!complete)
                reason = rift.Extractable
                    ? $"Mancano {rift.Parts - count} parti: girale col generatore."
                    : $"Mancano {rift.Parts - count} parti: 1 a ogni completamento di Ember, Bastion o Splinter.";
            else if (belowLevel)
            {
                reason = $"Serve il livello {rift.MinLevel} per il {rift.Name}.";
                accent = HudStyle.Amber;
            }
            else if (inRun)
            {
                reason = "Sei in un'istanza del Rift: esci prima di preparare un salto.";
                accent = HudStyle.Amber;
            }
            else
            {
                // Reached only when every part is present, the level is met and no run is active;
                // a pending action still keeps the button disabled.
                _prepare.Disabled = data.ActionPending;
                // Wording for this state, with the initial life count taken from the catalog.
                reason = $"Tutte le parti! PREPARA IL SALTO piazza il portale nelle tue basi x-1 e x-8 con {RiftCatalog.Lives.Initial} vite.";
                accent = HudStyle.Hull;
            }
        }
        else if (RiftCatalog.Lives.TryGetPrice(gate.LivesBought, out long lifePrice))
        {
            // A price lookup that fails for the number of lives already bought means the purchase
            // cap is reached and the else branch below runs.
            _buyLife.Text = "COMPRA VITE · " + RiftText.Aetherium(lifePrice);
            // Price is in whole Aetherium and the balance is in cents, so the price is multiplied
            // by 100: 50 Aetherium needs 5000 cents. An unknown balance counts as funded.
            bool funded = data.AetheriumCents is not { } aether || lifePrice * 100L <= aether;
            if (inRun)
            {
                reason = "Le vite si comprano fuori dall'istanza.";
                accent = HudStyle.Amber;
            }
            else if (!funded)
            {
                reason = "Per la prossima vita servono " + RiftText.Aetherium(lifePrice) + ".";
                accent = HudStyle.Amber;
            }
            else
            {
                // Enabled only outside a run with enough Aetherium; a pending action keeps it
                // disabled.
                _buyLife.Disabled = data.ActionPending;
                reason = "Il portale ti aspetta nelle tue basi x-1 e x-8: avvicinati e premi [J] per saltare. Ogni vita costa il doppio della precedente.";
            }
        }
        else
        {
            // Button shown but left disabled, with the cap taken from the catalog.
            _buyLife.Text = "LIMITE VITE RAGGIUNTO";
            reason = $"Limite raggiunto: {RiftCatalog.Lives.MaxPurchases} vite comprate in questo piazzamento.";
            accent = HudStyle.Amber;
        }
        // A confirmation cannot outlive its button: it is dropped when BUY LIVES is hidden or
        // disabled, including while the gate is unknown.
        if (!_buyLife.Visible || _buyLife.Disabled)
            _confirmingLife = false;
        // Confirmation text comes from the catalog and the number of lives already bought, and is
        // cleared when not confirming.
        _lifeConfirmText.Text = _confirmingLife ? RiftText.LifeConfirmText(RiftCatalog.Lives, gate.LivesBought) : string.Empty;
        _lifeConfirmRow.Visible = _confirmingLife;
        // While confirming, the CONFERMA/ANNULLA column replaces BUY LIVES.
        if (_confirmingLife)
            _buyLife.Visible = false;
        // A failed local send takes priority over the server's last answer.
        if (_localActionMessage.Length > 0)
        {
            reason = _localActionMessage;
            accent = HudStyle.Amber;
        }
        else if (data.LastEnter is { } enter
                 && enter.Action is RiftAction.BuyLife or RiftAction.PrepareJump or RiftAction.ArmMultiplier or RiftAction.DisarmMultiplier
                 && enter.Code != RiftEnterCode.Ok)
        {
            // Only non-Ok answers to portal, life and multiplier actions are shown here; the
            // target definition may be missing and is passed as is.
            RiftCatalog.TryGet(enter.RiftNetworkId, out RiftDefinition? target);
            reason = RiftText.EnterCode(enter.Action, enter.Code, target);
            accent = HudStyle.Fire;
        }
        // The reason line is hidden while the life confirmation is shown.
        SetReason(_actionReason, reason, accent);
        _actionReason.Visible = !_confirmingLife;
    }

    /// <summary>
    /// Redraws balances, spin price and discount badges.
    /// </summary>
    private void ShowWallet(RiftPanelData data)
    {
        // Balance is shown in whole Aetherium, dividing cents by 100 with the remainder dropped:
        // 12345 cents shows as 123.
        _aetherium.Text = data.AetheriumCents is not { } cents ? "— AET" : RiftText.Aetherium(cents / 100L);
        // Tickets come from the rift state, so they show a dash until that state arrives.
        _tickets.Text = data.State is not { } wallet ? "— TICKET RIFT" : RiftText.Number(wallet.RiftTickets) + " TICKET RIFT";
        // Without state the base price from the generator pricing is shown.
        int price = data.State?.SpinPriceAetherium ?? RiftCatalog.Generator.Pricing.BaseAetherium;
        int basePrice = RiftCatalog.Generator.Pricing.BaseAetherium;
        // A discounted price also shows the base price and turns green.
        _price.Text = price < basePrice ? $"GIRO {RiftText.Aetherium(price)} (BASE {basePrice})" : "GIRO " + RiftText.Aetherium(price);
        _price.LabelSettings.FontColor = price < basePrice ? HudStyle.Hull : Colors.White;
        // Badge texts are derived from the discount flags, with no flags when state is missing.
        List<string> badges = RiftText.DiscountBadges(data.State?.Discounts ?? RiftDiscountFlags.None);
        // The key includes the compact flag because badge font size depends on it.
        string key = string.Join("|", badges) + (_small ? "|s" : "");
        // Badges are rebuilt only when their texts or compact mode change, not on every 0.25 s
        // refresh.
        if (_badgeKey != key)
        {
            _badgeKey = key;
            foreach (Node child in _badges.GetChildren())
            {
                // Each badge is removed from the tree before being freed, so BadgeTexts and the
                // new badges do not see the old ones during the rest of this frame.
                _badges.RemoveChild(child);
                child.QueueFree();
            }
            foreach (string text in badges)
            {
                // Font size is chosen at creation (11 or 9) instead of being registered as a
                // scaler, which is why a compact change forces a rebuild.
                var pill = new Label { Text = text, LabelSettings = HudStyle.Title(_small ? 9 : 11, HudStyle.Hull) };
                var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
                panel.AddThemeStyleboxOverride("panel", HudStyle.Badge(HudStyle.SafeFill, HudStyle.Hull));
                panel.AddChild(pill);
                _badges.AddChild(panel);
            }
        }
        // The badge area takes no space when there are no discounts.
        _badges.Visible = badges.Count > 0;
    }

    /// <summary>
    /// Colours the ×2–×6 cells from the server's multiplier progress and writes the armed checkbox
    /// and its note.
    /// </summary>
    private void ShowMultiplier(RiftPanelData data)
    {
        // Missing state counts as progress 0 and not armed.
        int progress = data.State?.MultiplierProgress ?? 0;
        bool armed = data.State?.UseMultiplierNextSpin ?? false;
        // The multiplier the next armed spin would use, as computed by the generator for this
        // progress.
        int next = RiftGenerator.MultiplierOf(progress);
        for (int i = 0; i < _multiplierCells.Length; i++)
        {
            int value = i + 2;
            // Cell i counts as reached once progress is at least i + 1, so progress 3 lights ×2,
            // ×3 and ×4.
            bool passed = progress >= i + 1;
            Label cell = _multiplierCells[i]!;
            // Only a reached cell whose value equals next gets the solid amber badge with black
            // text.
            bool current = passed && value == next;
            // Unreached cells are muted, reached ones amber, and the current one black on amber.
            cell.LabelSettings.FontColor = !passed ? HudStyle.Muted
                : current ? Colors.Black : HudStyle.Amber;
            StyleBoxFlat box = current ? HudStyle.Badge(HudStyle.Amber, HudStyle.Amber)
                : HudStyle.Badge(passed ? new Color(HudStyle.Amber, 0.18f) : HudStyle.SlotFill,
                    passed ? HudStyle.Amber : HudStyle.SlotLine);
            cell.AddThemeStyleboxOverride("normal", box);
        }
        // The checkbox is locked until state arrives and while an action is in flight.
        _armed.Disabled = data.State is null || data.ActionPending;
        // Always shows the server's armed value; the player's click alone does not keep it
        // changed.
        _armed.SetPressedNoSignal(armed);
        string note;
        Color noteColor = HudStyle.Muted;
        if (data.State is null)
            note = string.Empty;
        else if (armed)
        {
            // Armed with progress 0 means the multiplier only applies after the first duplicate;
            // otherwise the note names the multiplier of the next spin, followed by the
            // generator's warning text.
            note = (progress == 0
                       ? "Armato: varrà al giro dopo il primo doppione, qualunque cosa esca. "
                       : $"Armato: il prossimo giro vale ×{next} qualunque cosa esca. ") + RiftText.MultiplierWarning(RiftCatalog.Generator);
            noteColor = HudStyle.Amber;
        }
        else if (progress == 0)
            note = "Una parte doppia fa salire il moltiplicatore (×2…×6).";
        else if (progress >= RiftCatalog.Generator.MaxProgress && RiftCatalog.Generator.AutoAtMax)
            note = $"A ×{next} si applica da solo alle parti; armalo per moltiplicare anche gli altri premi.";
        else
            note = $"Moltiplicatore pronto a ×{next}: armalo per usarlo al prossimo giro.";
        SetReason(_multiplierNote, note, noteColor);
        _multiplierNote.Visible = note.Length > 0;
    }

    /// <summary>
    /// Builds the spin button label and decides whether spinning is enabled, first matching check
    /// wins: state, extractable, level, pool complete, funds, pending spin.
    /// </summary>
    private void ShowSpin(RiftDefinition rift, RiftPanelData data)
    {
        // Batch size comes from the selected item's id.
        byte batch = SelectedBatch;
        int tickets = data.State?.RiftTickets ?? 0;
        int price = data.State?.SpinPriceAetherium ?? RiftCatalog.Generator.Pricing.BaseAetherium;
        // Aetherium a batch needs after tickets are used up, as computed by RiftText.BatchCost.
        long aetheriumPerSpin = RiftText.BatchCost(batch, tickets, price).Aetherium;
        // The label is rewritten even while disabled so it always shows the current batch cost.
        _spin.Text = $"GIRA ×{batch}\n{RiftText.BatchCostText(batch, tickets, price)}";

        string reason = string.Empty;
        Color accent = HudStyle.Muted;
        bool enabled = false;
        // Only the last branch sets enabled; every earlier one explains why the spin stays off.
        if (data.State is not { } state)
            reason = "In attesa dello stato del Rift dal server.";
        else if (!rift.Extractable)
        {
            reason = "Lo Zenith non si gira: riceve 1 parte a ogni completamento di Ember, Bastion o Splinter.";
            accent = HudStyle.Amber;
        }
        else if (data.Level is { } myLevel && myLevel < rift.MinLevel)
        {
            reason = $"Serve il livello {rift.MinLevel} per girare per il {rift.Name}.";
            accent = HudStyle.Amber;
        }
        else if (PoolComplete(rift, state))
        {
            reason = RiftText.SpinCode(RiftSpinCode.PoolComplete, rift);
            accent = HudStyle.Amber;
        }
        else if (data.AetheriumCents is { } aether && aetheriumPerSpin * 100L > aether)
        {
            // The same cents comparison as for lives: the Aetherium part of the batch cost is
            // multiplied by 100 before comparing with the balance, and an unknown balance skips
            // this check.
            reason = "Aetherium insufficiente: per i giri senza ticket servono " + RiftText.Aetherium(aetheriumPerSpin) + ".";
            accent = HudStyle.Amber;
        }
        else if (data.SpinPending)
            reason = "Giro in corso…";
        else
        {
            // Reason text differs for rifts in a shared pool, where parts land on one of the
            // pool's rifts.
            enabled = true;
            reason = RiftCatalog.TryGetPool(rift, out var p) && p.Kind == RiftPoolKind.Shared
                ? "Le parti vanno a caso a Ember, Bastion o Splinter; i ticket si usano per primi."
                : "I ticket si usano per primi, poi l'Aetherium.";
        }
        // Disabling the spin also drops any pending ×100 confirmation.
        _spin.Disabled = !enabled;
        if (!enabled)
            _confirming = false;
        // The confirmation row and the spin button are never both visible.
        _confirmRow.Visible = _confirming;
        _confirmText.Text = "Confermi 100 giri? " + RiftText.BatchCostText(100, tickets, price);
        // The confirmation text always prices 100 spins with the current tickets and price,
        // matching the only batch that asks for confirmation.
        _spin.Visible = !_confirming;
        // The batch cannot be changed mid-confirmation or while a spin is pending.
        _batch.Disabled = _confirming || data.SpinPending;

        // A failed local send is shown until the next successful spin result clears it in FeedLog.
        if (_localSpinMessage.Length > 0)
        {
            reason = _localSpinMessage;
            accent = HudStyle.Amber;
        }
        else if (data.LastSpin is { } last && last.Code != RiftSpinCode.Ok)
        {
            // A non-Ok server answer is shown in the fire colour with its target rift if the
            // catalog has it.
            RiftCatalog.TryGet(last.RiftNetworkId, out RiftDefinition? target);
            reason = RiftText.SpinCode(last.Code, target);
            accent = HudStyle.Fire;
        }
        SetReason(_spinReason, reason, accent);
    }

    /// <summary>True once every rift that can receive this pool's parts is complete.</summary>
    private static bool PoolComplete(RiftDefinition rift, RiftStatePacket state)
    {
        // A rift with no pool is never reported complete.
        if (!RiftCatalog.TryGetPool(rift, out var pool))
            return false;
        // Every pool member that the catalog knows must have all its parts; ids unknown to the
        // catalog are skipped.
        foreach (byte id in pool.RiftNetworkIds)
            if (RiftCatalog.TryGet(id, out var member)
                && !state.Gates.FirstOrDefault(g => g.RiftNetworkId == id).Parts.IsComplete(member.Parts))
                return false;
        // Reached only when no known member is missing parts.
        return true;
    }

    /// <summary>
    /// Turns newly arrived successful spin results into queued log lines.
    /// </summary>
    private void FeedLog(RiftPanelData data)
    {
        // A snapshot with the same result version as the last one handled adds nothing.
        if (data.SpinResultVersion == _shownSpinVersion)
            return;
        // The version is recorded before any result is read.
        _shownSpinVersion = data.SpinResultVersion;
        // A successful last spin clears the local failure message; a failed one leaves it.
        if (data.LastSpin is { } spin && spin.Code == RiftSpinCode.Ok)
            _localSpinMessage = string.Empty;
        // Results are read in array order; a failed result, or one numbered at or below the
        // highest already logged, is skipped.
        foreach (RiftSpinResultPacket result in data.RecentSpins)
        {
            // Because the highest number is tracked, a result that appears again in a later
            // snapshot is not logged twice.
            if (result.Code != RiftSpinCode.Ok || result.RequestNumber <= _lastLoggedRequest)
                continue;
            // Each logged result raises the high-water mark before its lines are queued.
            _lastLoggedRequest = result.RequestNumber;
            // A 100-run lineup is many lines; queued and drained a few per frame instead.
            _pendingLog.Enqueue((RiftText.SpinSummary(result), HudStyle.Muted));
            // One line per entry after the summary line, each in its entry's own colour.
            foreach (RiftSpinEntry entry in result.Entries)
                _pendingLog.Enqueue((RiftText.Entry(entry), RiftText.EntryColor(entry)));
        }
    }

    /// <summary>
    /// False until the first line is written, so no blank line precedes it.
    /// </summary>
    private bool _logHasText;

    /// <summary>
    /// Moves at most LogLinesPerFrame queued lines into the log per call; 101 queued lines take six
    /// frames (five of 20, then one).
    /// </summary>
    internal void DrainLog()
    {
        // Stops early once the queue is empty.
        for (int i = 0; i < RiftNexusView.LogLinesPerFrame && _pendingLog.Count > 0; i++)
        {
            (string text, Color color) = _pendingLog.Dequeue();
            // Lines are separated by Newline before each line except the first.
            if (_logHasText)
                _log.Newline();
            _logHasText = true;
            // Each line is wrapped in its own colour push and pop.
            _log.PushColor(color);
            _log.AddText(text);
            _log.Pop();
            // After each line the oldest paragraphs are removed until at most LogMaxParagraphs
            // remain.
            while (_log.GetParagraphCount() > RiftNexusView.LogMaxParagraphs)
                _log.RemoveParagraph(0);
        }
    }

    /// <summary>
    /// Batches below 100 are sent at once; ×100 only opens the confirmation.
    /// </summary>
    private void OnSpinPressed()
    {
        // 100 runs: the only batch the player has to confirm first.
        if (SelectedBatch == 100)
        {
            // Shows the confirmation row through Show instead of sending; its CONFERMA button
            // calls SendSpin(100).
            _confirming = true;
            Show(_data);
            return;
        }
        // Sends the selected batch for the selected rift.
        SendSpin(SelectedBatch);
    }

    /// <summary>
    /// Sends one spin request and redraws at once from the stored snapshot.
    /// </summary>
    private void SendSpin(byte batch)
    {
        // Any confirmation is done once a spin is sent.
        _confirming = false;
        var client = _client();
        // A missing client or a send that returns false leaves a local message under the spin
        // button; a successful send clears it.
        _localSpinMessage = client is not null && client.SendRiftSpin(_selected, batch) ? string.Empty
            : "Generatore non raggiungibile adesso: riprova tra un attimo.";
        // Zeroing the timer makes the next frame poll for the pending state and the answer.
        _refreshTimer = 0;
        // Redraws now with the old snapshot so the local message appears immediately.
        Show(_data);
    }

    /// <summary>
    /// Sends arm or disarm depending on the new check state, then puts the box back to the server's
    /// value.
    /// </summary>
    private void OnArmedToggled(bool pressed)
    {
        // Multiplier requests are sent with rift id 0, not with the selected rift.
        OnAction(pressed ? RiftAction.ArmMultiplier : RiftAction.DisarmMultiplier, 0);
        // The checkbox changes only when a later snapshot reports the new armed state.
        _armed.SetPressedNoSignal(_data.State?.UseMultiplierNextSpin ?? false);
    }

    /// <summary>
    /// Sends a portal, life or multiplier request and records a local message if it could not be
    /// sent; callers decide whether to redraw.
    /// </summary>
    private void OnAction(RiftAction action, byte riftNetworkId)
    {
        var client = _client();
        // A successful send clears any earlier failure message.
        _localActionMessage = client is not null && client.SendRiftAction(action, riftNetworkId) ? string.Empty
            : "Richiesta non disponibile adesso: riprova tra un attimo.";
        // The next frame polls the client for the result.
        _refreshTimer = 0;
    }

    /// <summary>
    /// Finds the gate state for a rift by id in the snapshot, returning false with a default gate
    /// when state is missing or has no entry for it.
    /// </summary>
    private static bool TryGate(RiftPanelData data, RiftDefinition rift, out RiftGateState gate)
    {
        // Callers read gate only when this returns true.
        gate = default;
        if (data.State is not { } state)
            return false;
        // Linear search; the first matching entry wins.
        foreach (var g in state.Gates)
            if (g.RiftNetworkId == rift.NetworkId)
            {
                gate = g;
                return true;
            }
        return false;
    }

    /// <summary>Cosmos backdrop with a plain fallback when the texture is missing.</summary>
    private static Texture2D? CosmosTexture()
        => SectorBackgroundCatalog.TryLoadGradedMinimap(SectorBackgroundCatalog.Background(SectorId.SN_2), out Texture2D? texture)
            ? texture
            : SectorBackgroundCatalog.FallbackTexture(new Color(0.10f, 0.08f, 0.16f));

    /// <summary>
    /// Sets a reason label's text and colour together through a theme override.
    /// </summary>
    private static void SetReason(Label label, string text, Color color)
    {
        label.Text = text;
        label.AddThemeColorOverride("font_color", color);
    }

    /// <summary>
    /// Shared styled button used for actions, confirmations and the odds toggle; size and font
    /// follow compact mode.
    /// </summary>
    private Button ActionButton(string name, Color accent, string text)
    {
        var button = new Button
        {
            Name = name,
            Text = text,
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(_mobile ? 0 : 150, _mobile ? 44 : 52),
        };
        // The accent colour styles every state; the font size and minimum size are then registered
        // as scalers.
        HudStyle.ApplyButton(button, accent, _mobile ? 11 : 14);
        FontS(button, "font_size", 14, 11);
        // In compact mode the width minimum drops to 0 so buttons can shrink with the column.
        MinS(button, new Vector2(150, 52), new Vector2(0, _mobile ? 44 : 44));
        // Tight padding on every stylebox state so two-line labels such as the spin cost fit.
        foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
            if (button.GetThemeStylebox(state) is StyleBoxFlat box)
            {
                box.ContentMarginLeft = box.ContentMarginRight = _mobile ? 6 : 12;
                box.ContentMarginTop = box.ContentMarginBottom = 2;
            }
        // Negative line spacing keeps two-line labels compact.
        button.AddThemeConstantOverride("line_spacing", -2);
        TouchScroll.Pass(button);
        return button;
    }

    /// <summary>
    /// Horizontal confirmation: text and both buttons share one row.
    /// </summary>
    private (HBoxContainer Row, Label Text) BuildConfirmRow(string name, string confirmName, string cancelName, Action onConfirm, Action onCancel)
    {
        // Starts hidden; ShowSpin controls its visibility.
        var row = Row(name, 6);
        row.Visible = false;
        return (row, FillConfirm(row, row, name, confirmName, cancelName, onConfirm, onCancel));
    }

    /// <summary>
    /// Vertical confirmation: text on top, a centred row of buttons below it.
    /// </summary>
    private (VBoxContainer Row, Label Text) BuildConfirmColumn(string name, string confirmName, string cancelName, Action onConfirm, Action onCancel)
    {
        var column = Column(name, 4);
        var buttons = Row("Buttons", 6);
        buttons.Alignment = BoxContainer.AlignmentMode.Center;
        // FillConfirm adds the text to the column and the buttons to the inner row; that row is
        // then added below the text.
        Label text = FillConfirm(column, buttons, name, confirmName, cancelName, onConfirm, onCancel);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(buttons);
        return (column, text);
    }

    /// <summary>
    /// Adds an amber text label to row and CONFERMA/ANNULLA buttons to buttons, wires the two
    /// callbacks and returns the label for the caller to fill.
    /// </summary>
    private Label FillConfirm(BoxContainer row, HBoxContainer buttons, string name, string confirmName, string cancelName, Action onConfirm, Action onCancel)
    {
        // Hides the outer container, so every confirmation starts invisible.
        row.Visible = false;
        // The text label's name is derived from the container's: ConfirmRow gives ConfirmText,
        // LifeConfirmRow gives LifeConfirmText.
        var text = new Label { Name = name.Replace("Row", "Text"), SizeFlagsHorizontal = SizeFlags.ExpandFill, AutowrapMode = TextServer.AutowrapMode.WordSmart, VerticalAlignment = VerticalAlignment.Center };
        FontS(text, "font_size", 13, 11);
        text.AddThemeColorOverride("font_color", HudStyle.Amber);
        row.AddChild(text);
        var confirm = ActionButton(confirmName, HudStyle.Fire, "CONFERMA");
        // Keeps the button's height but sets a fixed width that depends on _mobile.
        confirm.CustomMinimumSize = new Vector2(_mobile ? 84 : 110, confirm.CustomMinimumSize.Y);
        confirm.Pressed += onConfirm;
        buttons.AddChild(confirm);
        var cancel = ActionButton(cancelName, HudStyle.Accent, "ANNULLA");
        cancel.CustomMinimumSize = new Vector2(_mobile ? 76 : 100, cancel.CustomMinimumSize.Y);
        cancel.Pressed += onCancel;
        buttons.AddChild(cancel);
        return text;
    }

    /// <summary>The overview table, built once: it depends on no state, only on the generator numbers.</summary>
    private void FillOdds()
    {
        // Cleared first so a repeat call does not add the table twice.
        _odds.Clear();
        _odds.PushColor(HudStyle.Muted);
        _odds.AddText("Probabilità di ogni giro, dai pesi del generatore. Ticket e Aetherium danno le stesse probabilità.");
        _odds.Pop();
        // Each outcome group gets a coloured heading with its share, part groups in one colour and
        // the rest in amber, followed by its rows.
        foreach (RiftText.SpinOddsGroup group in RiftText.SpinOdds(RiftCatalog.Generator))
        {
            _odds.Newline();
            _odds.PushColor(group.Kind == RiftSpinOutcomeKind.Part ? HudStyle.Hull : HudStyle.Amber);
            _odds.AddText(group.Title + " · " + RiftText.Percent(group.Percent));
            _odds.Pop();
            foreach (RiftText.SpinOddsRow row in group.Rows)
            {
                _odds.Newline();
                // A group with a single row shows only the reward, since the heading already
                // carries its percentage.
                _odds.AddText(group.Rows.Count == 1 ? "   " + row.Reward : "   " + row.Reward + " · " + RiftText.Percent(row.Percent));
            }
        }
        // Closes with the armed-multiplier warning from the generator.
        _odds.Newline();
        _odds.PushColor(HudStyle.Muted);
        _odds.AddText("Moltiplicatore armato. " + RiftText.MultiplierWarning(RiftCatalog.Generator));
        _odds.Pop();
    }

    /// <summary>
    /// Shows exactly one of the odds table and the log, following the toggle.
    /// </summary>
    private void ShowOddsPanel()
    {
        bool odds = _oddsToggle.ButtonPressed;
        _oddsPanel.Visible = odds;
        _logPanel.Visible = !odds;
    }

    /// <summary>
    /// Wrapping full-width label for reason and note text, with a font size that follows compact
    /// mode.
    /// </summary>
    private Label Reason(string name, HorizontalAlignment alignment)
    {
        var label = new Label
        {
            Name = name,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = alignment,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // Registered as a scaler like the other fonts.
        FontS(label, "font_size", 13, 10);
        return label;
    }

    /// <summary>
    /// Horizontal box that ignores the mouse and uses the given gap.
    /// </summary>
    private static HBoxContainer Row(string name, int separation)
    {
        var row = new HBoxContainer
        {
            Name = name,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        row.AddThemeConstantOverride("separation", separation);
        return row;
    }

    /// <summary>
    /// Vertical box that ignores the mouse and uses the given gap.
    /// </summary>
    private static VBoxContainer Column(string name, int separation)
    {
        var column = new VBoxContainer
        {
            Name = name,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        column.AddThemeConstantOverride("separation", separation);
        return column;
    }
}
