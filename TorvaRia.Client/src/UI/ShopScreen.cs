/*
 * Builds the in-game shop as a Godot container with a header and close button, a balance line, a
 * status line and one tab per entry of the static Tabs table. Each offer gets a card button in the
 * tab's strip or grid and a detail panel in the tab's preview area, and pressing a card shows only
 * its own panel. Buy buttons send requests through the NetworkClient returned by the function
 * passed to Bind. Refresh rebuilds every price, note, disabled state and the status line from that
 * client's economy, shop, inventory and progression state. It runs at the end of _Ready, after
 * each buy attempt, when a probe property is set, and every 0.25 s while the screen is visible.
 * Static helpers turn catalog JSON and offers into Italian description text, and several are
 * internal so other code can call them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

public sealed partial class ShopScreen : VBoxContainer
{
    /// <summary>
    /// Used both by PurchaseCodeText and by the laser result switch in StatusText, so the combat
    /// message reads the same for both kinds of purchase.
    /// </summary>
    public const string InCombatText = "In combattimento: potrai comprare 10 s dopo l'ultimo scontro.";
    /// <summary>
    /// All numbers on this screen go through this culture, so N0 turns 1234567 into "1.234.567" and
    /// decimals use a comma.
    /// </summary>
    private static readonly CultureInfo ItalianCulture = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>
    /// Each entry becomes one tab, in this order, holding the offers of its categories in the
    /// listed order. The tab that contains Missile also receives the laser ammunition rows ahead of
    /// its catalog offers, so TabCount after _Ready equals the number of entries here.
    /// </summary>
    private static readonly (string Title, string Icon, ShopCategory[] Categories)[] Tabs =
    [
        ("Navi", "ship", [ShopCategory.Ship]),
        ("Munizioni", "missile", [ShopCategory.Missile, ShopCategory.Material]),
        ("Laser", "laser", [ShopCategory.Laser]),
        ("Generatori", "shield", [ShopCategory.Engine, ShopCategory.Shield]),
        ("Assetti", "array", [ShopCategory.Array]),
        ("Droni", "wing_pod", [ShopCategory.WingPod]),
        ("CPU", "cpu", [ShopCategory.Cpu]),
        ("Moduli", "module", [ShopCategory.TacticalModule]),
    ];
    /// <summary>
    /// Mobile card size, gap and scroll-bar room feed MobileCardsWidth and MobileCardColumns, so a
    /// change here changes both the grid width and the column count chosen on resize.
    /// </summary>
    private static readonly Vector2 MobileCardSize = new(118f, 122f);
    private const int MobileCardGap = 8;
    private const float MobileScrollBarRoom = 16f;
    /// <summary>
    /// Only tabs built by AddMobileTab are listed here; _Notification walks this list to change
    /// their grid column count and scroll width.
    /// </summary>
    private readonly List<ShopTab> _mobileTabs = [];

    /// <summary>
    /// Groups what AddRow and the resize code need for one tab: the preview area that holds detail
    /// panels, the container that holds cards, the group that lets only one card stay pressed, and
    /// the scroll around the cards.
    /// </summary>
    private sealed record ShopTab(Control Preview, Container Cards, ButtonGroup Group, ScrollContainer CardsScroll);
    /// <summary>
    /// Pairs each card's small price label with the detail panel's price label; Refresh copies Info
    /// into Card after all detail prices are set, so cards never need their own price logic.
    /// </summary>
    private readonly List<(Label Card, Label Info)> _cardPrices = [];

    /// <summary>
    /// When one of these overrides is non-null, Refresh uses it instead of the value it would
    /// derive from the client's shop state, inventory or progression.
    /// </summary>
    private int? _probeOwnedPods;
    private int? _probeOwnedDrones;
    private int? _probeOwnedKeys;
    private int? _probeLevel;

    /// <summary>
    /// Setting a probe refreshes at once, but only after _Ready has created _balance, because
    /// Refresh writes to _balance and would fail before the labels exist.
    /// </summary>
    internal int? ProbeOwnedPods
    {
        get => _probeOwnedPods;
        set
        {
            _probeOwnedPods = value;
            if (_balance is not null)
            {
                Refresh();
            }
        }
    }

    internal int? ProbeOwnedDrones
    {
        get => _probeOwnedDrones;
        set
        {
            _probeOwnedDrones = value;
            if (_balance is not null)
            {
                Refresh();
            }
        }
    }

    internal int? ProbeOwnedKeys
    {
        get => _probeOwnedKeys;
        set
        {
            _probeOwnedKeys = value;
            if (_balance is not null)
            {
                Refresh();
            }
        }
    }

    internal int? ProbeLevel
    {
        get => _probeLevel;
        set
        {
            _probeLevel = value;
            if (_balance is not null)
            {
                Refresh();
            }
        }
    }

    /// <summary>
    /// Level 1 and below give an empty string, and AddRow treats that emptiness as "no level label"
    /// for both the detail panel and the card corner.
    /// </summary>
    internal static string MinimumLevelText(ShopOffer offer) => offer.MinimumLevel <= 1
        ? string.Empty
        : $"Dal livello {offer.MinimumLevel}";

    /// <summary>
    /// A null offer falls back to a generic sentence; PurchaseCodeText can pass null when the
    /// server names an offer id the local catalog does not know.
    /// </summary>
    internal static string LevelTooLowText(ShopOffer offer) =>
        offer is null
            ? "Livello del pilota troppo basso per questo acquisto."
            : $"{offer.Name} si compra dal livello {offer.MinimumLevel}.";

    /// <summary>
    /// Shown as the price of the capped material offer once the owned amount reaches its
    /// MaximumOwned.
    /// </summary>
    internal const string KeyCapPrice = "tetto raggiunto";

    /// <summary>
    /// Read once, when the type is first used, from the shared catalog's
    /// wingPodConfig.maxTotalPods; Refresh compares the count of unassigned wing pod modules
    /// against it to decide whether the bay is full.
    /// </summary>
    internal static readonly int PodBaySlots = SharedDataCatalog.Current.Arrays.GetProperty("wingPodConfig").GetProperty("maxTotalPods").GetInt32();
    internal const string PodBayFullPrice = "baia piena";
    internal static readonly string PodBayFullText = $"Baia dei droni piena ({PodBaySlots}/{PodBaySlots}): vendi un drone per comprarne un altro.";

    /// <summary>
    /// With MaximumOwned 5, owning 3 gives "Puoi comprarne ancora 2: il massimo è 5."; owning 5 or
    /// more gives the second sentence. Refresh calls it when the requested quantity would pass the
    /// maximum.
    /// </summary>
    internal static string KeyCapText(ShopOffer offer, int owned) =>
        owned < offer.MaximumOwned
            ? $"Puoi comprarne ancora {offer.MaximumOwned - owned}: il massimo è {offer.MaximumOwned}."
            : $"Hai già il massimo di {offer.MaximumOwned} chiavi cifrate: aprine una per comprarne altre.";

    private const int TabIconSize = 22;
    internal const float OfferIconFrame = 120f;
    private const float OfferIconInset = 12f;
    /// <summary>
    /// Desktop card size; the desktop card scroll also takes its height from CardSize.Y plus 14.
    /// </summary>
    private static readonly Vector2 CardSize = new(140f, 156f);
    /// <summary>
    /// Below this width each detail panel lays its picture and text out in a column instead of side
    /// by side.
    /// </summary>
    private const float NarrowWidth = 560f;
    /// <summary>
    /// One radial texture shared by every halo; it fades from a half-transparent blue at the centre
    /// to fully transparent at the edge.
    /// </summary>
    private static readonly GradientTexture2D HaloTexture = new()
    {
        Width = 256,
        Height = 256,
        Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f),
        FillTo = new Vector2(0.5f, 0.0f),
        Gradient = new Gradient { Offsets = [0.0f, 0.45f, 1.0f], Colors = [new Color(0.42f, 0.7f, 1.0f, 0.5f), new Color(0.2f, 0.42f, 0.85f, 0.2f), new Color(0.1f, 0.25f, 0.6f, 0.0f)] },
    };
    /// <summary>
    /// Top offset of a card's content when a corner label (pod count or minimum level) sits above
    /// it, so the label does not cover the icon.
    /// </summary>
    private const int CardCornerHeight = 18;

    // Prima prova «{valore} {etichetta}», dove l'etichetta non è mai numerica; poi «{etichetta} {valore}».
    private static readonly Regex ValueFirst = new(@"^(?<value>[+\-−]?[\d.,]+%?(/s)?) (?<label>\D.*)$");
    /// <summary>
    /// Fallback for parts that start with words: "danno 40 per colpo" fails ValueFirst because it
    /// does not start with a digit, then matches here as label "danno" and value "40 per colpo".
    /// The label may not contain digits or signs, and the lazy match stops it at the first space
    /// before the value.
    /// </summary>
    private static readonly Regex LabelFirst = new(@"^(?<label>[^\d+\-−]+?) (?<value>[+\-−]?\d.*)$");

    /// <summary>
    /// Used as the longest value that still fits in the value column on mobile, and also as a right
    /// margin and as the ability header font size.
    /// </summary>
    private const int MobileStatValueLength = 16;

    private const int AbilityIconSize = 32;

    /// <summary>
    /// Zero until _Ready has created the tab container.
    /// </summary>
    public int TabCount => _tabs?.GetTabCount() ?? 0;

    /// <summary>
    /// Counts catalog offer rows and laser ammunition rows together; the count is fixed once _Ready
    /// has run.
    /// </summary>
    public int RowCount => _offerRows.Count + _ammoRows.Count;

    /// <summary>
    /// Raised by the close button; the screen does not hide itself, so whoever subscribes must do
    /// it.
    /// </summary>
    public event Action CloseRequested;

    /// <summary>
    /// Every detail panel of every tab, so a resize can switch all of them between side-by-side and
    /// stacked layout.
    /// </summary>
    private readonly List<BoxContainer> _details = [];
    private readonly List<OfferRow> _offerRows = [];
    private readonly List<AmmoRow> _ammoRows = [];
    /// <summary>
    /// Pods and CardPods are null unless the offer has a price ladder; Quantity is null when the
    /// offer can only be bought one at a time.
    /// </summary>
    private sealed record OfferRow(ShopOffer Offer, Label Price, Button Buy, LineEdit Quantity, Label Note, Label Pods, Label CardPods);
    private sealed record AmmoRow(LaserAmmunitionType Type, Button Buy, LineEdit Quantity, Label Note);

    private Label _balance, _status;
    /// <summary>
    /// Starts as a function returning null so Refresh and the buy handlers work, showing "waiting"
    /// texts, before Bind is called.
    /// </summary>
    private Func<NetworkClient> _client = () => null;
    private TabContainer _tabs;
    /// <summary>
    /// Seconds left until the next periodic Refresh; _Process counts it down and resets it to 0.25.
    /// </summary>
    private double _refreshTimer;
    /// <summary>
    /// Set when a purchase could not be sent and cleared on a successful send; StatusText shows it
    /// before any server result.
    /// </summary>
    private string _localMessage = string.Empty;

    /// <summary>
    /// The function is called again on every refresh and buy, so the client it returns may change
    /// over time; a null argument is replaced by one that returns null.
    /// </summary>
    public void Bind(Func<NetworkClient> client)
    {
        _client = client ?? (() => null);
    }

    /// <summary>
    /// Builds the whole tree once: header, balance and status labels, then every tab with its rows.
    /// Refresh runs last, because it needs the labels and rows to exist.
    /// </summary>
    public override void _Ready()
    {
        Name = "ShopScreen";
        Theme = HudStyle.WindowTheme;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        AddThemeConstantOverride("separation", 8);

        var header = new HBoxContainer { Name = "Header" };
        AddChild(header);
        var title = new Label { Text = "NEGOZIO", ThemeTypeVariation = "TitleLabel", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        title.AddThemeFontSizeOverride("font_size", 22);
        header.AddChild(title);
        var close = new Button { Name = "CloseShop", Text = "CHIUDI ✕", MouseFilter = MouseFilterEnum.Stop };
        close.Pressed += () => CloseRequested?.Invoke();
        TouchScroll.FingerSize(close, height: 44f);
        header.AddChild(close);

        _balance = new Label { Name = "Balance", Text = "Saldi in attesa del server..." };
        AddChild(_balance);
        _status = new Label { Name = "Status", AutowrapMode = TextServer.AutowrapMode.WordSmart, Text = string.Empty };
        AddChild(_status);

        _tabs = new TabContainer { Name = "Tabs", SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        AddChild(_tabs);
        _tabs.AddThemeConstantOverride("icon_max_width", TabIconSize);

        foreach (var (tabTitle, icon, categories) in Tabs)
        {
            var tab = AddTab(tabTitle);
            // AddTab has just added the page as a child of the tab container, so the new tab's
            // index is the current count minus one.
            _tabs.SetTabIcon(_tabs.GetTabCount() - 1, InterfaceTextureCatalog.LoadShopTabIcon(icon));
            // Le munizioni laser stanno nella scheda dei razzi, prima delle offerte del catalogo.
            if (categories.Contains(ShopCategory.Missile))
            {
                AddLaserAmmoRows(tab);
            }
            foreach (var category in categories)
            {
                // Ordered keeps catalog order except for ships, so the cards appear in that order
                // within each category.
                foreach (var offer in Ordered(category))
                {
                    AddOfferRow(tab, offer);
                }
            }
        }

        Refresh();
    }

    /// <summary>
    /// Ships are sorted by whether they cost something other than Solaris, and false sorts first,
    /// so Solaris ships lead; ties are then broken by the first price, lowest first. A ship at
    /// 50.000 SLR comes before one at 120.000 SLR, and both come before any Aetherium ship.
    /// </summary>
    internal static IEnumerable<ShopOffer> Ordered(ShopCategory category)
    {
        // Le navi in Solaris vengono prima, poi cresce il prezzo.
        var offers = ShopCatalog.Offers.Where(o => o.Category == category);
        return category == ShopCategory.Ship
            ? offers.OrderBy(o => o.Currency != ShopCurrency.Solaris).ThenBy(o => o.Prices[0])
            : offers;
    }

    // Finché è visibile, saldi ed esiti si ricontrollano quattro volte al secondo.
    public override void _Process(double delta)
    {
        // A hidden screen does no work and its timer keeps its value, so the first frame after it
        // becomes visible again refreshes only once the remaining time has run out.
        if (!IsVisibleInTree())
        {
            return;
        }
        _refreshTimer -= delta;
        if (_refreshTimer <= 0.0)
        {
            _refreshTimer = 0.25;
            Refresh();
        }
    }

    /// <summary>
    /// Desktop page: a vertical stack with the preview area on top and, under a separator, one
    /// horizontal strip of cards whose vertical scrolling is turned off. Mobile layout is handed to
    /// AddMobileTab.
    /// </summary>
    private ShopTab AddTab(string tabTitle)
    {
        if (PostLoginScreen.IsMobileLayout)
        {
            return AddMobileTab(tabTitle);
        }
        var page = new VBoxContainer { Name = tabTitle };
        page.AddThemeConstantOverride("separation", 8);
        _tabs.AddChild(page);

        // Detail panels are added here by AddRow; only the panel of the pressed card is visible.
        var preview = new MarginContainer { Name = "Preview", SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        page.AddChild(preview);
        page.AddChild(new HSeparator());

        var scroll = new ScrollContainer
        {
            Name = "CardsScroll",
            VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(0f, CardSize.Y + 14f),
        };
        page.AddChild(scroll);
        var strip = new HBoxContainer { Name = "Cards" };
        strip.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(strip);
        return new ShopTab(preview, strip, new ButtonGroup(), scroll);
    }

    /// <summary>
    /// Mobile page: a scrolling two-column grid of cards on the left, a separator, and the preview
    /// area filling the rest. It starts at two columns and 260 px of width (2 × 118 + 8 + 16);
    /// _Notification adjusts both on every resize.
    /// </summary>
    private ShopTab AddMobileTab(string tabTitle)
    {
        var page = new HBoxContainer { Name = tabTitle };
        page.AddThemeConstantOverride("separation", MobileCardGap);
        _tabs.AddChild(page);

        var scroll = new ScrollContainer
        {
            Name = "CardsScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(MobileCardsWidth(2), 0f),
        };
        page.AddChild(scroll);
        var grid = new GridContainer { Name = "Cards", Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", MobileCardGap);
        grid.AddThemeConstantOverride("v_separation", MobileCardGap);
        scroll.AddChild(grid);
        page.AddChild(new VSeparator());
        var preview = new MarginContainer { Name = "Preview", SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        page.AddChild(preview);

        var tab = new ShopTab(preview, grid, new ButtonGroup(), scroll);
        // Registered so _Notification can find this grid later; desktop tabs are not tracked.
        _mobileTabs.Add(tab);
        return tab;
    }

    /// <summary>
    /// Width for a number of card columns, gaps between them and room for the scroll bar; three
    /// columns give 3 × 118 + 2 × 8 + 16 = 386 px.
    /// </summary>
    private static float MobileCardsWidth(int columns) =>
        columns * MobileCardSize.X + (columns - 1) * MobileCardGap + MobileScrollBarRoom;

    /// <summary>
    /// Fits cards into about a third of the screen width. At 800 px, (272 + 8) / 126 gives 2.22, so
    /// 2 columns; at 1200 px, (408 + 8) / 126 gives 3.3, so 3; at 300 px the result is 0, which is
    /// raised to 1. Three is the upper bound.
    /// </summary>
    private static int MobileCardColumns(float width) =>
        Math.Clamp((int)Math.Floor((width * 0.34f + MobileCardGap) / (MobileCardSize.X + MobileCardGap)), 1, 3);

    /// <summary>
    /// Only offers with a maximum above 1 get a quantity field. Ships pass their hero and plate art
    /// for the big picture and their ability list, arrays pass their id so the picture is replaced
    /// by the formation, and every offer passes its minimum level text.
    /// </summary>
    private void AddOfferRow(ShopTab tab, ShopOffer offer)
    {
        var quantity = offer.MaximumQuantity > 1;
        var shipId = offer.Category == ShopCategory.Ship ? ShipArt.ArtId(offer.Ship) : string.Empty;
        var (price, buy, quantityField, note, pods, cardPods) = AddRow(
            tab, offer.Name, CategoryName(offer.Category), Describe(offer), quantity,
            OfferIcon(offer), InterfaceTextureCatalog.LoadShipHero(shipId), InterfaceTextureCatalog.LoadShipHero(shipId, plate: true), offer.HasLadder,
            offer.Category == ShopCategory.Array ? offer.ArrayId : null, offer.Category == ShopCategory.Ship ? AbilityRows(shipId) : null, MinimumLevelText(offer));
        // AddRow fills the quantity field with 100; offers whose maximum is below 100 start at 1
        // instead, because ReadQuantity would reject 100 and the buy button would start disabled.
        if (quantityField is not null && offer.MaximumQuantity < 100)
        {
            quantityField.Text = "1";
        }
        // The record is captured by the button handler and kept in _offerRows, which is the list
        // Refresh updates.
        var row = new OfferRow(offer, price, buy, quantityField, note, pods, cardPods);
        buy.Pressed += () => OnBuy(row);
        _offerRows.Add(row);
        // Un modulo già posseduto si trascina dalla carta sui tasti della plancia.
        if (offer.Category == ShopCategory.TacticalModule && !PostLoginScreen.IsMobileLayout)
        {
            // AddRow has just appended this offer's card as the last child of the card container,
            // so that child is this offer's card button.
            var card = (Button)tab.Cards.GetChild(tab.Cards.GetChildCount() - 1);
            card.SetDragForwarding(Callable.From<Vector2, Variant>(_ => ModuleDragData(card, offer)), default, default);
        }
    }

    /// <summary>
    /// Called by Godot when a drag starts on a module card. Returning a default Variant starts no
    /// drag, which happens when there is no client or the module is not owned yet; otherwise it
    /// sets the preview image and returns the data built by ModuleSlots.
    /// </summary>
    private Variant ModuleDragData(Button card, ShopOffer offer)
    {
        var client = _client();
        if (client is null || !client.OwnsTacticalModule(offer.ModuleId))
        {
            return default;
        }
        card.SetDragPreview(ModuleSlots.DragPreview(InterfaceTextureCatalog.LoadItemIcon(offer.ModuleId)));
        return ModuleSlots.DragData(offer.ModuleId, -1);
    }

    /// <summary>
    /// One row for every ammunition type that has a rule definition; types without one are skipped.
    /// The price text is set once here and Refresh never changes it.
    /// </summary>
    private void AddLaserAmmoRows(ShopTab tab)
    {
        LaserAmmunitionDefinition definition = default;
        foreach (var type in Enum.GetValues<LaserAmmunitionType>())
        {
            if (!LaserAmmunitionRules.TryGet(type, out definition))
            {
                continue;
            }
            var (price, buy, quantityField, note, _, _) = AddRow(tab, $"Munizioni laser {LaserAmmunitionRules.DisplayName(type)}", "munizioni laser",
                $"danno x{definition.DamageMultiplier} per colpo", true, InterfaceTextureCatalog.LoadItemIcon(AmmoIconId(type)));
            // Types with a Solaris price show it; the rest show the premium price, which is held
            // in cents and formatted by Aetherium.
            price.Text = definition.CreditPrice > 0
                ? $"{Solaris(definition.CreditPrice)}/unità"
                : $"{Aetherium(definition.PremiumCentPrice)}/unità";
            var row = new AmmoRow(type, buy, quantityField, note);
            buy.Pressed += () => OnBuyAmmo(row);
            _ammoRows.Add(row);
        }
    }

    /// <summary>
    /// Shown in the accent colour under the offer name in the detail panel; an unlisted category
    /// shows an empty line.
    /// </summary>
    private static string CategoryName(ShopCategory category) => category switch
    {
        ShopCategory.Laser => "laser",
        ShopCategory.Engine => "motore",
        ShopCategory.Shield => "scudo",
        ShopCategory.Ship => "nave",
        ShopCategory.Missile => "razzi",
        ShopCategory.WingPod => "drone Wing-Pod",
        ShopCategory.Array => "assetto",
        ShopCategory.Cpu => "CPU",
        ShopCategory.TacticalModule => "modulo tattico · si compra una volta",
        ShopCategory.Material => "materiale · nel magazzino",
        _ => string.Empty,
    };

    // Icona dello scafo per le navi, immagine del catalogo per tutto il resto.
    internal static Texture2D OfferIcon(ShopOffer offer) => offer.Category switch
    {
        ShopCategory.Ship => InterfaceTextureCatalog.LoadItemIcon(ShipArt.ArtId(offer.Ship))
            ?? InterfaceTextureCatalog.LoadShopTabIcon("ship"),
        ShopCategory.Missile => InterfaceTextureCatalog.LoadItemIcon(
            MissileCatalog.TryGetByItem(offer.DefinitionId, out var missile) ? missile.DataId : "missile"),
        ShopCategory.Array => InterfaceTextureCatalog.LoadItemIcon(offer.ArrayId),
        ShopCategory.TacticalModule => InterfaceTextureCatalog.LoadItemIcon(offer.ModuleId),
        ShopCategory.Material => ItemCraftCatalog.TryGetMaterialDataId(offer.DefinitionId, out var materialId)
            ? InterfaceTextureCatalog.LoadItemIcon(materialId) : null,
        _ => ItemCraftCatalog.TryGetEquipmentDataId(offer.DefinitionId, out var itemId)
            ? InterfaceTextureCatalog.LoadItemIcon(itemId) : null,
    };

    // Danno, precisione e ricarica del razzo in parole, dai campi del catalogo.
    internal static string MissileEffects(MissileDefinition missile)
    {
        string N(float value) => value.ToString("N0", ItalianCulture);
        string Percent(float value) => (value * 100f).ToString("0", ItalianCulture) + "%";

        // Cooldown ticks are divided by 20 to get seconds, so 30 ticks read "1,5 s" and 40 ticks
        // read "2 s".
        var cooldown = (missile.CooldownTicks / 20.0).ToString("0.#", ItalianCulture) + " s";
        // The first matching case wins: salvo missiles, either siphoning shield or showing the
        // player damage cut; then slowing missiles; then target-breaking missiles; then plain
        // impact damage. A PvP multiplier of 0.75 adds "(−25% ai giocatori)". EffectTicks uses
        // integer division, so 50 ticks read "2 s".
        var damage = missile.Group == MissileGroup.Salvo
            ? missile.SiphonsShield
                ? $"salva di {missile.SalvoSize} × {N(missile.Damage)} di scudo, che passa alla tua nave"
                : $"salva di {missile.SalvoSize} × {N(missile.Damage)}" + (missile.PvpDamageMultiplier < 1f ? " (−" + Percent(1f - missile.PvpDamageMultiplier) + " ai giocatori)" : string.Empty)
            : missile.SlowFraction > 0f
                ? $"velocità −{Percent(missile.SlowFraction)} per {missile.EffectTicks / 20ul} s"
                : missile.BreaksTarget
                    ? $"danno {N(missile.Damage)} · toglie il bersaglio e −{Percent(missile.AccuracyPenalty)} di precisione per {missile.EffectTicks / 20ul} s"
                    : "danno " + N(missile.Damage) + " all'impatto";
        // Single missiles say their reload is shared by all missiles, salvo missiles name the
        // launcher, any other group shows the bare reload time.
        var cadence = missile.Group == MissileGroup.Single ? "ricarica " + cooldown + ", comune ai razzi"
            : missile.Group == MissileGroup.Salvo ? "ricarica " + cooldown + " del lanciarazzi"
            : "ricarica " + cooldown;
        return $"{damage} · precisione {Percent(missile.Accuracy)} · {cadence}";
    }

    // SYP-2 ha la sua icona; le altre cariche usano ammo_x{n}.
    internal static string AmmoIconId(LaserAmmunitionType type) =>
        type == LaserAmmunitionType.Syp2
            ? "ammo_syp-2"
            : $"ammo_x{(byte)type}";

    /// <summary>
    /// Builds one offer's detail panel in the tab's preview area and its card in the tab's card
    /// container, and returns the labels and controls Refresh needs. The card count before adding
    /// acts as the index: it names both nodes, and only index 0 starts visible and pressed. The
    /// panel orientation uses the current width, which is 0 before the first layout, so it starts
    /// side by side and _Notification corrects it on resize.
    /// </summary>
    private (Label Price, Button Buy, LineEdit Quantity, Label Note, Label Pods, Label CardPods) AddRow(
        ShopTab tab, string name, string category, string description, bool withQuantity, Texture2D icon, Texture2D preview = null,
        Texture2D previewPlate = null, bool ladder = false, string formation = null, Control abilities = null, string minimumLevel = "")
    {
        var detail = new BoxContainer
        {
            Name = "Offer" + tab.Cards.GetChildCount(),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            Vertical = Size.X > 0f && Size.X < NarrowWidth,
            Visible = tab.Cards.GetChildCount() == 0,
        };
        detail.AddThemeConstantOverride("separation", 24);
        tab.Preview.AddChild(detail);
        _details.Add(detail);

        // Without an icon there is no picture frame at all, even if ship art was passed in.
        if (icon is not null)
        {
            // Ship hero art is used when given; otherwise a larger version of the card icon.
            var picture = IconFrame(preview ?? InterfaceTextureCatalog.Larger(icon), OfferIconFrame, OfferIconInset, "Icon", halo: true, plate: previewPlate);
            picture.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            picture.SizeFlagsVertical = SizeFlags.ExpandFill;
            picture.SizeFlagsStretchRatio = PostLoginScreen.IsMobileLayout ? 0.8f : 1.2f;
            detail.AddChild(picture);
            // Gli assetti mostrano la formazione al posto dell'immagine.
            if (formation is not null)
            {
                // The first child of the frame is the image TextureRect created in IconFrame;
                // making it transparent lets the formation preview show in its place, while the
                // halo added to it is also hidden.
                var plate = picture.GetChild<TextureRect>(0);
                plate.SelfModulate = Colors.Transparent;
                picture.AddChild(new ArrayFormationPreview { Name = "Formation", ArrayId = formation });
            }
        }

        var info = new ScrollContainer
        {
            Name = "InfoScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(220f, 0f),
        };
        var fullDetail = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        info.AddChild(fullDetail);
        detail.AddChild(info);
        fullDetail.AddThemeConstantOverride("separation", 6);
        var label = new Label { Text = name, Uppercase = true, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        label.AddThemeFontOverride("font", HudStyle.TitleFont);
        label.AddThemeFontSizeOverride("font_size", 22);
        fullDetail.AddChild(label);
        var categoryLabel = new Label { Text = category };
        if (PostLoginScreen.IsMobileLayout) categoryLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        categoryLabel.AddThemeColorOverride("font_color", HudStyle.Accent);
        fullDetail.AddChild(categoryLabel);
        // The description is split into stat rows; the right margin keeps the value column away
        // from the scroll bar.
        var stats = new MarginContainer();
        stats.AddThemeConstantOverride("margin_right", MobileStatValueLength);
        stats.AddChild(StatRows(description));
        fullDetail.AddChild(stats);
        if (abilities is not null)
        {
            fullDetail.AddChild(abilities);
        }

        // Left empty here: Refresh writes offer prices on every pass, and AddLaserAmmoRows writes
        // ammunition prices once.
        var price = new Label { Name = "Price" };
        price.AddThemeColorOverride("font_color", HudStyle.Amber);
        price.AddThemeFontOverride("font", HudStyle.MonoBoldFont);
        fullDetail.AddChild(price);
        // «Dal livello N» appena sotto il prezzo, nel grigio degli avvisi: il prezzo resta il primo numero della scheda.
        if (minimumLevel.Length > 0)
        {
            var levelLabel = new Label { Name = "MinLevel", Text = minimumLevel };
            levelLabel.AddThemeColorOverride("font_color", HudStyle.Muted);
            fullDetail.AddChild(levelLabel);
        }
        // Only ladder offers get the "Pod N di M" line; other rows return null for it.
        Label podsLabel = null;
        if (ladder)
        {
            podsLabel = new Label { Name = "Pods" };
            podsLabel.AddThemeColorOverride("font_color", HudStyle.Muted);
            fullDetail.AddChild(podsLabel);
        }
        var commerce = new HBoxContainer();
        commerce.AddThemeConstantOverride("separation", 8);
        fullDetail.AddChild(commerce);
        LineEdit quantityField = null;
        if (withQuantity)
        {
            // Defaults to 100 for every row; AddOfferRow lowers it to 1 for offers whose maximum
            // is below 100, while ammunition rows keep 100.
            quantityField = new LineEdit { Name = "Quantity", Text = "100", CustomMinimumSize = new Vector2(90f, 0f), PlaceholderText = "quantità" };
            TouchScroll.FingerSize(quantityField, minimumWidth: 90f, height: 44f);
            commerce.AddChild(quantityField);
        }
        var buy = new Button { Name = "Buy", Text = "COMPRA", CustomMinimumSize = new Vector2(110f, 36f), MouseFilter = MouseFilterEnum.Stop };
        TouchScroll.FingerSize(buy, minimumWidth: 110f, height: 44f);
        commerce.AddChild(buy);
        var note = new Label { Name = "Note", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        note.AddThemeColorOverride("font_color", HudStyle.Amber);
        fullDetail.AddChild(note);

        // La carta della griglia: un pulsante a scelta singola che mostra il proprio pannello di dettaglio.
        var button = new Button
        {
            Name = "Card" + tab.Cards.GetChildCount(),
            ToggleMode = true,
            ButtonGroup = tab.Group,
            ButtonPressed = tab.Cards.GetChildCount() == 0,
            CustomMinimumSize = PostLoginScreen.IsMobileLayout ? MobileCardSize : CardSize,
            FocusMode = FocusModeEnum.None,
            TooltipText = name,
        };
        TouchScroll.Pass(button);
        button.AddThemeStyleboxOverride("normal", CardStyle(false, false));
        button.AddThemeStyleboxOverride("hover", CardStyle(true, false));
        button.AddThemeStyleboxOverride("pressed", CardStyle(false, true));
        button.AddThemeStyleboxOverride("hover_pressed", CardStyle(true, true));
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        var content = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        content.AddThemeConstantOverride("separation", 2);
        content.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        content.OffsetLeft = 1f;
        // Content starts lower when a corner label will be drawn, leaving CardCornerHeight pixels
        // at the top of the card.
        content.OffsetTop = ladder || minimumLevel.Length > 0 ? CardCornerHeight : 6;
        content.OffsetRight = -1f;
        content.OffsetBottom = -1f;
        button.AddChild(content);
        Label cardPods = null;
        // A ladder offer shows its pod counter in the corner; otherwise a minimum level,
        // lowercased, takes that spot. A card never shows both.
        if (ladder)
        {
            cardPods = new Label
            {
                Name = "CardPods",
                HorizontalAlignment = HorizontalAlignment.Right,
                MouseFilter = MouseFilterEnum.Ignore,
                LabelSettings = HudStyle.Numbers(10, HudStyle.Muted),
            };
            cardPods.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide);
            cardPods.OffsetTop = 2f;
            cardPods.OffsetLeft = 6f;
            cardPods.OffsetRight = -7f;
            button.AddChild(cardPods);
        }
        else if (minimumLevel.Length > 0)
        {
            var cardLevel = new Label
            {
                Name = "CardLevel",
                Text = minimumLevel.ToLowerInvariant(),
                HorizontalAlignment = HorizontalAlignment.Right,
                MouseFilter = MouseFilterEnum.Ignore,
                LabelSettings = HudStyle.Numbers(10, HudStyle.Muted),
            };
            cardLevel.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide);
            cardLevel.OffsetTop = 2f;
            cardLevel.OffsetLeft = 6f;
            cardLevel.OffsetRight = -7f;
            button.AddChild(cardLevel);
        }
        content.AddChild(new TextureRect
        {
            Texture = icon,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        // Ammunition cards drop the shared "Munizioni laser " prefix so the short name fits the
        // card; the ellipsis trims whatever still does not fit.
        var cardName = new Label { Text = name.Replace("Munizioni laser ", string.Empty), HorizontalAlignment = HorizontalAlignment.Center, ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, MouseFilter = MouseFilterEnum.Ignore };
        cardName.AddThemeFontSizeOverride("font_size", 13);
        content.AddChild(cardName);
        // Il prezzo in una fascia ambra a parte, copiato dal pannello di dettaglio a ogni aggiornamento.
        var priceStrip = new PanelContainer { Name = "PriceStrip", MouseFilter = MouseFilterEnum.Ignore };
        priceStrip.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = HudStyle.Amber with { A = 0.14f }, ContentMarginTop = 3, ContentMarginBottom = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3, CornerDetail = 1 });
        content.AddChild(priceStrip);
        var cardInfo = new Label { Name = "CardPrice", HorizontalAlignment = HorizontalAlignment.Center, ClipText = true, MouseFilter = MouseFilterEnum.Ignore };
        cardInfo.AddThemeFontSizeOverride("font_size", 12);
        cardInfo.AddThemeColorOverride("font_color", HudStyle.Amber);
        cardInfo.AddThemeFontOverride("font", HudStyle.MonoBoldFont);
        priceStrip.AddChild(cardInfo);
        // Registers the pair read by Refresh, which copies the detail price into this card label.
        _cardPrices.Add((cardInfo, price));
        // The button group keeps one card pressed; this handler shows only the detail panel built
        // with this card and hides the tab's other panels.
        button.Pressed += () =>
        {
            foreach (Node panel in tab.Preview.GetChildren())
            {
                if (panel is Control control)
                {
                    control.Visible = control == detail;
                }
            }
        };
        tab.Cards.AddChild(button);
        return (price, buy, quantityField, note, podsLabel, cardPods);
    }

    // Fondo della carta: la carta scelta ha il bordo e l'alone d'accento, il passaggio del puntatore lo schiarisce.
    private static StyleBoxFlat CardStyle(bool hover, bool pressed)
    {
        // The pressed card gets the accent border from the slot style; hovering changes only the
        // border colour, lighter on a pressed card and a half-transparent accent otherwise.
        var box = HudStyle.Slot(pressed ? HudStyle.Accent : null);
        if (hover)
        {
            box.BorderColor = pressed ? HudStyle.Accent.Lightened(0.25f) : HudStyle.Accent with { A = 0.6f };
        }
        return box;
    }

    // Riquadro quadrato per l'icona; con l'alone aggiunge anche la piastra dietro l'immagine.
    private static Control IconFrame(Texture2D icon, float side, float inset, string name, bool halo = false, Texture2D plate = null)
    {
        // A square panel of the given side with the inset as padding on every side; the image
        // inside keeps its aspect ratio.
        var frame = new PanelContainer { Name = name, CustomMinimumSize = new Vector2(side, side), SizeFlagsVertical = SizeFlags.ShrinkBegin, MouseFilter = MouseFilterEnum.Ignore };
        var slot = HudStyle.Slot(null);
        slot.BgColor = HudStyle.SlotFill with { A = 0.5f };
        slot.SetContentMarginAll(inset);
        frame.AddThemeStyleboxOverride("panel", slot);
        var image = new TextureRect { Texture = icon, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
        frame.AddChild(image);
        if (halo)
        {
            // Alone blu dietro l'immagine, allargato di metà margine.
            var aura = new TextureRect
            {
                Name = "Halo",
                Texture = HaloTexture,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                MouseFilter = MouseFilterEnum.Ignore,
                ShowBehindParent = true,
            };
            aura.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            // The halo reaches half the inset beyond the image on every side, so with an inset of
            // 12 it spreads 6 px past the image.
            aura.OffsetLeft = aura.OffsetTop = -inset * 0.5f;
            aura.OffsetRight = aura.OffsetBottom = inset * 0.5f;
            image.AddChild(aura);
            // The plate is drawn behind the image within the same rectangle, so ship art appears
            // to stand on it.
            if (plate is not null)
            {
                var platform = new TextureRect
                {
                    Name = "Plate",
                    Texture = plate,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    MouseFilter = MouseFilterEnum.Ignore,
                    ShowBehindParent = true,
                };
                platform.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
                image.AddChild(platform);
            }
            ((StyleBoxFlat)frame.GetThemeStylebox("panel")).BorderColor = new Color(0.45f, 0.72f, 1.0f, 0.3f);
        }
        return frame;
    }

    /// <summary>
    /// Splits the description on " · " and fills a three-column grid per part: a category icon or a
    /// 20 px spacer, the label, and the right-aligned value. Empty parts are dropped.
    /// </summary>
    private static Control StatRows(string description)
    {
        var rows = new GridContainer { Name = "Stats" };
        rows.Columns = 3;
        rows.AddThemeConstantOverride("h_separation", 10);
        rows.AddThemeConstantOverride("v_separation", 6);
        var parts = description.Split(" · ", StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var (label, value) = SplitStat(part);
            // On mobile a value longer than 16 characters does not fit the value column, so the
            // whole part is shown capitalised in the label column and the value cell is left
            // empty.
            if (PostLoginScreen.IsMobileLayout && value.Length > MobileStatValueLength)
            {
                var phrase = Capitalize(part);
                value = string.Empty;
                label = phrase;
            }
            var icon = StatIcon(label);
            rows.AddChild(icon is null
                ? new Control { CustomMinimumSize = new Vector2(20f, 20f) }
                : new TextureRect { Texture = icon, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(20f, 20f), SizeFlagsVertical = SizeFlags.ShrinkCenter });
            rows.AddChild(new Label { Text = label, ThemeTypeVariation = "SecondaryLabel", SizeFlagsHorizontal = SizeFlags.ExpandFill, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(90f, 0f) });
            var number = new Label { Text = value, HorizontalAlignment = HorizontalAlignment.Right, SizeFlagsVertical = SizeFlags.ShrinkCenter };
            number.AddThemeFontOverride("font", HudStyle.MonoBoldFont);
            rows.AddChild(number);
        }
        return rows;
    }

    // Le abilità della nave sotto le statistiche: icona, nome e tipo per riga, la spiegazione sotto.
    private static Control AbilityRows(string shipId)
    {
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_right", MobileStatValueLength);
        margin.AddThemeConstantOverride("margin_top", 6);
        var list = new VBoxContainer { Name = "Abilities" };
        list.AddThemeConstantOverride("separation", 10);
        margin.AddChild(list);
        var header = new Label { Text = "ABILITÀ" };
        header.AddThemeFontOverride("font", HudStyle.TitleFont);
        header.AddThemeFontSizeOverride("font_size", MobileStatValueLength);
        list.AddChild(header);
        // Ships without abilities get a single "Nessuna abilità" line instead of rows.
        var abilities = AbilityCatalog.ForShip(shipId);
        if (abilities.Count == 0)
        {
            list.AddChild(new Label { Name = "NoAbilities", Text = "Nessuna abilità", ThemeTypeVariation = "SecondaryLabel" });
            return margin;
        }
        for (var i = 0; i < abilities.Count; i++)
        {
            // Ids the ability catalog does not know are skipped, so row names follow the list
            // index and may skip numbers.
            if (!AbilityCatalog.TryGet(abilities[i], out var ability))
            {
                continue;
            }
            var row = new HBoxContainer { Name = "Ability" + i };
            row.AddThemeConstantOverride("separation", 10);
            list.AddChild(row);
            Texture2D illustration = InterfaceTextureCatalog.LoadItemIcon(ability.Id);
            // An ability without an icon keeps a blank square of the same size so the text stays
            // aligned.
            row.AddChild(illustration is null
                ? new Control { CustomMinimumSize = new Vector2(AbilityIconSize, AbilityIconSize) }
                : new TextureRect { Name = "AbilityIcon", Texture = illustration, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(AbilityIconSize, AbilityIconSize), SizeFlagsVertical = SizeFlags.ShrinkBegin });
            var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            text.AddThemeConstantOverride("separation", 2);
            row.AddChild(text);
            var header2 = new HBoxContainer();
            header2.AddThemeConstantOverride("separation", 8);
            text.AddChild(header2);
            var name = new Label { Name = "AbilityName", Text = AbilityText.Name(ability.Id), Uppercase = true, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            name.AddThemeFontOverride("font", HudStyle.TitleFont);
            name.AddThemeFontSizeOverride("font_size", 13);
            header2.AddChild(name);
            var kind = new Label { Name = "AbilityKind", Text = AbilityText.Kind(ability.Kind), SizeFlagsVertical = SizeFlags.ShrinkBegin };
            kind.AddThemeColorOverride("font_color", HudStyle.Accent);
            kind.AddThemeFontSizeOverride("font_size", 13);
            header2.AddChild(kind);
            // The timing line is added only when there is timing text for the ability.
            var timing = AbilityText.Timing(ability);
            if (timing.Length > 0)
            {
                text.AddChild(new Label { Name = "AbilityTiming", Text = timing, LabelSettings = HudStyle.Numbers(13, HudStyle.Muted), AutowrapMode = TextServer.AutowrapMode.WordSmart });
            }
            var description = new Label { Name = "AbilityDescription", Text = AbilityText.Description(ability), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            description.AddThemeFontSizeOverride("font_size", 14);
            text.AddChild(description);
        }
        return margin;
    }

    // «100% raggio» → («100%», «raggio»): il valore in figura, l'etichetta accanto all'icona di categoria.
    private static (string Label, string Value) SplitStat(string part)
    {
        // Example: "3 laser" matches ValueFirst as value "3" and label "laser", which becomes
        // "Slot laser" below.
        var parsed = ValueFirst.Match(part);
        if (!parsed.Success)
        {
            parsed = LabelFirst.Match(part);
        }
        // Text neither pattern accepts is kept whole as the label with no value.
        if (!parsed.Success)
        {
            return (Capitalize(part), string.Empty);
        }
        var label = parsed.Groups["label"].Value;
        // Ship descriptions write bare counts as "N laser" and "N generatori"; prefixing "slot"
        // makes them read as slot counts and lets StatIcon pick the specific slot icons.
        if (label is "laser" or "generatori")
        {
            label = $"slot {label}";
        }
        return (Capitalize(label), parsed.Groups["value"].Value);
    }

    /// <summary>
    /// Only the first character changes; the rest keeps its case.
    /// </summary>
    private static string Capitalize(string text) => text.Length == 0
        ? text
        : char.ToUpper(text[0], ItalianCulture) + text[1..];

    private static Texture2D StatIcon(string label)
    {
        // Matching is by substring in the order listed and the first hit wins, so "slot laser" and
        // "slot generatori" are checked before the generic "slot", and any label containing
        // "scudo", such as "rigenerazione scudo/s", gets the shield icon. A label with no match
        // gets no icon.
        var key = label.ToLowerInvariant();
        foreach (var (prefix, file) in new[]
        {
            ("assorbimento", "stat_absorb"),
            ("scafo", "stat_hull"),
            ("scudo", "stat_shield"),
            ("velocità", "stat_speed"),
            ("danno", "stat_damage"),
            ("stiva", "stat_cargo"),
            ("slot laser", "stat_laser"),
            ("slot generatori", "stat_generator"),
            ("slot", "stat_slots"),
        })
        {
            if (key.Contains(prefix))
            {
                return InterfaceTextureCatalog.Load(file + ".png");
            }
        }
        return null;
    }

    // Al ridimensionamento la griglia mobile cambia colonne e i dettagli passano in colonna sotto la larghezza stretta.
    public override void _Notification(int what)
    {
        if (what != NotificationResized)
        {
            return;
        }
        // The column count depends on the whole screen width; each mobile grid and its scroll
        // width change together so the scroll is exactly wide enough for the cards.
        var columns = MobileCardColumns(Size.X);
        foreach (var tab in _mobileTabs)
        {
            ((GridContainer)tab.Cards).Columns = columns;
            tab.CardsScroll.CustomMinimumSize = new Vector2(MobileCardsWidth(columns), 0f);
        }
        // Panels switch to a stacked layout below NarrowWidth and back above it, on desktop and
        // mobile alike.
        var narrow = Size.X < NarrowWidth;
        foreach (var detail in _details)
        {
            detail.Vertical = narrow;
        }
    }

    /// <summary>
    /// A quantity that is out of range reads as 0 and is never sent. Any failure, including the
    /// client refusing the send, sets the retry message, and a successful send clears it so the
    /// server result can show. The immediate Refresh updates notes and disables buttons while the
    /// purchase is pending.
    /// </summary>
    private void OnBuy(OfferRow row)
    {
        var client = _client();
        // The offer's own maximum bounds the quantity; rows without a field count as 1.
        var quantity = ReadQuantity(row.Quantity, row.Offer.MaximumQuantity);
        _localMessage = client is not null && quantity >= 1 && client.SendShopPurchase(row.Offer.Id, quantity)
            ? string.Empty
            : "Impossibile inviare l'acquisto. Riprova.";
        Refresh();
    }

    private void OnBuyAmmo(AmmoRow row)
    {
        var client = _client();
        // Ammunition has no maximum here, so any positive integer that fits in an int is accepted.
        var quantity = ReadQuantity(row.Quantity);
        _localMessage = client is not null && quantity >= 1 && client.SendLaserPurchase(row.Type, quantity)
            ? string.Empty
            : "Impossibile inviare l'acquisto. Riprova.";
        Refresh();
    }

    // Intero positivo entro il massimo; senza campo di quantità vale 1.
    private static int ReadQuantity(LineEdit field, int maximum = int.MaxValue) =>
        field is null
            ? 1
            : int.TryParse(field.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value >= 1 && value <= maximum
                ? value
                : 0;

    /// <summary>
    /// Recomputes the whole screen from the client: the balance line, then every offer row's price,
    /// buy text, note and pod labels, then every ammunition row's note, then the status line, and
    /// finally the card prices copied from the detail prices. A row's Buy button is disabled
    /// exactly when its note is non-empty.
    /// </summary>
    private void Refresh()
    {
        var client = _client();
        var hasEconomy = client?.TryGetEconomyState(out _) == true;
        var economy = default(EconomyStatePacket);
        if (hasEconomy)
        {
            client.TryGetEconomyState(out economy);
        }
        _balance.Text = hasEconomy
            ? $"Solaris: {Solaris(economy.Credits)} · Aetherium: {Aetherium(economy.VanadiumCents)}"
            : "Saldi in attesa del server...";
        // While either kind of purchase is waiting for the server, every row with economy data
        // shows the waiting note and its Buy button is disabled.
        var purchasePending = client?.HasPendingShopPurchase == true || client?.HasPendingLaserPurchase == true;
        // The server's count of standard pods, used as the starting step in each drone offer's
        // price ladder; 0 without a client or shop state.
        var pods = ProbeOwnedPods
            ?? client switch
            {
                _ when client is null => 0,
                _ when client.TryGetShopState(out var shop) => shop.StandardPods,
                _ => 0,
            };
        var inventoryComplete = client is not null && client.Inventory.IsComplete;
        // The larger of the server count and the number of unassigned wing pod modules that match
        // a pod offer; the inventory is counted only when complete, so a partly loaded inventory
        // cannot lower the result. This value limits the ladder and drives the "Pod N di M" text.
        var ownedPods = ProbeOwnedPods
            ?? System.Math.Max(pods, inventoryComplete ? client.Inventory.Entries.Count(
                entry => entry.ShipId == 0 && entry.Kind == InventoryEntryKind.WingPodModule && ShopCatalog.TryGetPodOffer(entry.DefinitionId, out _)) : 0);
        // Counts every unassigned wing pod module, whether or not a pod offer sells it; the bay is
        // full once that count reaches PodBaySlots.
        var bayFull = (ProbeOwnedDrones ?? (inventoryComplete ? client.Inventory.Entries.Count(
                entry => entry.ShipId == 0 && entry.Kind == InventoryEntryKind.WingPodModule) : 0)) >= PodBaySlots;
        // Null when the level is unknown, which turns the level check off instead of blocking
        // every offer.
        var level = ProbeLevel ?? (client is not null && client.TryGetAccountProgression(out var progression) ? (int?)progression.Level : null);
        // Total quantity held of the one material definition the capped offer sells; 0 until the
        // inventory is complete.
        var ownedKeys = ProbeOwnedKeys
            ?? (inventoryComplete
                ? client.Inventory.Entries
                    .Where(entry => entry.Kind == InventoryEntryKind.Material && entry.DefinitionId == 1007)
                    .Sum(entry => entry.Quantity)
                : 0);
        foreach (var row in _offerRows)
        {
            var offer = row.Offer;
            var quantity = ReadQuantity(row.Quantity, offer.MaximumQuantity);
            var droneCase = offer.Category == ShopCategory.WingPod;
            long ladderTotal = 0;
            // Drone offers stop being reachable once ownedPods reaches the ladder length.
            // TryGetTotal prices the requested quantity, at least 1, starting at the current pod
            // count for drones and at step 0 for everything else. With 3 ladder prices and 3 owned
            // pods the price reads "limite raggiunto".
            var ladderReachable = (!droneCase || ownedPods < offer.Prices.Count)
                                  && offer.TryGetTotal(droneCase ? pods : 0, System.Math.Max(quantity, 1), out ladderTotal);
            var fullBay = droneCase && bayFull;
            var keyCap = offer.Category == ShopCategory.Material;
            var keyCapHit = keyCap && ownedKeys >= offer.MaximumOwned;
            // True when buying the requested quantity would pass the maximum. With a maximum of 5
            // and 3 owned, a quantity of 3 gives 3 > 2, so the note shows KeyCapText ("ancora 2");
            // a quantity of 2 gives 3 > 3, which is false.
            var keyCapWrap = keyCap && ownedKeys > offer.MaximumOwned - System.Math.Max(quantity, 1);
            // Ladder offers show the total from the ladder unless the ladder is used up or the bay
            // is full; multi-unit offers show their first price per unit; single offers show their
            // first price.
            row.Price.Text = offer.HasLadder
                ? !ladderReachable ? "limite raggiunto" : fullBay ? PodBayFullPrice : Price(offer.Currency, ladderTotal)
                : offer.MaximumQuantity > 1
                    ? $"{Price(offer.Currency, offer.Prices[0])}/unità"
                    : Price(offer.Currency, offer.Prices[0]);
            // Only tactical modules change their price and button to "acquired"; a hit on the key
            // cap then overrides the price text.
            var owned = offer.Category == ShopCategory.TacticalModule && hasEconomy && Owned(client, offer);
            if (owned)
            {
                row.Price.Text = "Acquistato";
            }
            if (keyCapHit)
            {
                row.Price.Text = KeyCapPrice;
            }
            row.Buy.Text = owned ? "ACQUISTATO" : "COMPRA";
            // «Dal livello N» avverte prima del server; chi già possiede l'oggetto non si sente bloccato.
            var levelTooLow = level is not null && !offer.AllowsLevel(level.Value) && (!hasEconomy || !Owned(client, offer));
            // The first applicable note wins: level, no economy, module already owned, pending
            // purchase, bad quantity, ship or array already owned, ladder used up, full bay, key
            // cap, then affordability against the computed total.
            var note = levelTooLow ? LevelTooLowText(offer)
                : !hasEconomy ? "Accedi per comprare."
                : owned ? PostLoginScreen.IsMobileLayout ? "Modulo già acquistato." : "Lo trovi sui tasti Q W E della plancia: trascina la carta su un tasto per spostarlo."
                : purchasePending ? "Acquisto in attesa del server..."
                : quantity < 1 ? $"Quantità da 1 a {offer.MaximumQuantity.ToString("N0", ItalianCulture)}."
                : Owned(client, offer) ? "Già posseduto."
                : !ladderReachable ? "Hai già il massimo di Wing-Pod, Reaper e Dagger insieme."
                : fullBay ? PodBayFullText
                : keyCapWrap ? KeyCapText(offer, ownedKeys)
                : !Affordable(economy, offer.Currency, ladderTotal) ? offer.Currency == ShopCurrency.Solaris ? "Solaris insufficienti." : "Aetherium insufficiente."
                : string.Empty;
            row.Buy.Disabled = note.Length > 0;
            row.Note.Text = note;
            if (row.Pods is not null && row.CardPods is not null)
            {
                // The next pod number is capped at the ladder length; with 3 steps and 1 pod owned
                // both labels read pod 2 of 3.
                var nextPod = System.Math.Min(ownedPods + 1, offer.Prices.Count);
                row.Pods.Text = ladderReachable ? $"Pod {nextPod} di {offer.Prices.Count}" : $"Pod {offer.Prices.Count} di {offer.Prices.Count} già presi";
                row.CardPods.Text = $"pod {nextPod}/{offer.Prices.Count}";
            }
        }
        LaserAmmunitionDefinition definition = default;
        foreach (var row in _ammoRows)
        {
            var quantity = ReadQuantity(row.Quantity);
            // The total compared with the balance is the unit price times the quantity, in Solaris
            // or in Aetherium cents to match the price shown.
            LaserAmmunitionRules.TryGet(row.Type, out definition);
            var unitPrice = definition.CreditPrice > 0 ? definition.CreditPrice : definition.PremiumCentPrice;
            var currency = definition.CreditPrice > 0 ? ShopCurrency.Solaris : ShopCurrency.Aetherium;
            var note = !hasEconomy ? "Accedi per comprare."
                : purchasePending ? "Acquisto in attesa del server..."
                : quantity < 1 ? "Indica una quantità."
                : !Affordable(economy, currency, unitPrice * quantity) ? currency == ShopCurrency.Solaris ? "Solaris insufficienti." : "Aetherium insufficiente."
                : string.Empty;
            row.Buy.Disabled = note.Length > 0;
            row.Note.Text = note;
        }
        _status.Text = StatusText(client);
        // Runs after every detail price has been set in this pass, so each card shows the same
        // text as its panel.
        foreach (var pair in _cardPrices)
        {
            pair.Card.Text = pair.Info.Text;
        }
    }

    /// <summary>
    /// The status shows, in this order: a local send failure, the last shop purchase result, the
    /// last laser purchase result, and finally a general hint sized for the layout.
    /// </summary>
    private string StatusText(NetworkClient client)
    {
        if (_localMessage.Length > 0)
        {
            return _localMessage;
        }
        if (client?.LastShopPurchaseResult is { } result)
        {
            // The lookup may fail for an offer id the catalog does not know; PurchaseCodeText then
            // uses "Oggetto" as the name, and a code it does not map returns null, which falls
            // back to the server error text.
            ShopCatalog.TryGet(result.OfferId, out var offer);
            return PurchaseCodeText(result.Code, offer, client.IsInWorld) ?? "Errore del server: riprova.";
        }
        if (client?.LastLaserPurchaseResult is { } laser)
        {
            return laser.Code switch
            {
                LaserPurchaseCode.Accepted => $"{LaserAmmunitionRules.DisplayName(laser.Type)}: ora ne hai {laser.RemainingAmmunition.ToString("N0", ItalianCulture)}.",
                LaserPurchaseCode.InsufficientCredits => "Solaris insufficienti.",
                LaserPurchaseCode.InsufficientVanadium => "Aetherium insufficiente.",
                LaserPurchaseCode.InventoryFull => "Magazzino o pila piena.",
                LaserPurchaseCode.InCombat => InCombatText,
                LaserPurchaseCode.NotAvailable => NotAvailableText(client.IsInWorld),
                _ => "Errore del server: riprova.",
            };
        }
        return PostLoginScreen.IsMobileLayout
          ? "Si compra ovunque, non in combattimento; tutto arriva nel magazzino, nella baia o nel roster."
          : "Si compra ovunque, non in combattimento. Gli oggetti arrivano nel magazzino, i droni già montati nella baia, le navi nel roster.";
    }

    /// <summary>
    /// Accepted purchases say where the item went, by category; LimitReached names the storage
    /// maximum only for materials; unmapped codes return null so the caller picks its own fallback.
    /// </summary>
    internal static string PurchaseCodeText(ShopPurchaseCode code, ShopOffer offer, bool inWorld)
    {
        var name = offer?.Name ?? "Oggetto";
        return code switch
        {
            ShopPurchaseCode.Accepted => offer?.Category switch
            {
                ShopCategory.Ship => $"{name} comprata: la trovi in «Navi e inventario».",
                ShopCategory.Array => $"{name} comprato: sceglilo dal pulsante ARRAY.",
                ShopCategory.TacticalModule => $"{name} comprato: è sul primo tasto libero fra Q, W ed E.",
                ShopCategory.Missile => $"{name}: acquisto completato.",
                ShopCategory.Material => $"{name}: acquisto completato, è nel magazzino.",
                ShopCategory.WingPod => $"{name} comprato: è già montato nella baia dei droni.",
                _ => $"{name} comprato: è nel magazzino, equipaggialo da «Navi e inventario».",
            },
            ShopPurchaseCode.InsufficientSolaris => "Solaris insufficienti.",
            ShopPurchaseCode.InsufficientAetherium => "Aetherium insufficiente.",
            ShopPurchaseCode.WarehouseFull => "Magazzino pieno: libera un posto.",
            ShopPurchaseCode.AlreadyOwned => $"{name}: già posseduto.",
            ShopPurchaseCode.LimitReached => offer is not null && offer.Category == ShopCategory.Material
                ? $"{name}: hai già il massimo di {offer.MaximumOwned} nel magazzino."
                : $"{name}: limite raggiunto.",
            ShopPurchaseCode.NotAvailable => "Acquisto non disponibile qui.",
            ShopPurchaseCode.InCombat => InCombatText,
            ShopPurchaseCode.NotAtStation => NotAvailableText(inWorld),
            ShopPurchaseCode.ServerError => "Errore del server: riprova.",
            ShopPurchaseCode.PodBayFull => PodBayFullText,
            ShopPurchaseCode.LevelTooLow => LevelTooLowText(offer),
            _ => null,
        };
    }

    /// <summary>
    /// The same result code gets a different explanation depending on whether the client is
    /// currently in the world.
    /// </summary>
    public static string NotAvailableText(bool inWorld) => inWorld
        ? "Nave distrutta: rinasci per comprare."
        : "Acquisto non disponibile: l'account è ancora nel mondo.";

    /// <summary>
    /// Ships count as owned when the inventory holds an owned-ship entry whose definition id equals
    /// the ship's byte value; arrays and modules ask the client; all other categories are never
    /// owned.
    /// </summary>
    private static bool Owned(NetworkClient client, ShopOffer offer) => offer.Category switch
    {
        ShopCategory.Ship => client.Inventory.Entries.Any(entry => entry.Kind == InventoryEntryKind.OwnedShip && entry.DefinitionId == (byte)offer.Ship),
        ShopCategory.Array => client.OwnsArray(offer.ArrayId),
        ShopCategory.TacticalModule => client.OwnsTacticalModule(offer.ModuleId),
        _ => false,
    };

    /// <summary>
    /// Solaris are compared with credits, anything else with the Aetherium balance in cents, so
    /// totals passed here must be in the same units as the prices.
    /// </summary>
    private static bool Affordable(EconomyStatePacket economy, ShopCurrency currency, long total) =>
        currency == ShopCurrency.Solaris ? economy.Credits >= total : economy.VanadiumCents >= total;

    /// <summary>
    /// Picks the formatter by currency; Aetherium amounts are always cents.
    /// </summary>
    private static string Price(ShopCurrency currency, long amount) => currency == ShopCurrency.Solaris ? Solaris(amount) : Aetherium(amount);

    /// <summary>
    /// 1234567 gives "1.234.567 SLR".
    /// </summary>
    internal static string Solaris(long amount) => amount.ToString("N0", ItalianCulture) + " SLR";

    /// <summary>
    /// Whole amounts drop the decimals: 1500 cents give "15 AET", while 1550 cents give "15,50
    /// AET".
    /// </summary>
    internal static string Aetherium(long cents) => cents % 100L == 0L
        ? (cents / 100L).ToString("N0", ItalianCulture) + " AET"
        : ((decimal)cents / 100m).ToString("N2", ItalianCulture) + " AET";

    // 0.77 si legge «77%», niente «0,77%».
    private static string PodPercent(float value) => (value * 100f).ToString("0", ItalianCulture) + "%";

    /// <summary>
    /// Builds the " · "-separated description that StatRows later splits into rows, so every part
    /// should read either "value label" or "label value". Catalog lookups that find nothing give an
    /// empty string, which produces no stat rows.
    /// </summary>
    internal static string Describe(ShopOffer offer)
    {
        var catalog = SharedDataCatalog.Current;
        switch (offer.Category)
        {
            case ShopCategory.Laser or ShopCategory.Engine or ShopCategory.Shield or ShopCategory.WingPod:
            {
                if (!ItemCraftCatalog.TryGetEquipmentDataId(offer.DefinitionId, out var itemId))
                {
                    return string.Empty;
                }
                ItemCraftCatalog.TryGetMaximumUpgradeLevel(offer.DefinitionId, out var maximum);
                // Only items that can be upgraded past level 1 add the upgrade part; engines never
                // show it.
                var upgrade = maximum > 1 ? $" · potenziabile fino al livello {maximum}" : string.Empty;
                if (offer.Category == ShopCategory.WingPod)
                {
                    // Drone text comes from the catalog bonus tables: index 1 stands for the
                    // per-level gain and index maxLevel − 1 for the value at the top level.
                    var weaponSlots = ItemCraftCatalog.WingPodSlots(offer.DefinitionId);
                    var maxLevel = TorvaRia.Shared.Data.WingPodExperience.MaximumLevel;
                    return $"{weaponSlots} slot per laser o generatori · " +
                           $"livelli 1-{maxLevel} · sale distruggendo alieni col pod montato · " +
                           $"+{PodPercent(catalog.PodWeaponBonusByLevel[1])} laser e +{PodPercent(catalog.PodShieldBonusByLevel[1])} scudo " +
                           $"per livello dal 2 · +{PodPercent(catalog.PodWeaponBonusByLevel[maxLevel - 1])} laser e " +
                           $"+{PodPercent(catalog.PodShieldBonusByLevel[maxLevel - 1])} scudo al livello {maxLevel}";
                }
                // Lasers are looked up among weapons and engines and shields among generators,
                // matched by the item's data id.
                var name = offer.Category == ShopCategory.Laser ? "weapons" : "generators";
                foreach (var item in catalog.Equipment.GetProperty(name).EnumerateArray())
                {
                    if (item.GetProperty("id").GetString() != itemId)
                    {
                        continue;
                    }
                    if (offer.Category == ShopCategory.Laser)
                    {
                        return $"danno {item.GetProperty("baseDamage").GetInt32()} per colpo · tier {item.GetProperty("tier").GetInt32()}{upgrade}";
                    }
                    if (offer.Category == ShopCategory.Engine)
                    {
                        return $"+{item.GetProperty("speedBonus").GetInt32()} velocità";
                    }
                    // Shields show base shield, absorption only when above the base value, and the
                    // upgrade part.
                    return $"scudo {item.GetProperty("baseShield").GetInt32().ToString("N0", ItalianCulture)}"
                           + AbsorptionText(item, " · ") + upgrade;
                }
                return string.Empty;
            }
            case ShopCategory.Cpu:
                return !CpuCatalog.TryGet(offer.DefinitionId, out var cpu) ? string.Empty : HangarItems.CpuEffectText(cpu);
            case ShopCategory.Ship:
                // Ships are matched through legacyShipType against the ship enum's byte value; a
                // ship with no matching entry gets no description.
                foreach (var item in catalog.Ships.EnumerateArray())
                {
                    if (item.TryGetProperty("legacyShipType", out var legacy) && legacy.GetInt32() == (byte)offer.Ship)
                    {
                        return $"scafo {item.GetProperty("baseHp").GetInt32().ToString("N0", ItalianCulture)} · " +
                               $"velocità {item.GetProperty("baseSpeed").GetInt32()} · " +
                               $"{item.GetProperty("weaponSlots").GetInt32()} laser · " +
                               $"{item.GetProperty("generatorSlots").GetInt32()} generatori · " +
                               $"stiva {item.GetProperty("cargoCapacity").GetInt32().ToString("N0", ItalianCulture)}";
                    }
                }
                return string.Empty;
            case ShopCategory.Missile:
                return !MissileCatalog.TryGetByItem(offer.DefinitionId, out var missile)
                    ? string.Empty
                    : MissileEffects(missile) + " · si compra ovunque";
            case ShopCategory.TacticalModule:
                foreach (var item in catalog.Equipment.GetProperty("tacticalModules").EnumerateArray())
                {
                    if (item.GetProperty("id").GetString() == offer.ModuleId)
                    {
                        return ModuleEffects(item);
                    }
                }
                return string.Empty;
            case ShopCategory.Material:
                // The maximum shown is the same MaximumOwned that Refresh uses for the key cap.
                return $"apre una Encrypted Cache delle mappe di battaglia · massimo {offer.MaximumOwned} nel magazzino";
            case ShopCategory.Array:
                foreach (var item in catalog.Arrays.GetProperty("arrays").EnumerateArray())
                {
                    if (item.GetProperty("id").GetString() == offer.ArrayId)
                    {
                        return ArrayEffects(item);
                    }
                }
                return string.Empty;
            default:
                return string.Empty;
        }
    }

    // Ricarica, durata, raggio ed effetti del modulo in parole.
    private static string ModuleEffects(System.Text.Json.JsonElement module)
    {
        // Milliseconds to seconds with at most one decimal: 2500 gives "2,5 s" and 3000 gives "3
        // s".
        static string Seconds(int ms) => (ms / 1000.0).ToString("0.#", ItalianCulture) + " s";

        // The reload is always listed; duration and radius only when the module defines them,
        // followed by one part per effect.
        var parts = new List<string> { "ricarica " + Seconds(module.GetProperty("cooldownMs").GetInt32()) };
        if (module.TryGetProperty("durationMs", out var duration))
        {
            parts.Add("durata " + Seconds(duration.GetInt32()));
        }
        if (module.TryGetProperty("radius", out var radius))
        {
            parts.Add($"raggio {radius.GetInt32()} u");
        }
        foreach (var effect in module.GetProperty("effects").EnumerateArray())
        {
            // Known effect codes get Italian text; any other code is lowercased with underscores
            // turned into spaces, so "FOO_BAR" reads "foo bar"; a null entry adds an empty part.
            parts.Add(effect.GetString() switch
            {
                "BREAK_ENEMY_LOCKS" => "toglie l'aggancio ai nemici",
                "CLEANSE_DOTS" => "toglie i danni nel tempo",
                "REVEAL_CLOAK_500U" => "rivela gli occultati entro 500 u",
                "INVULNERABLE" => "invulnerabile per la durata",
                "AOE_20PCT_CURRENT_HP" => "danno pari a 20% dello scafo attuale di chi è nel raggio",
                null => string.Empty,
                var other => other.ToLowerInvariant().Replace('_', ' '),
            });
        }
        return string.Join(" · ", parts);
    }

    // Cifra comune a negozio e cantiere: i generatori senza `absorption` o con quella di base non mostrano nulla.
    internal static string AbsorptionText(System.Text.Json.JsonElement generator, string prefix)
    {
        // Generators without the field show nothing.
        if (!generator.TryGetProperty("absorption", out var property))
        {
            return string.Empty;
        }
        var absorption = property.GetSingle();
        // The small tolerance keeps a value equal to the base absorption from showing after float
        // rounding. An absorption of 0.8 gives "assorbimento 80%" after the prefix.
        return absorption <= SharedDataCatalog.Current.ShieldBaseAbsorption + 0.0001f ? string.Empty
            : $"{prefix}assorbimento {(int)Math.Round(absorption * 100f)}%";
    }

    // Gli effetti di un modulo per id, per gli schermi fuori dal negozio.
    internal static string ModuleEffectsText(string moduleId)
    {
        // Same lookup as the TacticalModule case in Describe; an unknown id gives an empty string.
        foreach (var item in SharedDataCatalog.Current.Equipment.GetProperty("tacticalModules").EnumerateArray())
        {
            if (item.GetProperty("id").GetString() == moduleId)
            {
                return ModuleEffects(item);
            }
        }
        return string.Empty;
    }

    // L'effetto di un assetto per id catalogo, in parole, per gli schermi fuori dal negozio.
    internal static string ArrayEffectsText(string arrayId)
    {
        foreach (var item in SharedDataCatalog.Current.Arrays.GetProperty("arrays").EnumerateArray())
        {
            if (item.GetProperty("id").GetString() == arrayId)
            {
                return ArrayEffects(item);
            }
        }
        // Unlike the module lookup, an unknown array id reads "nessun effetto" rather than an
        // empty string.
        return "nessun effetto";
    }

    // Le sole differenze informative, arrotondate e col segno: un valore zero non scrive nulla.
    private static string ArrayEffects(System.Text.Json.JsonElement array)
    {
        (string field, string label)[] effects =
        [
            ("hpMod", "scafo"),
            ("shdMod", "scudo"),
            ("dmgMod", "danno"),
            ("spdMod", "velocità"),
            ("shdAbsorbBonus", "assorbimento"),
            ("shdPenBonus", "penetrazione scudo"),
            ("shdRegenPerSec", "rigenerazione scudo/s"),
            ("shdDrainPerSec", "scudo perso/s"),
            ("npcDmgMod", "danno agli alieni"),
            ("xpMod", "esperienza"),
        ];
        var parts = new List<string>();
        foreach (var (field, label) in effects)
        {
            if (!array.TryGetProperty(field, out var property))
            {
                continue;
            }
            // Each present field is a fraction: 0.15 becomes "+15% danno" and −0.2 becomes "−20%
            // velocità", with at most one decimal. Values within 0.0001 of zero are skipped, and
            // if nothing remains the result is "nessun effetto".
            var value = property.GetSingle();
            if (Math.Abs(value) >= 0.0001f)
            {
                parts.Add($"{(value > 0f ? "+" : "−")}{Math.Abs(value) * 100f:0.#}% {label}");
            }
        }
        return parts.Count > 0 ? string.Join(" · ", parts) : "nessun effetto";
    }
}
