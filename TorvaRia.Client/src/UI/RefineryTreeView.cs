/*
 * Builds the ship's cargo panel as a tree of ore cards and turns button presses and drags into
 * requests for the host. The constructor picks the phone or desktop sizes once and creates a card
 * for each ore, then calls Refresh and ApplyScale once. Refresh is then called from outside with
 * the latest cargo and server results. It copies the counts into _owned, and the sell buttons, the
 * refine buttons and the drag handlers all read from that array. ApplyScale resizes the cards
 * registered by Card whenever the view is resized. TreeCanvas holds the rows of cards.
 */
using System.Globalization;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>Albero di raffinazione della stiva: i tre grezzi si vendono, i
/// raffinati si producono dalle ricette e si trascinano sui moduli.</summary>
internal sealed partial class RefineryTreeView : VBoxContainer
{
    /// <summary>
    /// The order is a contract: each value's number indexes _owned and the received count array.
    /// The first three are the raw ores that can be sold. Card tests `ore &lt; Ore.Pyronite` to
    /// tell raw ores from refined ones.
    /// </summary>
    private enum Ore
    {
        Ferrite,
        Silicium,
        Cobalt,
        Pyronite,
        Cryonite,
        Valkyrium,
        Darkmatter
    }

    /// <summary>
    /// Links a server recipe id to its output card and to the two ores it uses. Main needs
    /// MainAmount units and Side needs SideAmount units.
    /// </summary>
    private sealed record Recipe(ResourceRefineRecipe Id, Ore Output, Ore Main, Ore Side);

    /// <summary>
    /// These are the inputs for one unit of output. With 25 Ferrite and 9 Silicium, FerriteAndSiliciumToPyronite
    /// stays disabled because the side ore is below 10.
    /// </summary>
    private const int MainAmount = 20, SideAmount = 10;
    /// <summary>
    /// These are the desktop sizes in pixels before scaling. Card width and icon side are
    /// multiplied by the current scale.
    /// </summary>
    private const float CardWidth = 92, IconSide = 56, RowGap = 30, CardGap = 10;
    private const float WideRow = 760, WideScale = 1.25f;
    private const float MobileCardWidth = 124, MobileIconSide = 28,
        MobileRowGap = 10, MobileCardGap = 8;
    /// <summary>
    /// The N0 format with this culture uses a period to group thousands, so 12345 prints as
    /// "12.345".
    /// </summary>
    private static readonly CultureInfo Italian
        = CultureInfo.GetCultureInfo("it-IT");
    /// <summary>
    /// Card and Refresh find a recipe by its Output, so each refined ore has at most one recipe
    /// here. Raw ores have none, which is what gives them a sell button.
    /// </summary>
    private static readonly Recipe[] Recipes =
    [
        new(ResourceRefineRecipe.FerriteAndSiliciumToPyronite, Ore.Pyronite, Ore.Ferrite, Ore.Silicium),
        new(ResourceRefineRecipe.CobaltAndSiliciumToCryonite, Ore.Cryonite, Ore.Cobalt, Ore.Silicium),
        new(ResourceRefineRecipe.PyroniteAndCryoniteToValkyrium, Ore.Valkyrium, Ore.Pyronite, Ore.Cryonite),
        new(ResourceRefineRecipe.ValkyriumAndCryoniteToDarkmatter, Ore.Darkmatter, Ore.Valkyrium, Ore.Cryonite)
    ];
    /// <summary>Prima riga i tre grezzi, poi i raffinati nell'ordine delle
    /// ricette.</summary>
    private static readonly Ore[][] Rows =
    [
        [Ore.Ferrite, Ore.Silicium, Ore.Cobalt],
        [Ore.Pyronite, Ore.Cryonite],
        [Ore.Valkyrium],
        [Ore.Darkmatter]
    ];
    /// <summary>Desktop e web hanno quattro righe, telefono tre: Darkmatter
    /// sta a destra di Valkyrium.</summary>
    private static readonly Ore[][] MobileRows =
    [
        [Ore.Ferrite, Ore.Silicium, Ore.Cobalt],
        [Ore.Pyronite, Ore.Cryonite],
        [Ore.Valkyrium, Ore.Darkmatter]
    ];

