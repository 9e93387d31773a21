namespace TorvaRia.Client.UI;

using System;
using TorvaRia.Shared.Packets;
using Godot;

/// <summary>
/// First-login faction picker: three cards (Ares Syndicate / Aegis Directorate / Helios Collective)
/// with emblem and motto, then a confirm button. The choice is permanent and
/// sets the player's home, so both the cards and the confirm button sit behind an explicit step.
/// </summary>
internal sealed partial class FactionChoiceView : CenterContainer
{
    /// <summary>Below this viewport width the three cards stack in one column instead of a row — a
    /// phone-size window cannot fit three emblem+text cards side by side.</summary>
    public const float NarrowWidth = 760f;

    /// <summary>The picked faction; <see cref="FactionId.None"/> while nothing is chosen yet.</summary>
    public FactionId Selected => _selected;

    /// <summary>Fires with the confirmed faction.</summary>
    public event Action<FactionId>? Chosen;

    /// <summary>
    /// These arrays run parallel to Factions: index i is the same faction's card, content box and
    /// emblem.
    /// </summary>
    private readonly Button[] _cards = new Button[Factions.Length];
    private readonly BoxContainer[] _contents = new BoxContainer[Factions.Length];
    private readonly TextureRect[] _emblems = new TextureRect[Factions.Length];
    private readonly GridContainer _grid;
    private readonly Button _confirm;
    private readonly Label _status;
    private FactionId _selected = FactionId.None;
    private bool _waiting;
    private bool? _narrow;

    private const float NameWidth = 190f;

    public FactionChoiceView()
    {
        Name = "FactionChoice";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = HudStyle.WindowTheme;
        // Ignore lets clicks outside the panel fall through to whatever lies beneath this
        // full-rect container.
        MouseFilter = MouseFilterEnum.Ignore;

        var panel = new PanelContainer { Name = "Panel", ThemeTypeVariation = "FramePanel" };
        AddChild(panel);

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 10);
        panel.AddChild(column);

