/*
 * Builds the refinement panel, with one card per piece (engines, shields, weapons). On each card
 * the player picks a refined mineral and a quantity, then presses load, which raises LoadRequested
 * with the piece, mineral and quantity. Refresh is called from outside with cargo, availability,
 * the pending flag, the latest server result and per-piece load state. It first caches stock per
 * mineral in _stock, then rebuilds every card's labels, selection and limits from that cache, then
 * updates the shared outcome line. Drag and drop uses a small dictionary payload made by DragData
 * and checked by TryReadDrag; dropping a mineral on a card selects it and sets the quantity to the
 * whole stock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

internal sealed partial class RefinementPiecesView : Container
{
    public RefinementPiecesView()
    {
        // The layout choice is read once here, so the view keeps its mobile or wide card layout
        // for its whole lifetime.
        _mobile = PostLoginScreen.IsMobileLayout;
        Name = "RefinementPieces";
        CustomMinimumSize = new Vector2(290f, 0f);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        _column = new VBoxContainer { Name = "Column" };
        _column.AddThemeConstantOverride("separation", _mobile ? 6 : 8);
        AddChild(_column);
        _column.AddChild(new Label { Text = "POTENZIAMENTO DEI PEZZI", ThemeTypeVariation = "TitleLabel" });
        _column.AddChild(new Label
        {
            Text = _mobile
                ? $"Motori e scudi: {FoundryRefinement.ChargeSecondsPerUnit / 60} min per unità; armi: "
                  + "un'unità a colpo."
                : "Scegli il minerale raffinato e quanto caricarne, o trascinalo dalla stiva sull'icona. "
                  + $"Motori e scudi: {FoundryRefinement.ChargeSecondsPerUnit / 60} min per unità; "
                  + "armi: un'unità per arma a ogni colpo, razzi compresi.",
            ThemeTypeVariation = "SecondaryLabel",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        });
        // Cards are built in Pieces order, and Card registers each one in _cards, which Refresh
        // and the probe helpers later look up by piece.
        foreach (var piece in Pieces)
            _column.AddChild(Card(piece));

        _outcome = new Label
        {
            Name = "LoadOutcome",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _outcome.AddThemeColorOverride("font_color", HudStyle.Amber);
        _column.AddChild(_outcome);

        // The separator drawn by _Draw depends on this view's position inside its parent, so any
        // move or resize must trigger a redraw.
        ItemRectChanged += QueueRedraw;
    }

    /// <summary>
    /// The four minerals accepted from drag payloads, in the order used for the choice buttons and
    /// for filling _stock.
    /// </summary>
    public static readonly ResourceType[] Minerals =
    [
        ResourceType.Pyronite, ResourceType.Cryonite, ResourceType.Valkyrium, ResourceType.Darkmatter,
    ];

    private static readonly RefinementPiece[] Pieces =
    [
        RefinementPiece.Engines, RefinementPiece.Shields, RefinementPiece.Weapons,
    ];

    /// <summary>
    /// Used for N0 formatting so counts get Italian digit grouping, for example 12345 becomes
    /// "12.345".
    /// </summary>
    private static readonly CultureInfo Italian = CultureInfo.GetCultureInfo("it-IT");
    private const float MaxColumnWidth = 520f;

    public event Action<RefinementPiece, ResourceType, int>? LoadRequested;

    private readonly bool _mobile;
    private readonly Dictionary<RefinementPiece, PieceCard> _cards = [];
    private readonly VBoxContainer _column;
    private readonly Label _outcome;
    private bool _available;
    private bool _pending;
    private RefinementLoadResultPacket? _seenResult;
    private readonly Dictionary<ResourceType, int> _stock = [];
    private string _lastOutcome = string.Empty;

    /// <summary>
    /// The minimum size comes from the column alone, so parents reserve room for the full stack of
    /// cards.
    /// </summary>
    public override Vector2 _GetMinimumSize() => _column.GetCombinedMinimumSize();

    public override void _Notification(int what)
    {
        if (what != NotificationResized)
            return;
        // The column is capped at MaxColumnWidth and centered: with an 800 px wide view it gets
        // 520 px starting at x = 140.
        var width = Mathf.Min(Size.X, MaxColumnWidth);
        FitChildInRect(_column, new Rect2((Size.X - width) * 0.5f, 0f, width, Size.Y));
    }

    public override void _Draw()
    {
        // Orizzontale: piatto a sinistra del primo slot, alto come lo slot. Verticale
        // (panello a sinistra): sottile filetto orizzontale sopra il secondo slot.
        if (GetParent() is HBoxContainer row && Position.X > 1f)
        {
            // The line sits half a separation to the left of this view's rect, which puts it in
            // the gap between it and the previous sibling; Position.X > 1 skips it when this view
            // is the first child.
            var x = -row.GetThemeConstant("separation") * 0.5f;
            DrawLine(new Vector2(x, 0f), new Vector2(x, Size.Y), HudStyle.SlotLine, 1f);
            return;
        }
        // Any parent other than an HBoxContainer or FlowContainer gets no separator.
        if (GetParent() is not FlowContainer flow)
            return;
        if (Position.X > 1f)
        {
            var x = -flow.GetThemeConstant("h_separation") * 0.5f;
            DrawLine(new Vector2(x, 0f), new Vector2(x, Size.Y), HudStyle.SlotLine, 1f);
            return;
        }
        // A view at the start of a wrapped flow row gets a horizontal line in the vertical gap
        // above it instead.
        if (Position.Y > 1f)
        {
            var y = -flow.GetThemeConstant("v_separation") * 0.5f;
            DrawLine(new Vector2(0f, y), new Vector2(Size.X, y), HudStyle.SlotLine, 1f);
        }
    }

    /// <summary>
    /// Unknown pieces fall back to the enum name, so new values still show something.
    /// </summary>
    public static string PieceName(RefinementPiece piece) => piece switch
    {
        RefinementPiece.Engines => "Motori",
        RefinementPiece.Shields => "Scudi",
        RefinementPiece.Weapons => "Armi",
        _ => piece.ToString(),
    };

    /// <summary>
    /// Any piece other than engines or shields is labelled as a damage bonus, the same as weapons.
    /// </summary>
    private static string BonusName(RefinementPiece piece) => piece switch
    {
        RefinementPiece.Engines => "velocità",
        RefinementPiece.Shields => "scudo",
        _ => "danno",
    };

    /// <summary>
    /// Any piece other than engines or shields uses the weapon icon.
    /// </summary>
    private static string IconOf(RefinementPiece piece) => piece switch
    {
        RefinementPiece.Engines => "engine",
        RefinementPiece.Shields => "shield",
        _ => "laser",
    };

    /// Bonus intero del minerale sul pezzo; `null` per una combinazione non ammessa.
    public static string? BonusText(ResourceType mineral, RefinementPiece piece)
    {
        // Returns null when the mineral has no grade, the grade gives no modifier for this piece,
        // or the modifier is not positive.
        if (!FoundryRefinement.TryGradeOf(mineral, out var grade)
            || !FoundryRefinement.TryModifier(grade, piece, out var bonus)
            || bonus <= 0f)
            return null;
        // The modifier is a fraction, so 0.15 is shown as "+15% velocità" for engines.
        return $"+{Mathf.RoundToInt(bonus * 100f)}% {BonusName(piece)}";
    }

    /// Residuo in colpi/unità per le armi, in minuti e secondi per gli altri pezzi.
    public static string RemainingText(RefinementPiece piece, long remaining)
    {
        // Untimed pieces count shots or units and show the raw number.
        if (!FoundryRefinement.IsTimed(piece))
            return remaining.ToString("N0", Italian) + " unità";
        // For timed pieces remaining is in milliseconds and is rounded up to whole seconds, so
        // 61001 ms becomes 62 s and shows "1:02"; from 3600 s the hour is added, for example
        // "1:00:00".
        var seconds = (remaining + 999) / 1_000;
        return seconds < 3_600
            ? $"{seconds / 60}:{seconds % 60:00}"
            : $"{seconds / 3_600}:{seconds % 3_600 / 60:00}:{seconds % 60:00}";
    }

    /// <summary>
    /// The kind tag lets TryReadDrag tell this payload apart from other drags; the mineral travels
    /// as an int.
    /// </summary>
    public static Variant DragData(ResourceType mineral)
        => new Godot.Collections.Dictionary
        {
            { "kind", DragKind },
            { "mineral", (int)mineral },
        };

    private const string DragKind = "refined_ore";

    public static bool TryReadDrag(Variant data, out ResourceType mineral)
    {
        // The out value is reset first so every false return leaves it at zero.
        mineral = 0;
        if (data.VariantType != Variant.Type.Dictionary)
            return false;
        var payload = data.AsGodotDictionary();
        if (!payload.TryGetValue("kind", out var kind) || kind.AsString() != DragKind
            || !payload.TryGetValue("mineral", out var raw))
            return false;
        // The value is narrowed through byte before the enum cast; the Minerals check then rejects
        // anything that is not one of the four refined minerals.
        mineral = (ResourceType)(byte)raw.AsInt32();
        return Array.IndexOf(Minerals, mineral) >= 0;
    }

    /// <summary>
    /// Meant to be called repeatedly with fresh data; nowSeconds is passed to the piece state to
    /// compute what remains of each load.
    /// </summary>
    public void Refresh(ShipCargoStatePacket? cargo, bool available, bool pending,
        RefinementLoadResultPacket? lastResult, ClientRefinementPiecesState state, double nowSeconds)
    {
        _available = available;
        _pending = pending;
        // Every mineral in Minerals gets an entry, zero when there is no cargo packet, because
        // RefreshCard reads _stock with the indexer and would throw on a missing key.
        foreach (var mineral in Minerals)
            _stock[mineral] = cargo is { } ship ? Stock(ship, mineral) : 0;

        foreach (var card in _cards.Values)
            RefreshCard(card, state, nowSeconds);

        // The outcome text is rebuilt only when the result differs from the last one seen; a null
        // result after a real one keeps the old text on screen.
        if (!Equals(lastResult, _seenResult))
        {
            _seenResult = lastResult;
            if (lastResult is { } result)
                _lastOutcome = OutcomeText(result);
        }
        // While a load is pending, the waiting message replaces the last outcome, which comes back
        // once pending clears.
        _outcome.Text = pending ? "Caricamento in attesa del server..." : _lastOutcome;
    }

    internal static string OutcomeText(RefinementLoadResultPacket result)
    {
        // A rejected load shows the piece name followed by a reason; unlisted reasons get a
        // generic retry message.
        if (!result.Accepted)
        {
            var reason = PieceName(result.Piece) + ": " + result.RejectReason switch
            {
                ResourceRefineRejectReason.InsufficientMaterials => "minerale insufficiente in stiva.",
                ResourceRefineRejectReason.ShipUnavailable => "ferma la nave e attendi 10 s fuori combattimento.",
                ResourceRefineRejectReason.InvalidRequest => "richiesta rifiutata dal server.",
                _ => "errore del server, riprova.",
            };
            return reason;
        }

        var text = $"{PieceName(result.Piece)}: caricate {result.Quantity.ToString("N0", Italian)} "
            + $"unità di {result.Mineral.ToString().ToLowerInvariant()}.";
        // The returned-units sentence is added only when the server reports units given back from
        // the previous mineral.
        if (result.ReturnedUnits > 0)
            text += " Il minerale di prima torna in stiva: "
                + result.ReturnedUnits.ToString("N0", Italian) + " unità.";
        return text;
    }

    /// <summary>
    /// Maps each refined mineral to its cargo field; any other type has zero stock.
    /// </summary>
    private static int Stock(ShipCargoStatePacket cargo, ResourceType mineral) => mineral switch
    {
        ResourceType.Pyronite => cargo.Pyronite,
        ResourceType.Cryonite => cargo.Cryonite,
        ResourceType.Valkyrium => cargo.Valkyrium,
        ResourceType.Darkmatter => cargo.Darkmatter,
        _ => 0,
    };

    private void RefreshCard(PieceCard card, ClientRefinementPiecesState state, double nowSeconds)
    {
        var piece = card.Piece;
        var loaded = state.Mineral(piece);
        var remaining = state.Remaining(piece, nowSeconds);
        // A load counts as active only with a mineral set and time or units left, so an expired
        // load shows "Vuoto" and "nessun bonus".
        var active = loaded != 0 && remaining > 0;
        card.Bonus.Text = active ? BonusText(loaded, piece) ?? string.Empty : "nessun bonus";
        card.Bonus.LabelSettings = HudStyle.Numbers(_mobile ? 12 : 13,
            active ? HudStyle.Hull : HudStyle.Muted);
        card.LoadedIcon.Texture = active ? MineralIcon(loaded) : null;
        card.Loaded.Text = active ? MineralName(loaded) + " · " + RemainingText(piece, remaining) : "Vuoto";

        // If the selected mineral has run out but another choice on this card is in stock, the
        // selection moves to the first such mineral in Minerals order.
        if (_stock.GetValueOrDefault(card.Selected) == 0
            && card.Choices.Keys.Any(mineral => _stock[mineral] > 0))
        {
            card.Selected = card.Choices.Keys.First(mineral => _stock[mineral] > 0);
        }
        foreach (var (mineral, button) in card.Choices)
        {
            var stock = _stock[mineral];
            button.SetPressedNoSignal(mineral == card.Selected);
            // The stock label is found by its node name "Stock", set in AddChoices, so both names
            // must stay in step.
            button.GetNode<Label>("Stock").Text = stock.ToString("N0", Italian);
            button.TooltipText = $"{MineralName(mineral)}: {BonusText(mineral, piece)} · "
                + $"in stiva {stock.ToString("N0", Italian)}";
        }

        var selectedStock = _stock.GetValueOrDefault(card.Selected);
        // The spin box maximum is the stock, clamped between 1 and 100000; with zero stock it
        // stays at 1 and the load button is disabled below.
        card.Quantity.MaxValue = Math.Max(1, Math.Min(selectedStock, 100_000));
        // Loading is blocked while the panel is unavailable, while a request is pending, or when
        // the selected mineral is not in stock.
        card.Load.Disabled = !_available || _pending || selectedStock == 0;
        card.Preview.Text = selectedStock == 0
            ? "Niente " + MineralName(card.Selected).ToLowerInvariant() + " in stiva: raffinalo qui accanto."
            : PreviewText(piece, card.Selected, (int)card.Quantity.Value, loaded, active ? remaining : 0L);
    }

    internal static string PreviewText(RefinementPiece piece, ResourceType mineral, int quantity,
        ResourceType loaded, long remaining)
    {
        // For timed pieces the added amount is in seconds, which is why it is multiplied by 1000
        // before RemainingText, which expects milliseconds.
        var add = FoundryRefinement.RemainingFor(piece, quantity);
        var added = FoundryRefinement.IsTimed(piece)
            ? RemainingText(piece, add * 1_000) + " di " + BonusText(mineral, piece)
            : add.ToString("N0", Italian) + " unità di " + BonusText(mineral, piece);
        // There are three cases: nothing active adds, the same mineral sums with the current load,
        // and a different mineral replaces it.
        if (remaining <= 0 || loaded == 0)
            return "Aggiunge " + added + ".";
        if (loaded == mineral)
            return "Si somma al carico: " + added + ".";
        // The current load is converted to whole seconds for timed pieces or kept as a count
        // otherwise, then clamped to int before ReturnableUnits works out the units given back.
        var currentUnits = (int)Math.Min(int.MaxValue,
            FoundryRefinement.IsTimed(piece) ? remaining / 1_000 : remaining);
        var returned = FoundryRefinement.ReturnableUnits(piece, currentUnits);
        return $"Sostituisce {MineralName(loaded).ToLowerInvariant()}: tornano in stiva "
            + returned.ToString("N0", Italian) + " unità. Poi " + added + ".";
    }

    private static string MineralName(ResourceType mineral) => mineral.ToString();

    /// <summary>
    /// The icon key is "ore_" plus the lowercased mineral name, for example "ore_pyronite".
    /// </summary>
    private static Texture2D? MineralIcon(ResourceType mineral)
        => InterfaceTextureCatalog.LoadItemIcon("ore_" + mineral.ToString().ToLowerInvariant());

    private Control Card(RefinementPiece piece)
    {
        var card = new PieceCard { Piece = piece };
        var panel = new PanelContainer { Name = PieceName(piece) + "Piece" };
        var panelStyle = HudStyle.PanelBase();
        panelStyle.SetContentMarginAll(10);
        if (_mobile)
        {
            // Mobile cards use tighter margins, 6 px vertical and 8 px horizontal, instead of 10
            // on all sides.
            panelStyle.ContentMarginTop = panelStyle.ContentMarginBottom = 6f;
            panelStyle.ContentMarginLeft = panelStyle.ContentMarginRight = 8f;
        }
        panel.AddThemeStyleboxOverride("panel", panelStyle);
        card.Root = panel;
        var rows = new VBoxContainer();
        rows.AddThemeConstantOverride("separation", _mobile ? 4 : 6);
        panel.AddChild(rows);

        if (_mobile)
            MobileCard(card, rows);
        else
            WideCard(card, rows);

        // The empty first Callable means the card offers no drag of its own; it only accepts drops
        // of refined ore that can load onto this piece.
        panel.SetDragForwarding(new Callable(),
            Callable.From<Vector2, Variant, bool>((_, data) =>
                TryReadDrag(data, out var mineral) && FoundryRefinement.CanLoad(mineral, piece)),
            Callable.From<Vector2, Variant>((_, data) =>
            {
                // A drop repeats the can-drop checks, then selects the mineral and sets the
                // quantity to all stock.
                if (TryReadDrag(data, out var mineral) && FoundryRefinement.CanLoad(mineral, piece))
                    Choose(card, mineral, allStock: true);
            }));
        // The card is registered before returning so Refresh finds it on the next update.
        _cards[piece] = card;
        return panel;
    }

    private void MobileCard(PieceCard card, VBoxContainer rows)
    {
        // The mobile layout puts the name, loaded icon, loaded text and bonus on one header row,
        // and choices, quantity stepper and load button on one action row.
        var piece = card.Piece;
        var head = new HBoxContainer { Name = "Head" };
        head.AddThemeConstantOverride("separation", 6);
        rows.AddChild(head);
        head.AddChild(new Label
        {
            Text = PieceName(piece).ToUpperInvariant(),
            LabelSettings = HudStyle.Title(13, Colors.White),
            VerticalAlignment = VerticalAlignment.Center,
        });
        card.LoadedIcon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(18f, 18f),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        head.AddChild(card.LoadedIcon);
        card.Loaded = new Label
        {
            Name = "Loaded",
            LabelSettings = HudStyle.Numbers(12),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
        };
        head.AddChild(card.Loaded);
        card.Bonus = new Label { Name = "Bonus", LabelSettings = HudStyle.Numbers(12, HudStyle.Muted) };
        head.AddChild(card.Bonus);

        var actions = new HBoxContainer { Name = "Actions" };
        actions.AddThemeConstantOverride("separation", 4);
        rows.AddChild(actions);
        var choices = new HBoxContainer { Name = "Choices" };
        choices.AddThemeConstantOverride("separation", 4);
        actions.AddChild(choices);
        AddChoices(card, choices, 44f);
        actions.AddChild(new Control
        {
            CustomMinimumSize = new Vector2(4f, 0f),
            MouseFilter = MouseFilterEnum.Ignore,
        });
        // Every PieceCard field is assigned here or in WideCard, because RefreshCard writes to all
        // of them.
        card.Quantity = QuantityBox();
        AddMobileQuantity(actions, card.Quantity);
        card.Load = LoadButton(card);
        card.Load.CustomMinimumSize = new Vector2(72f, 44f);
        card.Load.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        actions.AddChild(card.Load);
        card.Preview = new Label { Name = "Preview", ThemeTypeVariation = "SecondaryLabel", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        card.Preview.AddThemeFontSizeOverride("font_size", 12);
        rows.AddChild(card.Preview);
    }

    private SpinBox QuantityBox()
    {
        // Starts at a range of 1 to 1; Refresh or Choose raises the maximum once stock is known.
        var quantity = new SpinBox
        {
            Name = "Quantity",
            MinValue = 1,
            MaxValue = 1,
            Step = 1,
            Value = 1,
            CustomMinimumSize = new Vector2(110f, 0f),
            TooltipText = "Unità da caricare",
        };
        return quantity;
    }

    private Button LoadButton(PieceCard card)
    {
        var button = new Button { Name = "Load", Text = "CARICA", FocusMode = FocusModeEnum.None };
        HudStyle.ApplyButton(button, HudStyle.Accent, 12);
        // Selection and quantity are read when the button is pressed, not when it is built, so the
        // request always carries the card's current choice.
        button.Pressed += () => LoadRequested?.Invoke(card.Piece, card.Selected, (int)card.Quantity.Value);
        TouchScroll.Pass(button);
        return button;
    }

    private void AddChoices(PieceCard card, HBoxContainer choices, float side)
    {
        var piece = card.Piece;
        // The button group makes the mineral toggles mutually exclusive within one card.
        var group = new ButtonGroup();
        // Only minerals that can load onto this piece get a button, so cards can offer different
        // choices.
        foreach (var mineral in Minerals.Where(mineral => FoundryRefinement.CanLoad(mineral, piece)))
        {
            var choice = new Button
            {
                Name = MineralName(mineral),
                ToggleMode = true,
                ButtonGroup = group,
                FocusMode = FocusModeEnum.None,
                Icon = MineralIcon(mineral),
                ExpandIcon = true,
                IconAlignment = HorizontalAlignment.Center,
                CustomMinimumSize = new Vector2(side, side),
            };
            choice.AddThemeStyleboxOverride("normal", HudStyle.Slot());
            choice.AddThemeStyleboxOverride("hover", HudStyle.SlotHover());
            choice.AddThemeStyleboxOverride("pressed", HudStyle.Slot(HudStyle.Accent));
            choice.AddThemeStyleboxOverride("hover_pressed", HudStyle.Slot(HudStyle.Accent));
            var stock = new Label
            {
                Name = "Stock",
                LabelSettings = HudStyle.Numbers(11),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            // The stock count is anchored in the bottom-right corner over the mineral icon; it
            // ignores the mouse so clicks reach the button.
            stock.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomRight);
            stock.OffsetRight = -3f;
            stock.OffsetBottom = -1f;
            choice.AddChild(stock);
            var chosen = mineral;
            choice.Pressed += () => Choose(card, chosen, allStock: false);
            TouchScroll.Pass(choice);
            choices.AddChild(choice);
            card.Choices[mineral] = choice;
        }
        // The first loadable mineral starts selected; First throws if no mineral can load onto the
        // piece.
        card.Selected = card.Choices.Keys.First();
    }

    private void WideCard(PieceCard card, VBoxContainer rows)
    {
        var piece = card.Piece;
        var row1 = new HBoxContainer();
        row1.AddThemeConstantOverride("separation", 10);
        rows.AddChild(row1);
        // The large piece icon doubles as the drop target described in its tooltip; the drop
        // itself is handled on the whole panel in Card.
        var iconFrame = new PanelContainer
        {
            Name = "PieceIcon",
            TooltipText = "Trascina qui un minerale raffinato dalla stiva.",
        };
        var iconStyle = HudStyle.Slot();
        iconStyle.SetContentMarginAll(6);
        iconFrame.AddThemeStyleboxOverride("panel", iconStyle);
        iconFrame.AddChild(new TextureRect
        {
            Texture = InterfaceTextureCatalog.LoadShopTabIcon(IconOf(piece)),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(44f, 44f),
            MouseFilter = MouseFilterEnum.Ignore,
        });
        row1.AddChild(iconFrame);
        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        row1.AddChild(text);
        var title = new HBoxContainer();
        text.AddChild(title);
        title.AddChild(new Label
        {
            Text = PieceName(piece).ToUpperInvariant(),
            LabelSettings = HudStyle.Title(14, Colors.White),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        });
        card.Bonus = new Label { Name = "Bonus", LabelSettings = HudStyle.Numbers(13, HudStyle.Muted) };
        title.AddChild(card.Bonus);
        var row2 = new HBoxContainer();
        row2.AddThemeConstantOverride("separation", 6);
        text.AddChild(row2);
        card.LoadedIcon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(20f, 20f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        row2.AddChild(card.LoadedIcon);
        card.Loaded = new Label { Name = "Loaded", LabelSettings = HudStyle.Numbers(13) };
        row2.AddChild(card.Loaded);

        var choices = new HBoxContainer { Name = "Choices" };
        choices.AddThemeConstantOverride("separation", 6);
        rows.AddChild(choices);
        AddChoices(card, choices, 48f);

        var row3 = new HBoxContainer();
        row3.AddThemeConstantOverride("separation", 8);
        rows.AddChild(row3);
        card.Quantity = QuantityBox();
        row3.AddChild(card.Quantity);
        card.Load = LoadButton(card);
        row3.AddChild(card.Load);
        card.Preview = new Label { Name = "Preview", ThemeTypeVariation = "SecondaryLabel", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        rows.AddChild(card.Preview);
    }

    /// <summary>
    /// The spin box's own arrows are hidden with zero widths and blank icons, and replaced by 44 px
    /// "-", "+" and "MAX" buttons suited to touch.
    /// </summary>
    private static void AddMobileQuantity(HBoxContainer actions, SpinBox quantity)
    {
        Button Step(string name, string text, Action press)
        {
            var button = new Button
            {
                Name = name,
                Text = text,
                FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(44f, 44f),
            };
            HudStyle.ApplyButton(button, HudStyle.Accent, 14);
            button.Pressed += press;
            TouchScroll.Pass(button);
            return button;
        }
        quantity.CustomMinimumSize = new Vector2(52f, 44f);
        quantity.AddThemeConstantOverride("buttons_width", 0);
        quantity.AddThemeConstantOverride("set_min_buttons_width_from_icons", 0);
        quantity.AddThemeConstantOverride("field_and_buttons_separation", 0);
        var blankArrow = new ImageTexture();
        foreach (var icon in new[] { "updown", "up", "up_hover", "up_pressed", "up_disabled",
                     "down", "down_hover", "down_pressed", "down_disabled" })
        {
            quantity.AddThemeIconOverride(icon, blankArrow);
        }
        quantity.GetLineEdit().Alignment = HorizontalAlignment.Center;
        // The spin box clamps Value to its range, so "-" at 1 stays at 1 and "+" stops at the
        // stock-based maximum.
        actions.AddChild(Step("Less", "-", () => quantity.Value -= quantity.Step));
        actions.AddChild(quantity);
        actions.AddChild(Step("More", "+", () => quantity.Value += quantity.Step));
        actions.AddChild(Step("Max", "MAX", () => quantity.Value = quantity.MaxValue));
    }

    /// <summary>
    /// Called for button clicks with allStock false, which keeps the typed quantity within the new
    /// maximum, and for drops with allStock true, which loads everything in stock.
    /// </summary>
    private void Choose(PieceCard card, ResourceType mineral, bool allStock)
    {
        card.Selected = mineral;
        var stock = _stock.GetValueOrDefault(mineral);
        card.Quantity.MaxValue = Math.Max(1, Math.Min(stock, 100_000));
        if (allStock)
            card.Quantity.Value = card.Quantity.MaxValue;
        // SetPressedNoSignal updates the toggles without firing Pressed again, which would call
        // back into Choose.
        foreach (var (owned, button) in card.Choices)
            button.SetPressedNoSignal(owned == mineral);
    }

    /// <summary>
    /// Applies the same result as a drop onto the piece's card; each ForProbes helper throws if the
    /// piece has no card.
    /// </summary>
    internal void DropForProbes(RefinementPiece piece, ResourceType mineral)
    {
        if (FoundryRefinement.CanLoad(mineral, piece))
            Choose(_cards[piece], mineral, allStock: true);
    }

    internal ResourceType SelectedForProbes(RefinementPiece piece) => _cards[piece].Selected;

    internal int QuantityForProbes(RefinementPiece piece) => (int)_cards[piece].Quantity.Value;

    /// <summary>
    /// Emitting the signal directly runs the same handler as a click, without checking whether the
    /// button is disabled.
    /// </summary>
    internal void PressLoadForProbes(RefinementPiece piece) => _cards[piece].Load.EmitSignal(BaseButton.SignalName.Pressed);

    /// <summary>
    /// Holds one card's controls and current selection; the null! fields are filled by MobileCard
    /// or WideCard and Selected is set by AddChoices.
    /// </summary>
    private sealed class PieceCard
    {
        public RefinementPiece Piece;
        public Control Root = null!;
        public readonly Dictionary<ResourceType, Button> Choices = [];
        public Label Bonus = null!;
        public TextureRect LoadedIcon = null!;
        public Label Loaded = null!;
        public SpinBox Quantity = null!;
        public Button Load = null!;
        public Label Preview = null!;
        public ResourceType Selected;
    }
}
