/*
 * Builds a Godot leaderboard panel whose controls are all created once in the constructor, then
 * keeps them in step with a chosen ranking category and scope. Activate, Select and the refresh
 * button all go through SendRequest, which records the cached version, asks for fresh data through
 * the Request delegate, and at once draws any snapshot already cached. Poll later compares the
 * version reported by Lookup with the one on screen, redraws only when it differs, and clears the
 * waiting flag once a version newer than the one at request time appears. ShowState fills a
 * growing pool of row panels, hides rows past the entry count and marks the player's own row.
 * Resize notifications switch a narrow layout that stacks the selectors and hides the faction
 * column.
 */
using System;
using System.Collections.Generic;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// One labeled leaderboard panel: selectors to switch the ranking and scope, a header row, the ranked rows, and the
/// player's own position below. Reads come from <see cref="Lookup"/>; polling shows the fresh snapshot when a new one
/// arrives. When the view becomes narrow, the selectors stack and the faction column is hidden.
/// </summary>
internal sealed partial class LeaderboardView : VBoxContainer
{
    /// <summary>
    /// Width below which the narrow layout applies; _Notification checks it on every resize.
    /// </summary>
    private const float NarrowWidth = 560f;
    private const int FontSize = 15;

    /// <summary>
    /// Shared style instances: OwnRowIndex recognises the own row by reference equality with
    /// OwnRow, so rows must get these exact objects.
    /// </summary>
    private static readonly StyleBoxFlat PlainRow = RowStyle(own: false);
    private static readonly StyleBoxFlat OwnRow = RowStyle(own: true);

    /// <summary>
    /// Allowed categories in constructor order; the first is selected initially and Select ignores
    /// any category not listed here.
    /// </summary>
    private readonly LeaderboardCategory[] _categories;
    private readonly Button _serverButton;
    private readonly Button _factionButton;
    private readonly Label _status;
    private readonly Label _valueHeader;
    private readonly Label _factionHeader;
    private readonly VBoxContainer _list;
    private readonly Label _own;
    /// <summary>
    /// Lets Select and ShowPacket press a category's button without raising Pressed.
    /// </summary>
    private readonly Dictionary<LeaderboardCategory, Button> _categoryButtons = new();
    /// <summary>
    /// Row pool that only grows; rows beyond the current entry count are hidden, not freed.
    /// </summary>
    private readonly List<Row> _rows = new();

    private LeaderboardCategory _category;
    private LeaderboardScope _scope = LeaderboardScope.Server;
    private bool _waiting;
    /// <summary>
    /// Cached version seen when the last request went out; a later cached version above it is taken
    /// as the reply.
    /// </summary>
    private uint _versionAtRequest;
    /// <summary>
    /// Version on screen; 0 means no cached snapshot is shown, so the next Poll redraws any stored
    /// version other than 0.
    /// </summary>
    private uint _shownVersion;
    /// <summary>
    /// Last applied layout mode, so resizes that stay on one side of NarrowWidth skip the relayout.
    /// </summary>
    private bool _narrow;
    private readonly BoxContainer _selectors;

    /// <summary>Sends a read request for one ranking; returns true when the client accepted it.</summary>
    public Func<LeaderboardCategory, LeaderboardScope, bool>? Request { get; set; }

    /// <summary>Reads the cached view for one ranking. Returns false while nothing is stored yet.</summary>
    public LeaderboardLookup? Lookup { get; set; }

    /// <summary>Returns the name of the logged-in pilot, used to mark the player's own row.</summary>
    public Func<string>? OwnName { get; set; }

    /// <summary>The ranking currently shown.</summary>
    public LeaderboardCategory Category => _category;

    /// <summary>The server or faction scope currently shown.</summary>
    public LeaderboardScope Scope => _scope;

    /// <summary>Whether a read is still awaited for the shown ranking.</summary>
    public bool IsWaiting => _waiting;

    /// <summary>Read requests sent since the view was built.</summary>
    internal int RequestCount { get; private set; }