        column.AddChild(new Label
        {
            Text = "SCEGLI LA TUA FAZIONE",
            ThemeTypeVariation = "SectionTitle",
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        column.AddChild(new Label
        {
            Text = "Si sceglie una volta sola: decide il settore di partenza.",
            ThemeTypeVariation = "SecondaryLabel",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        });

        _grid = new GridContainer { Name = "Cards", Columns = Factions.Length };
        _grid.AddThemeConstantOverride("h_separation", 12);
        _grid.AddThemeConstantOverride("v_separation", 8);
        column.AddChild(_grid);

        var group = new ButtonGroup();
        for (var i = 0; i < Factions.Length; i++)
            _grid.AddChild(_cards[i] = Card(i, group));

        _confirm = new Button
        {
            Name = "ConfirmButton",
            Text = "SCEGLI UNA FAZIONE",
            Disabled = true,                       // nothing happens until a card is picked
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0f, 44f),
        };
        _confirm.Pressed += () =>
        {
            // Confirm stays a no-op while a request is pending, so one confirmation never raises
            // Chosen twice.
            if (_selected != FactionId.None && !_waiting)
                Chosen?.Invoke(_selected);
        };
        column.AddChild(_confirm);

        _status = new Label
        {
            Name = "Status",
            Visible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _status.AddThemeColorOverride("font_color", HudStyle.Amber);
        column.AddChild(_status);
    }

    public override void _Process(double delta)
    {
        var size = GetViewportRect().Size;
        bool narrow = size.X < NarrowWidth;
        // _narrow starts null, so the first frame always applies one of the two layouts. After
        // that, the grid and emblems are touched only when the width crosses NarrowWidth.
        if (_narrow != narrow)
        {
            _narrow = narrow;
            _grid.Columns = narrow ? 1 : Factions.Length;
            float emblem = narrow ? 64f : 92f;
            for (var i = 0; i < _cards.Length; i++)
            {
                // Narrow cards lay the emblem beside the text in a row. Wide cards stack the
                // emblem above it.
                _contents[i].Vertical = !narrow;
                _contents[i].Alignment = narrow ? BoxContainer.AlignmentMode.Begin : BoxContainer.AlignmentMode.Center;
                _emblems[i].CustomMinimumSize = new Vector2(emblem, emblem);
            }
        }

        // Keep the frame clear of the HUD's bottom bar at any viewport size *and* zoom. Its height is
        // UI-scale-dependent, hence read live rather than hard-coded.
        var bottom = GetParent()?.GetNodeOrNull<Control>("Bottom");
        if (bottom is not null)
        {
            // Distance from the bar's top edge to the viewport bottom, plus an 8 px margin. For
            // example, a 720 px viewport with the bar starting at y = 660 gives 68, so
            // OffsetBottom becomes -68. A bar at or below the bottom edge clamps to 0, leaving
            // just the 8 px margin.
            float gap = Mathf.Max(0f, size.Y - bottom.GetGlobalRect().Position.Y) + 8f;
            if (!Mathf.IsEqualApprox(OffsetBottom, -gap))
                OffsetBottom = -gap;
        }

        // Narrow cards are compact rows that fit a phone-size window without scrolling; wide cards
        // stack the emblem over the name.
        float width = narrow ? Mathf.Min(340f, size.X - 48f) : 230f;
        foreach (var card in _cards)
        {
            // The button holds only its content, so this is the whole card's height.
            float height = card.GetChild<Control>(0).GetCombinedMinimumSize().Y;
            // Assign only on a real change, because every set of CustomMinimumSize queues another
            // layout pass on every frame. The height follows the content, so it picks up the
            // emblem resize made on a layout switch.
            if (!Mathf.IsEqualApprox(card.CustomMinimumSize.X, width) || !Mathf.IsEqualApprox(card.CustomMinimumSize.Y, height))
                card.CustomMinimumSize = new Vector2(width, height);
        }
    }

    /// <summary>Lock the cards and confirm while waiting for the server to answer.</summary>
    public void SetWaiting(bool waiting, string status)
    {
        _waiting = waiting;
        // The cards are built disabled, so they become clickable only after a call with waiting
        // false.
        foreach (var card in _cards)
            card.Disabled = waiting;
        _confirm.Disabled = waiting || _selected == FactionId.None;
        // An empty status shows the permanence warning once a faction is picked. With no pick, it
        // hides the label instead.
        _status.Text = status.Length > 0 || _selected == FactionId.None ? status : "La fazione non si cambia più dopo la conferma.";
        _status.Visible = _status.Text.Length > 0;
    }

    private sealed record Faction(FactionId Id, string Name, SectorId Home, string Sector, string Motto);

    private static readonly Faction[] Factions =
    [
        new(FactionId.One, "Ares Syndicate", SectorId.HomeOne, "1-1", "Corsari e mercenari: la forza è l'unica legge."),
        new(FactionId.Two, "Aegis Directorate", SectorId.HomeTwo, "2-1", "Ordine, disciplina e la flotta più antica della galassia."),
        new(FactionId.Three, "Helios Collective", SectorId.HomeThree, "3-1", "Scienziati e pionieri che cercano la luce oltre il vuoto."),
    ];

    private Button Card(int index, ButtonGroup group)
    {
        var faction = Factions[index];
        var card = new Button
        {
            Name = faction.Id.ToString(),
            ToggleMode = true,    // one Selected at a time, drawn as the highlighted card
            ButtonGroup = group,
            ThemeTypeVariation = "MenuCard",
            FocusMode = FocusModeEnum.All,   // arrow keys / D-pad move between the three factions
            Disabled = true,      // locked until the faction list arrives
            SizeFlagsHorizontal = SizeFlags.Fill,
            SizeFlagsVertical = SizeFlags.Fill,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };

        _contents[index] = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _contents[index].AddThemeConstantOverride("separation", 6);
        // The content must remain the card's first child, since _Process sizes the card from
        // GetChild(0).
        card.AddChild(_contents[index]);

        var emblem = new TextureRect
        {
            Name = "Emblem",
            Texture = InterfaceTextureCatalog.LoadFactionEmblem(faction.Id),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(92f, 92f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // _Process resizes the emblem through _emblems.
        _emblems[index] = emblem;
        _contents[index].AddChild(emblem);
        var info = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        info.AddThemeConstantOverride("separation", 3);
        _contents[index].AddChild(info);

        info.AddChild(new Label
        {
            Text = faction.Name.ToUpperInvariant(),
            ThemeTypeVariation = "HeaderLabel",
            HorizontalAlignment = HorizontalAlignment.Center,
            ClipText = false,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        info.AddChild(new Label
        {
            Text = faction.Motto,
            ThemeTypeVariation = "SecondaryLabel",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        info.AddChild(new Label
        {
            // The starting sector is the one concrete thing the choice changes — name it on the card.
            Text = $"Parti da {faction.Sector} · {SpaceMapView.RegionName(faction.Home)}",
            ThemeTypeVariation = "ValueLabel",
            Modulate = HudStyle.Mint,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        });

        card.Toggled += on =>
        {
            // The group also fires false on the card being deselected. Ignoring it keeps _selected
            // on the newly picked faction.
            if (!on)
                return;
            _selected = faction.Id;
            _confirm.Text = $"Scegli {faction.Name}".ToUpperInvariant();
            // Called with an empty status so the confirm button unlocks and the permanence warning
            // appears. Any status text already shown is replaced.
            SetWaiting(_waiting, string.Empty);
        };
        return card;
    }
}