    /// <summary>
    /// Raised with the recipe id when an enabled refine button is pressed. The view itself never
    /// changes the cargo.
    /// </summary>
    public event Action<ResourceRefineRecipe>? RefineRequested;
    /// <summary>
    /// The arguments are the Ferrite, Silicium and Cobalt counts to sell, in that order. A zero
    /// means that ore is not part of the sale.
    /// </summary>
    public event Action<ushort, ushort, ushort>? SellRequested;

    /// <summary>
    /// Taken once at construction, so a layout change needs a new view.
    /// </summary>
    private readonly bool _mobile;
    private readonly float _cardWidth, _iconSide, _rowGap, _cardGap, _framePad;
    /// <summary>
    /// Filled only on phones, for every card. Refresh rewrites the raw-ore entries with prices; the
    /// refined ones keep their recipe text.
    /// </summary>
    private readonly Dictionary<Ore, Label> _infos = [];
    private readonly Ore[][] _rows;
    private readonly Dictionary<Ore, Control> _cards = [];
    private readonly Dictionary<Ore, Label> _amounts = [];
    private readonly Dictionary<Ore, Button> _actions = [];
    /// <summary>
    /// This is a snapshot of the last cargo, indexed by (int)Ore. The sell and drag handlers read
    /// it between refreshes.
    /// </summary>
    private readonly ushort[] _owned = new ushort[7];
    private readonly ProgressBar _load;
    private readonly Label _loadText;
    private readonly TreeCanvas _tree;
    private readonly Button _sellAll;
    private readonly Label _result;
    /// <summary>
    /// Signature of the last Refresh arguments. When a call brings an equal signature, Refresh
    /// returns without doing anything.
    /// </summary>
    private string _lastKey = string.Empty;
    private readonly HBoxContainer _header;
    /// <summary>
    /// Per card: the icon frame, the icon, and the action button. ApplyScale resizes all three.
    /// </summary>
    private readonly List<(Control Frame, Control Icon, Control Button)> _sized = [];
    private float _scale = 1;
    /// <summary>
    /// The result objects last received, kept so that a result seen again is not treated as a new
    /// outcome.
    /// </summary>
    private ResourceRefineResultPacket? _seenRefine;
    private OreSaleResultPacket? _seenSale;
    private string _lastOutcome = string.Empty;

    public string ResultText => _result.Text;