    public LeaderboardView(string name, string title, params LeaderboardCategory[] categories)
    {
        // categories[0] below needs at least one entry to pick the initial ranking.
        if (categories.Length == 0)
        {
            throw new ArgumentException("Serve almeno una categoria", nameof(categories));
        }

        Name = name;
        _categories = categories;
        _category = categories[0];
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddThemeConstantOverride("separation", 8);

        HBoxContainer heading = new() { Name = "Heading" };
        heading.AddThemeConstantOverride("separation", 8);
        AddChild(heading);
        Label titleLabel = new()
        {
            Name = "Title",
            Text = title.ToUpperInvariant(),
            ThemeTypeVariation = "SectionTitle",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        titleLabel.AddThemeFontSizeOverride("font_size", 16);
        heading.AddChild(titleLabel);
        Button refresh = SelectorButton("Refresh", "Aggiorna", null);
        refresh.ToggleMode = false;
        // Refresh resends for the current category and scope without changing the selection.
        refresh.Pressed += SendRequest;
        heading.AddChild(refresh);

        AddChild(new HSeparator());

        _selectors = new BoxContainer { Name = "Selectors" };
        _selectors.AddThemeConstantOverride("separation", 8);
        AddChild(_selectors);
        HFlowContainer categorySelector = new()
        {
            Name = "Categories",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        categorySelector.AddThemeConstantOverride("h_separation", 6);
        categorySelector.AddThemeConstantOverride("v_separation", 6);
        _selectors.AddChild(categorySelector);
        ButtonGroup categoryGroup = new();
        foreach (LeaderboardCategory candidate in categories)
        {
            Button button = SelectorButton("Category" + candidate, HonorText.CategoryName(candidate), categoryGroup);
            // Each foreach iteration has its own candidate variable, so every button selects its
            // own category; the scope is read when the button is pressed.
            button.Pressed += () => Select(candidate, _scope);
            // With a single category the buttons are hidden, since there is nothing to switch.
            button.Visible = categories.Length > 1;
            categorySelector.AddChild(button);
            _categoryButtons[candidate] = button;
        }

        HBoxContainer scope = new() { Name = "Scope", SizeFlagsVertical = SizeFlags.ShrinkBegin };
        scope.AddThemeConstantOverride("separation", 6);
        _selectors.AddChild(scope);
        ButtonGroup scopeGroup = new();
        _serverButton = SelectorButton("ScopeServer", "Server", scopeGroup);
        _serverButton.Pressed += () => Select(_category, LeaderboardScope.Server);
        scope.AddChild(_serverButton);
        _factionButton = SelectorButton("ScopeFaction", "Fazione", scopeGroup);
        _factionButton.Pressed += () => Select(_category, LeaderboardScope.Faction);
        scope.AddChild(_factionButton);

        PanelContainer header = new() { Name = "ColumnHeader" };
        header.AddThemeStyleboxOverride("panel", RowStyle(false, header: true));
        HBoxContainer headerBox = RowBox();
        header.AddChild(headerBox);
        headerBox.AddChild(HeaderLabel("#", 44, HorizontalAlignment.Right));
        // Spacer as wide as the 24-pixel rank icon in each row, so the header columns line up with
        // the rows (44 for position, 110 for value).
        headerBox.AddChild(new Control { CustomMinimumSize = new Vector2(24, 0) });
        Label pilot = HeaderLabel("Pilota", 0, HorizontalAlignment.Left);
        pilot.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        headerBox.AddChild(pilot);
        // Its width is set by ApplyWidth: 190 when wide, 0 and hidden when narrow.
        _factionHeader = HeaderLabel("Fazione", 0, HorizontalAlignment.Left);
        headerBox.AddChild(_factionHeader);
        // HeaderLabel uppercases this text; Select and ShowPacket assign Text directly and so
        // uppercase it themselves.
        _valueHeader = HeaderLabel(HonorText.ValueHeader(_category), 110, HorizontalAlignment.Right);
        headerBox.AddChild(_valueHeader);
        AddChild(header);

        _list = new VBoxContainer { Name = "Rows" };
        _list.AddThemeConstantOverride("separation", 2);
        AddChild(_list);

        _status = new Label
        {
            Name = "Status",
            ThemeTypeVariation = "SecondaryLabel",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        AddChild(_status);

        _own = new Label
        {
            Name = "OwnPosition",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Right,
            Visible = false,
        };
        _own.AddThemeFontOverride("font", InterfaceTheme.BoldFont);
        _own.AddThemeColorOverride("font_color", HudStyle.Accent);
        AddChild(_own);

        // Pressed without signals, so building the view sends no request; the first one comes from
        // Activate, Refresh or a selector press.
        _categoryButtons[_category].SetPressedNoSignal(true);
        _serverButton.SetPressedNoSignal(true);
        // Draws the empty state: no rows, the waiting status, and the own-position line hidden.
        ShowState(null);
    }

    /// <summary>
    /// Shows whatever is cached for the ranking already selected and sends a new request, so reopening an interface
    /// displays data immediately and only refreshes it.
    /// </summary>
    public void Activate() => SendRequest();

    /// <summary>Switches to another ranking or scope, showing any stored view while the new one is requested.</summary>
    public void Select(LeaderboardCategory category, LeaderboardScope scope)
    {
        // An unlisted category leaves category, scope and buttons untouched and sends nothing.
        if (Array.IndexOf(_categories, category) < 0)
        {
            return;
        }

        _category = category;
        _scope = scope;
        _categoryButtons[category].SetPressedNoSignal(true);
        (scope == LeaderboardScope.Faction ? _factionButton : _serverButton).SetPressedNoSignal(true);
        _valueHeader.Text = HonorText.ValueHeader(category).ToUpperInvariant();
        // Marks nothing as shown; SendRequest then displays the new ranking's cached snapshot, if
        // any.
        _shownVersion = 0;
        SendRequest();
    }

    /// <summary>Adopts a repository update for the ranking currently shown, if one arrived since the last poll.</summary>
    public void Poll()
    {
        // Nothing happens without a lookup, with nothing cached for the shown ranking, or when the
        // cached version is the one already drawn.
        if (Lookup == null || !Lookup(_category, _scope, out LeaderboardPacket packet, out uint version) || version == _shownVersion)
        {
            return;
        }

        // Example: a request sent while the cache held version 4 sets _versionAtRequest to 4; a
        // Poll that finds version 5 clears waiting, so ShowState hides the "updating" status.
        if (version > _versionAtRequest)
        {
            _waiting = false;
        }

        _shownVersion = version;
        ShowState(packet);
    }

    /// <summary>Shows a snapshot received directly from the server, without going through the repository.</summary>
    internal void ShowPacket(LeaderboardPacket packet)
    {
        // Takes the selection from the packet itself and clears waiting, because the packet is the
        // answer; _shownVersion is left as it was.
        _category = packet.Category;
        _scope = packet.Scope;
        _categoryButtons[_category].SetPressedNoSignal(true);
        (_scope == LeaderboardScope.Faction ? _factionButton : _serverButton).SetPressedNoSignal(true);
        _valueHeader.Text = HonorText.ValueHeader(_category).ToUpperInvariant();
        _waiting = false;
        ShowState(packet);
    }

    private void SendRequest()
    {
        // 0 when nothing is cached, so any stored version that later appears counts as newer.
        _versionAtRequest = Lookup != null && Lookup(_category, _scope, out _, out uint version) ? version : 0u;
        _waiting = true;
        RequestCount++;
        // A missing Request delegate counts as not sent.
        bool sent = Request?.Invoke(_category, _scope) ?? false;

        // A stored view stays on screen while the new one loads; an unavailable channel reports straight away.
        _shownVersion = 0;
        // With _waiting already true, a cached non-empty snapshot shows together with the
        // "updating" status instead of a blank list.
        if (Lookup != null && Lookup(_category, _scope, out LeaderboardPacket stored, out uint storedVersion))
        {
            _shownVersion = storedVersion;
            ShowState(stored);
        }
        else
        {
            ShowState(null);
        }

        if (!sent)
        {
            // Replaces whatever status ShowState chose; the status is visible here in every case,
            // because _waiting is true.
            _status.Text = "Classifica non disponibile: serve essere nel mondo.";
        }
    }

    private void ShowState(LeaderboardPacket? packet)
    {
        LeaderboardEntry[] entries = packet?.Entries ?? Array.Empty<LeaderboardEntry>();
        // Grows the pool to the entry count; extra rows from a longer earlier list stay and are
        // hidden below.
        while (_rows.Count < entries.Length)
        {
            _rows.Add(CreateRow());
        }

        string own = OwnName?.Invoke() ?? string.Empty;
        // 0 means the packet gives no position for the player.
        var ownPosition = packet?.OwnPosition ?? 0;
        var ownListed = false;
        for (var i = 0; i < _rows.Count; i++)
        {
            Row row = _rows[i];
            row.Panel.Visible = i < entries.Length;
            if (i >= entries.Length)
            {
                continue;
            }

            LeaderboardEntry entry = entries[i];
            // When the packet gives a position, the own row is the entry at that position;
            // otherwise a case-insensitive username match is used, and an empty own name marks no
            // row.
            var isOwn = ownPosition > 0
                ? entry.Position == ownPosition
                : own.Length > 0 && string.Equals(entry.Username, own, StringComparison.OrdinalIgnoreCase);
            ownListed |= isOwn;
            row.Panel.AddThemeStyleboxOverride("panel", isOwn ? OwnRow : PlainRow);
            row.Position.Text = HonorText.Number(entry.Position);
            // The top three positions stay amber even on the own row; below them the own row uses
            // the accent colour and others are muted.
            row.Position.AddThemeColorOverride("font_color",
                entry.Position <= 3 ? HudStyle.Amber : (isOwn ? HudStyle.Accent : HudStyle.Muted));
            row.Rank.Texture = RankIcons.Small(entry.RankId);
            // Rank id 0 gets no tooltip text.
            row.Rank.TooltipText = entry.RankId == 0 ? string.Empty : HonorText.RankName(entry.RankId);
            row.Name.Text = entry.Username;
            row.Name.AddThemeColorOverride("font_color", isOwn ? HudStyle.Accent : Colors.White);
            row.Emblem.Texture = InterfaceTextureCatalog.LoadFactionEmblem(entry.Faction);
            row.Faction.Text = HonorText.FactionName(entry.Faction);
            row.Emblem.TooltipText = row.Faction.Text;
            row.Value.Text = HonorText.Number(entry.Value);
        }

        // Precedence: no packet, then an empty ranking, then a pending refresh; only a populated,
        // settled snapshot hides the status.
        _status.Visible = true;
        if (packet == null)
        {
            _status.Text = "In attesa del server…";
        }
        else if (entries.Length == 0)
        {
            _status.Text = "Nessun pilota in questa classifica.";
        }
        else if (_waiting)
        {
            _status.Text = "Aggiornamento…";
        }
        else
        {
            _status.Visible = false;
        }

        // Shown only when a packet exists and no drawn row was the player's, meaning the position
        // lies beyond the listed entries or the player is unranked.
        _own.Visible = packet != null && !ownListed;
        if (_own.Visible)
        {
            // For example, OwnPosition 42 shows the ordinal of 42 and OwnValue; packet is non-null
            // here because visibility required it.
            _own.Text = ownPosition > 0
                ? "La tua posizione: " + HonorText.Ordinal(ownPosition) + " · " + HonorText.Number(packet!.Value.OwnValue)
                : "Non sei ancora in classifica";
        }

        // Reapplied on every draw so rows created just now follow the current narrow or wide mode.
        ApplyWidth();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            // For example, width 500 gives narrow mode and 600 gives wide mode; a change triggers
            // ApplyWidth.
            bool narrow = Size.X < NarrowWidth;
            if (narrow != _narrow)
            {
                _narrow = narrow;
                ApplyWidth();
            }
        }
    }

    private void ApplyWidth()
    {
        // A vertical BoxContainer stacks the category and scope selectors.
        _selectors.Vertical = _narrow;
        _factionHeader.Visible = !_narrow;
        // 190 matches a row's faction block: 20 emblem plus 6 separation plus 164 label.
        _factionHeader.CustomMinimumSize = new Vector2(_narrow ? 0 : 190, 0);
        foreach (Row row in _rows)
        {
            row.Faction.Visible = !_narrow;
        }
    }

    private Row CreateRow()
    {
        // Names rows from 1, using the pool size before this row is added.
        Row row = new() { Panel = new PanelContainer { Name = "Row" + (_rows.Count + 1) } };
        row.Panel.AddThemeStyleboxOverride("panel", PlainRow);
        HBoxContainer box = RowBox();
        row.Panel.AddChild(box);

        row.Position = new Label { Name = "Position", CustomMinimumSize = new Vector2(44, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        row.Position.AddThemeFontOverride("font", HudStyle.MonoFont);
        row.Position.AddThemeFontSizeOverride("font_size", FontSize);
        box.AddChild(row.Position);
        row.Rank = Icon("Rank", 24);
        box.AddChild(row.Rank);
        row.Name = new Label { Name = "Name", SizeFlagsHorizontal = SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, ClipText = true, CustomMinimumSize = new Vector2(60, 0) };
        row.Name.AddThemeFontOverride("font", InterfaceTheme.BoldFont);
        row.Name.AddThemeFontSizeOverride("font_size", FontSize);
        box.AddChild(row.Name);
        HBoxContainer faction = new() { Name = "Faction" };
        faction.AddThemeConstantOverride("separation", 6);
        row.Emblem = Icon("Emblem", 20);
        faction.AddChild(row.Emblem);
        // The minimum of 164 plus the 20-pixel emblem and the 6-pixel gap gives the 190 used for
        // the faction header.
        row.Faction = new Label { Name = "FactionName", ThemeTypeVariation = "SecondaryLabel", VerticalAlignment = VerticalAlignment.Center, CustomMinimumSize = new Vector2(164, 0), TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, ClipText = true };
        row.Faction.AddThemeFontSizeOverride("font_size", 14);
        faction.AddChild(row.Faction);
        box.AddChild(faction);
        row.Value = new Label { Name = "Value", CustomMinimumSize = new Vector2(110, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        row.Value.AddThemeFontOverride("font", HudStyle.MonoFont);
        row.Value.AddThemeFontSizeOverride("font_size", FontSize);
        box.AddChild(row.Value);

        _list.AddChild(row.Panel);
        return row;
    }

    private static HBoxContainer RowBox()
    {
        var box = new HBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        return box;
    }

    private static TextureRect Icon(string name, float size)
    {
        return new TextureRect
        {
            Name = name,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(size, size),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
    }

    private static Label HeaderLabel(string text, float width, HorizontalAlignment alignment)
    {
        return new Label
        {
            Text = text.ToUpperInvariant(),
            CustomMinimumSize = new Vector2(width, 0),
            HorizontalAlignment = alignment,
            LabelSettings = HudStyle.Title(12, HudStyle.Muted),
        };
    }

    /// <summary>A flat button; grouped buttons behave as a switch.</summary>
    private static Button SelectorButton(string name, string text, ButtonGroup? group)
    {
        return new Button
        {
            Name = name,
            Text = text.ToUpperInvariant(),
            ToggleMode = group != null,
            ButtonGroup = group,
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 32),
            ThemeTypeVariation = group != null ? "SectionButton" : string.Empty,
        };
    }

    private static StyleBoxFlat RowStyle(bool own, bool header = false)
    {
        // The own row uses the accent slot style; the header is transparent; plain rows get
        // half-transparent slot fill and a one-pixel bottom line.
        StyleBoxFlat style = own
            ? HudStyle.Slot(HudStyle.Accent)
            : new StyleBoxFlat
            {
                BgColor = header ? new Color(0, 0, 0, 0) : new Color(HudStyle.SlotFill, 0.5f),
                BorderColor = HudStyle.PanelLine,
                BorderWidthBottom = 1,
            };
        // Horizontal margins are 8 for all; vertical margins are 2 for the header and 4 for rows.
        style.ContentMarginLeft = style.ContentMarginRight = 8;
        style.ContentMarginTop = style.ContentMarginBottom = header ? 2 : 4;
        return style;
    }

    /// <summary>Rows currently shown, as "position|pilot|faction|value" text.</summary>
    internal List<string> VisibleRows()
    {
        var result = new List<string>();
        foreach (Row row in _rows)
        {
            if (row.Panel.Visible)
            {
                // Faction text is included even when the column is hidden in narrow mode.
                result.Add(row.Position.Text + "|" + row.Name.Text + "|" + row.Faction.Text + "|" + row.Value.Text);
            }
        }

        return result;
    }

    /// <summary>Index of the shown row marked as the player's own, or -1.</summary>
    internal int OwnRowIndex()
    {
        for (var i = 0; i < _rows.Count; i++)
        {
            // Reference comparison with the shared OwnRow instance set in ShowState.
            if (_rows[i].Panel.Visible && _rows[i].Panel.GetThemeStylebox("panel") == OwnRow)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Rank icon of a shown row.</summary>
    internal Texture2D? RankTextureOf(int index) => _rows[index].Rank.Texture;

    /// <summary>
    /// Empty when the status label is hidden.
    /// </summary>
    internal string StatusText => _status.Visible ? _status.Text : string.Empty;
    /// <summary>
    /// Empty when the own-position line is hidden.
    /// </summary>
    internal string OwnText => _own.Visible ? _own.Text : string.Empty;

    /// <summary>
    /// Holds one row's controls; every field is assigned in CreateRow, and null! only quiets
    /// nullable warnings until then.
    /// </summary>
    private sealed class Row
    {
        public PanelContainer Panel = null!;
        public Label Position = null!;
        public TextureRect Rank = null!;
        public Label Name = null!;
        public TextureRect Emblem = null!;
        public Label Faction = null!;
        public Label Value = null!;
    }
}