    public RefineryTreeView()
    {
        // The layout is fixed here; every size field and the row plan below follow from it.
        _mobile = PostLoginScreen.IsMobileLayout;
        Name = "RefineryTree";
        _cardWidth = _mobile ? MobileCardWidth : CardWidth;
        _iconSide = _mobile ? MobileIconSide : IconSide;
        _rowGap = _mobile ? MobileRowGap : RowGap;
        _cardGap = _mobile ? MobileCardGap : CardGap;
        _framePad = _mobile ? 4 : 8;
        _rows = _mobile ? MobileRows : Rows;
        SizeFlagsHorizontal = _mobile ? SizeFlags.Fill : SizeFlags.ExpandFill;
        // The separation here is the number 10, taken from SideAmount, on desktop and 6 on phones.
        AddThemeConstantOverride("separation", _mobile ? 6 : SideAmount);

        _header = new() { Name = "CargoHeader", SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        _header.AddThemeConstantOverride("separation", SideAmount);
        AddChild(_header);
        _header.AddChild(new Label { Text = "STIVA", ThemeTypeVariation = "TitleLabel" });
        _load = new()
        {
            Name = "CargoLoad",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new(120, 10),
            MinValue = 0,
            MaxValue = 1,
            Step = 0
        };
        HudStyle.ApplyBar(_load, HudStyle.Amber);
        _header.AddChild(_load);
        _loadText = new() { Name = "CargoText", Text = "— / —", LabelSettings = HudStyle.Numbers(14) };
        _header.AddChild(_loadText);

        // View must be set before the rows exist, because TreeCanvas.RowOf reads the view's _rows
        // through it.
        _tree = new()
        {
            Name = "OreTree",
            View = this,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter
        };
        _tree.AddThemeConstantOverride("separation", (int)_rowGap);
        AddChild(_tree);
        foreach (Ore[] row in _rows)
        {
            HBoxContainer rowBox = new() { Alignment = BoxContainer.AlignmentMode.Center };
            rowBox.AddThemeConstantOverride("separation", (int)_cardGap);
            _tree.AddChild(rowBox);
            foreach (Ore ore in row) rowBox.AddChild(Card(ore));
        }
        _sellAll = new()
        {
            Name = "SellAll",
            Text = "VENDI TUTTI I GREZZI",
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter
        };
        // -1 tells Sell to sell all three raw ores at once.
        _sellAll.Pressed += () => Sell(-1);
        TouchScroll.Pass(_sellAll);
        TouchScroll.FingerSize(_sellAll, 0, 40);
        AddChild(_sellAll);
        _result = new()
        {
            Name = "Result",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _result.AddThemeColorOverride("font_color", HudStyle.Amber);
        if (_mobile) _result.AddThemeFontSizeOverride("font_size", 13);
        AddChild(_result);
        // With no cargo, the amounts and load show dashes and every action is disabled. The first
        // signature always differs from the empty _lastKey, so this call runs fully.
        Refresh(default, false, false, default, false, default);
        // _scale already starts at 1. ApplyScale still runs because the header's minimum width is
        // still zero.
        ApplyScale(1);
        // Quando la colonna è abbastanza larga, ingrandisce carte e icone.
        Resized += () => ApplyScale(!_mobile && RowWidth() >= WideRow ? WideScale : 1);
    }

    /// <summary>Larghezza del contenitore esterno, o della vista stessa se
    /// non ha un genitore di tipo Control.</summary>
    private float RowWidth() => GetParent() is Control parent ? parent.Size.X : Size.X;

    /// <summary>
    /// Sizes every card from the base sizes times scale. Example on desktop at 1.25: cards are 115
    /// wide and icons 70. The header becomes 115·3 + 10·2 = 365 wide, so it matches a row of three
    /// cards. The row gap becomes (int)37.5 = 37.
    /// </summary>
    private void ApplyScale(float scale)
    {
        // This skips repeated calls with the same scale. The width test lets the very first call
        // through.
        if (scale == _scale && _header.CustomMinimumSize.X > 0) return;
        _scale = scale;
        float width = _cardWidth * scale, side = _iconSide * scale;
        foreach (Control card in _cards.Values) card.CustomMinimumSize = new(width, 0);
        foreach (var (card, icon, bar) in _sized)
        {
            card.CustomMinimumSize = new(side + 2 * _framePad, side + 2 * _framePad);
            icon.CustomMinimumSize = new(side, side);
            // La barra da telefono è un bersaglio di tocco uguale alle carte.
            bar.CustomMinimumSize = _mobile ? new(width, 40) : new(width - 12, 0);
        }
        _header.CustomMinimumSize = new(width * 3 + _cardGap * 2, 0);
        _tree.AddThemeConstantOverride("separation", (int)(_rowGap * scale));
        _tree.QueueRedraw();
    }

    /// <summary>
    /// Every argument is part of the signature. A new result object, or a change in any count or
    /// flag, triggers a full redraw of the texts and the enabled states.
    /// </summary>
    public void Refresh(ShipCargoStatePacket? cargo, bool available, bool refinePending,
        ResourceRefineResultPacket? lastRefine, bool salePending, OreSaleResultPacket? lastSale)
    {
        string cargoKey = cargo is { } held
            ? $"{held.Capacity},{held.Ferrite},{held.Silicium},{held.Cobalt},{held.Pyronite},"
                + $"{held.Cryonite},{held.Valkyrium},{held.Darkmatter}"
            : "-";
        string signature = $"{cargoKey}|"
            + $"{available}|{refinePending}|{lastRefine?.GetHashCode()}|{salePending}|{lastSale?.GetHashCode()}";
        if (signature == _lastKey) return;
        _lastKey = signature;
        // Without cargo, every count is zero, so all actions end up disabled.
        ushort[] counts = cargo is not { } state ? new ushort[7]
            : [state.Ferrite, state.Silicium, state.Cobalt, state.Pyronite, state.Cryonite,
                state.Valkyrium, state.Darkmatter];
        Array.Copy(counts, _owned, 7);
        foreach (var (ore, label) in _amounts) label.Text = cargo is null ? "—" : Format(_owned[(int)ore]);
        int cargoUsed = 0;
        foreach (ushort units in _owned) cargoUsed += units;
        // The maximum is at least 1, so a zero capacity or a missing cargo never gives a bar with
        // a zero range.
        _load.MaxValue = Math.Max(1, (int)(cargo?.Capacity ?? 1));
        _load.Value = cargoUsed;
        _loadText.Text = cargo is null ? "— / —" : $"{Format(cargoUsed)} / {Format(cargo.Value.Capacity)}";
        // A refine button is enabled only when the ship is available, no refine is waiting, and
        // both inputs reach their amounts.
        foreach (Recipe recipe in Recipes)
            _actions[recipe.Output].Disabled = !available || refinePending
                || _owned[(int)recipe.Main] < MainAmount || _owned[(int)recipe.Side] < SideAmount;
        foreach (Ore ore in new[] { Ore.Ferrite, Ore.Silicium, Ore.Cobalt })
        {
            Button button = _actions[ore];
            button.Disabled = !available || salePending || _owned[(int)ore] == 0;
            // The catalog is indexed by the enum value, so its first entries must match Ferrite,
            // Silicium and Cobalt. The result of the lookup is ignored; only unit is used.
            _ = OreSaleCatalog.TryGetPrice(OreSaleCatalog.Ores[(int)ore], out long unit);
            button.TooltipText = $"{OreName(ore)}: {Format(unit)} Solaris l'una"
                + (_owned[(int)ore] > 0 ? $" · {Format(_owned[(int)ore] * unit)} in tutto" : string.Empty);
            if (_infos.TryGetValue(ore, out Label? info))
                info.Text = $"{Format(unit)} Sol l'una" + (_owned[(int)ore] > 0
                    ? $"\ntot {Format(_owned[(int)ore] * unit)}" : string.Empty);
        }
        // This is the catalog's total for all raw ores held. When it is zero the sell-all button
        // is disabled and shows no amount.
        long all = OreSaleCatalog.Total(_owned[0], _owned[1], _owned[2]);
        _sellAll.Text = all > 0 ? $"VENDI TUTTI I GREZZI · {Format(all)} SOLARIS"
            : "VENDI TUTTI I GREZZI";
        _sellAll.Disabled = !available || salePending || all == 0;
        // Non cancella un esito precedente alla prima notifica di assenza: un
        // controllo spontaneo del pannello, o un errore di vendita, non può
        // distruggere il diagnostico ancora riferibile all'ultima raffinazione.
        if (!Equals(lastRefine, _seenRefine))
        {
            _seenRefine = lastRefine;
            if (lastRefine is { } outcome) _lastOutcome = RefineText(outcome);
        }
        // Unlike a refine result, a sale that changes to null clears the text, because
        // SaleText(null) returns an empty string.
        if (!Equals(lastSale, _seenSale))
        {
            _seenSale = lastSale;
            _lastOutcome = SaleText(lastSale);
        }
        // A request that is still waiting is shown instead of the last outcome. The outcome itself
        // is kept and comes back once nothing is pending.
        _result.Text = refinePending ? "Raffinazione in corso..."
            : salePending ? "Vendita in attesa del server..." : _lastOutcome;
    }

    internal static string RefineText(ResourceRefineResultPacket result)
        => result.Accepted
            ? "Raffinazione completata dal server."
            : $"Raffinazione rifiutata: {result.RejectReason}";

    /// <summary>
    /// A null result gives an empty string. Any code not listed falls through to the generic server
    /// error.
    /// </summary>
    internal static string SaleText(OreSaleResultPacket? last)
        => last is not { } sale ? string.Empty : sale.Code switch
        {
            OreSaleCode.Accepted => $"Venduti {SoldText(sale)}: +{Format(sale.Earned)} Solaris.",
            OreSaleCode.NothingToSell => "Niente da vendere: la stiva non ha più quei minerali.",
            OreSaleCode.InCombat => "In combattimento: potrai vendere 10 s dopo l'ultimo scontro.",
            OreSaleCode.NotAvailable => "Nave distrutta: rinasci per vendere.",
            _ => "Vendita non riuscita: errore del server."
        };

    /// <summary>
    /// Lists only the ores actually sold. Example: Ferrite 3, Silicium 0, Cobalt 1500 gives "3
    /// ferrite, 1.500 cobalt". The cast (Ore)i relies on the array order matching the first three
    /// Ore values.
    /// </summary>
    private static string SoldText(OreSaleResultPacket result)
    {
        ushort[] sold = [result.Ferrite, result.Silicium, result.Cobalt];
        string text = string.Empty;
        for (int i = 0; i < sold.Length; i++)
            if (sold[i] > 0) text += (text.Length > 0 ? ", " : string.Empty)
                + Format(sold[i]) + " " + OreName((Ore)i).ToLowerInvariant();
        return text;
    }

    /// <summary>
    /// Builds one card and registers its parts in the dictionaries. On desktop the card is a
    /// column: title, icon, amount, button. On phones the name and amount share a row, and the icon
    /// sits beside a text column that holds the info label.
    /// </summary>
    private Control Card(Ore ore)
    {
        VBoxContainer box = new() { Name = $"{OreName(ore)}Card" };
        box.CustomMinimumSize = new(_cardWidth, 0);
        box.AddThemeConstantOverride("separation", _mobile ? 2 : 3);
        Label title = new()
        {
            Text = OreName(ore).ToUpperInvariant(),
            HorizontalAlignment = HorizontalAlignment.Center,
            LabelSettings = HudStyle.Title(_mobile ? 11 : 12, Colors.White)
        };
        HBoxContainer? titleRow = null;
        if (_mobile)
        {
            // Su telefono nome e quantità formano una riga corta, così
            // icona, pulsante e schema restano vicini tra loro.
            titleRow = new() { Name = $"{OreName(ore)}Title" };
            titleRow.AddThemeConstantOverride("separation", 4);
            box.AddChild(titleRow);
            titleRow.AddChild(title);
            title.HorizontalAlignment = HorizontalAlignment.Left;
            title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            title.VerticalAlignment = VerticalAlignment.Center;
        }
        else box.AddChild(title);
        PanelContainer frame = new()
        {
            CustomMinimumSize = new(_iconSide + 2 * _framePad, _iconSide + 2 * _framePad),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter
        };
        var slot = HudStyle.Slot();
        slot.SetContentMarginAll(_framePad);
        frame.AddThemeStyleboxOverride("panel", slot);
        TextureRect texture = new()
        {
            Texture = InterfaceTextureCatalog.LoadItemIcon($"ore_{OreName(ore).ToLowerInvariant()}"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new(_iconSide, _iconSide),
            MouseFilter = MouseFilterEnum.Ignore
        };
        frame.AddChild(texture);
        VBoxContainer? wrapCopy = null;
        if (_mobile)
        {
            HBoxContainer middle = new() { Name = $"{OreName(ore)}Middle" };
            middle.AddThemeConstantOverride("separation", 4);
            box.AddChild(middle);
            middle.AddChild(frame);
            VBoxContainer copy = new()
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                Alignment = BoxContainer.AlignmentMode.Center
            };
            copy.AddThemeConstantOverride("separation", 0);
            middle.AddChild(copy);
            // Sul telefono l'icona dei grezzi lascia passare il tocco allo scorrimento.
            if (ore < Ore.Pyronite) frame.MouseFilter = MouseFilterEnum.Pass;
            wrapCopy = copy;
        }
        else box.AddChild(frame);
        // Only refined ores can be dragged. Enum.Parse throws if ResourceType has no member with
        // this name.
        if (ore >= Ore.Pyronite)
        {
            ResourceType mineral = Enum.Parse<ResourceType>(OreName(ore));
            frame.TooltipText = "Trascina sui motori, sugli scudi o sulle armi per caricarlo.";
            frame.SetDragForwarding(Callable.From((Vector2 _) =>
            {
                // An empty Variant gives the engine no drag data, so nothing starts when none of
                // this ore is held. _owned is read when the drag starts, not when the card is
                // built.
                if (_owned[(int)ore] == 0) return new Variant();
                frame.SetDragPreview(ModuleSlots.DragPreview(texture.Texture));
                return RefinementPiecesView.DragData(mineral);
            }), new Callable(), new Callable());
        }
        Label amountLabel = new()
        {
            Name = $"{OreName(ore)}Amount",
            HorizontalAlignment = HorizontalAlignment.Center,
            LabelSettings = HudStyle.Numbers(_mobile ? 13 : 14)
        };
        Label amount = amountLabel;
        if (titleRow is not null)
        {
            amount.HorizontalAlignment = HorizontalAlignment.Right;
            amount.VerticalAlignment = VerticalAlignment.Center;
            titleRow.AddChild(amount);
        }
        else box.AddChild(amount);
        _amounts[ore] = amount;
        // Null for raw ores; this choice decides between the sell and refine buttons and whether a
        // recipe is shown.
        Recipe? recipe = Array.Find(Recipes, r => r.Output == ore);
        // Schema vicino al pulsante: i numeri non restano in una colonna
        // remota e il telefono resta leggibile.
        if (wrapCopy is not null)
        {
            Label info = new()
            {
                Name = $"{OreName(ore)}Info",
                LabelSettings = HudStyle.Numbers(11, HudStyle.Muted),
                Text = recipe is null ? string.Empty
                    : $"{MainAmount} {OreName(recipe.Main).ToLowerInvariant()}\n+{SideAmount} {OreName(recipe.Side).ToLowerInvariant()}"
            };
            wrapCopy.AddChild(info);
            _infos[ore] = info;
        }
        Button action = new()
        {
            Name = (recipe is null ? "Sell" : $"Refine") + OreName(ore),
            Text = recipe is null ? "VENDI" : "RAFFINA",
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new(_cardWidth - 12, 0)
        };
        TouchScroll.Pass(action);
        TouchScroll.FingerSize(action, _cardWidth, 40);
        if (recipe is not null)
        {
            action.TooltipText = $"{MainAmount} {OreName(recipe.Main).ToLowerInvariant()} + "
                + $"{SideAmount} {OreName(recipe.Side).ToLowerInvariant()} → "
                + $"1 {OreName(ore).ToLowerInvariant()}";
            action.Pressed += () => RefineRequested?.Invoke(recipe.Id);
        }
        else action.Pressed += () => Sell((int)ore);
        box.AddChild(action);
        // ApplyScale resizes these three parts together.
        _sized.Add((frame, texture, action));
        _actions[ore] = action;
        _cards[ore] = box;
        return box;
    }

    /// <summary>
    /// Takes -1 to sell all three raw ores, or an Ore value to sell just that one. Example: Sell(1)
    /// with 0, 40 and 7 held sends (0, 40, 0).
    /// </summary>
    private void Sell(int ore)
    {
        if (ore < 0)
        {
            SellRequested?.Invoke(
                _owned[(int)Ore.Ferrite], _owned[(int)Ore.Silicium], _owned[(int)Ore.Cobalt]);
            return;
        }
        SellRequested?.Invoke(ore == (int)Ore.Ferrite ? _owned[0] : (ushort)0,
            ore == (int)Ore.Silicium ? _owned[1] : (ushort)0, ore == (int)Ore.Cobalt ? _owned[2] : (ushort)0);
    }

    /// <summary>
    /// The enum names double as display names, icon keys and ResourceType names.
    /// </summary>
    private static string OreName(Ore ore) => ore.ToString();
    private static string Format(long value) => value.ToString("N0", Italian);

    /// <summary>Contenitore delle righe dell'albero che disegna i collegamenti
    /// tra le carte; Local porta una carta nelle coordinate del canvas.</summary>
    private sealed partial class TreeCanvas : VBoxContainer
    {
        /// <summary>
        /// The owning view; it is set by the constructor before this control enters the tree.
        /// </summary>
        public RefineryTreeView? View;

        public override void _Ready()
        {
            // The drawing depends on where the cards are, so any resize or re-layout of the rows
            // asks for a redraw.
            Resized += QueueRedraw;
            SortChildren += QueueRedraw;
        }

        /// <summary>
        /// Keeps the control's size and subtracts the two global positions. This gives the card's
        /// rectangle relative to the canvas.
        /// </summary>
        private Rect2 Local(Control control)
            => new(control.GlobalPosition - GlobalPosition, control.Size);

        /// <summary>
        /// Returns the index of the row in the current layout that holds the ore, or -1 if no row
        /// does. On phones Darkmatter is in row 2, on desktop in row 3.
        /// </summary>
        private int RowOf(Ore ore) => Array.FindIndex(View!._rows, row => Array.IndexOf(row, ore) >= 0);
    }
}
