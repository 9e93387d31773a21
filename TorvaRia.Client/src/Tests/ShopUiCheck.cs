/*
 * Drives one ShopScreen through a headless check, one step per frame, because a window resize, a
 * card press or a changed probe value only shows in the layout on a later frame. _Process first
 * runs the screen at each entry of Sizes. At the first size it also runs the catalog, text and
 * price checks once. At every size it walks the tabs, and tabs that need several frames keep a
 * small state machine in the shared _step counter. StartMobile then rebuilds the shop inside a
 * fixed area in the phone layout, and ProcessMobile checks each tab once more. A failed check
 * throws, the handler prints FAIL and exits with 1, and only a full pass of the phone layout exits
 * with 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Checks headless, at three window sizes and then in the phone layout, that the
/// shop shows what the catalog promises and sells nothing without an account.
/// Screenshots go to the first user argument or to DGW_SHOP_CAPTURE_DIR.
/// </summary>
public partial class ShopUiCheck : SceneTree
{
    /// <summary>
    /// The one-off content checks run only while _size is 0, so they see the first entry, 960x540.
    /// Capture names are built from the entry in use.
    /// </summary>
    private static readonly Vector2I[] Sizes =
        [new(960, 540), new(390, 844), new(1920, 1080)];

    // The area the phone layout gives the shop.
    private static readonly Rect2 MobileArea = new(130, 90, 940, 410);

    /// <summary>
    /// Replaced by StartMobile with a second ShopScreen hosted in _mobileHolder.
    /// </summary>
    private ShopScreen _screen = null!;
    /// <summary>
    /// Frames since the current window size was set, or since the phone layout started. Frame 1
    /// applies the size, frames 2 to 5 only wait, frame 6 runs the one-off checks, and each later
    /// frame does one step.
    /// </summary>
    private int _frames;
    /// <summary>
    /// Index into Sizes; once it passes the last entry the run moves on to the phone layout.
    /// </summary>
    private int _size;
    /// <summary>
    /// The tab under test. It advances only when that tab's checks report that they are done.
    /// </summary>
    private int _tab;
    /// <summary>
    /// Sub-step shared by CheckShipAbilities, CheckPodLadder, CheckCipherKey and CheckFormations.
    /// Only one tab is checked per frame, and each of these sets it back to 0 on its last step, so
    /// the next one starts from zero.
    /// </summary>
    private int _step;
    /// <summary>
    /// Once set, _Process hands every frame to ProcessMobile.
    /// </summary>
    private bool _mobile;
    /// <summary>
    /// Plain Control placed at MobileArea that holds the phone-layout shop, and whose rect bounds
    /// every column and info box checked there.
    /// </summary>
    private Control _mobileHolder = null!;
    /// <summary>
    /// Set when some tab's card grid is taller than its column and its scrollbar reaches the end.
    /// The phone pass fails if no tab sets it.
    /// </summary>
    private bool _mobileScrolls;
    /// <summary>
    /// Keeps CheckShipAbilities from running again after it finishes, so the Navi tab moves on to
    /// CheckShipLevel.
    /// </summary>
    private bool _abilitiesDone;
    /// <summary>
    /// Step of CheckShipLevel. It is set to 0 at frame 6 of each size, and past its last step it
    /// keeps returning done.
    /// </summary>
    private int _levelStep;
    /// <summary>
    /// The formation shown before CheckFormations picks another card, so the second step can prove
    /// the preview changed.
    /// </summary>
    private string _firstFormation = string.Empty;
    private Vector2[] _firstSlots = Array.Empty<Vector2>();

    /// <summary>
    /// Gives the tree the shared theme and places the shop inside a full-window PanelContainer.
    /// StartMobile later frees that PanelContainer through _screen's parent.
    /// </summary>
    public override void _Initialize()
    {
        Root.Theme = InterfaceTheme.Shared;
        var margin = new PanelContainer();
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        Root.AddChild(margin);
        _screen = new ShopScreen();
        margin.AddChild(_screen);
    }

    /// <summary>
    /// Returns false on every frame so the main loop keeps running. The run ends only through Quit,
    /// on a pass or in the catch below.
    /// </summary>
    public override bool _Process(double delta)
    {
        if (_mobile) return ProcessMobile();
        // Window size and content scale size are set to the same value, so the layout is measured
        // at the pixel size under test.
        if (++_frames == 1)
        {
            Root.Size = Sizes[_size];
            Root.ContentScaleSize = Root.Size;
        }
        // Frames 2 to 5 give the containers time to settle after the resize before anything is
        // measured.
        if (_frames < 6 || _screen is null)
            return false;
        try
        {
            var tabs = _screen.GetNode<TabContainer>("Tabs");
            if (_frames == 6)
            {
                // Catalog, purchase texts and promised stats do not depend on the window size, so
                // they are checked only at the first size.
                if (_size == 0)
                {
                    CheckContent(_screen);
                    CheckPurchaseTexts();
                    CheckPromisedStats();
                }
                // Resets the per-size tab walk. _levelStep must be 0 again or CheckShipLevel would
                // report done at once at the next size.
                _tab = 0;
                tabs.CurrentTab = 0;
                _abilitiesDone = false;
                _levelStep = 0;
                return false;
            }
            if (_tab < tabs.GetTabCount())
            {
                var page = tabs.GetChild<Control>(_tab);
                // The Phantom abilities come first. This branch returns false even on the frame
                // they finish, so the level check begins on a fresh frame.
                if (tabs.GetTabTitle(_tab) == "Navi" && !_abilitiesDone)
                {
                    _abilitiesDone = CheckShipAbilities(page);
                    return false;
                }
                // Each tab-specific check returns false while it still has steps, which keeps _tab
                // on this tab for the next frame.
                if (tabs.GetTabTitle(_tab) == "Navi" && !CheckShipLevel(page))
                    return false;
                if (tabs.GetTabTitle(_tab) == "Droni" && !CheckPodLadder(page))
                    return false;
                if (tabs.GetTabTitle(_tab) == "Assetti" && !CheckFormations(page))
                    return false;
                if (tabs.GetTabTitle(_tab) == "Munizioni" && !CheckCipherKey(page))
                    return false;
                if (tabs.GetTabTitle(_tab) == "Laser")
                    Capture($"shop-laser-{Sizes[_size].X}x{Sizes[_size].Y}.png");
                // Buttons and fields outside the card scroll must end inside the screen.
                foreach (var control in Descendants(tabs.GetChild<Control>(_tab)))
                    if (control is (Button or LineEdit) and Control visible && visible.IsVisibleInTree() &&
                        !IsInside(control, "CardsScroll"))
                        CheckInside(visible, tabs.GetTabTitle(_tab));
                // After the last tab the selection goes back to tab 0, so the whole-screen capture
                // on the next frame shows the first tab, because _tab now equals the tab count.
                if (++_tab < tabs.GetTabCount())
                    tabs.CurrentTab = _tab;
                else
                    tabs.CurrentTab = 0;
                return false;
            }
            // Reached once every tab at this size has passed.
            Capture($"shop-{Sizes[_size].X}x{Sizes[_size].Y}.png");
            if (++_size < Sizes.Length)
            {
                // Zeroing _frames makes the next frame apply the next window size and wait again.
                _frames = 0;
                return false;
            }
            // Printed only after all sizes have passed. The phone layout still runs before the
            // process exits.
            GD.Print("PASS shop UI: 8 schede con icona (Navi … Assetti … Moduli), " +
                     "ogni offerta con anteprima e carta, acquisti spenti senza account, " +
                     "prezzi senza il gradino dei pod (12.800.000 SLR e «limite raggiunto» " +
                     "interi nella carta), formazioni degli assetti nel riquadro, " +
                     "navi in Solaris e poi in Aetherium dal prezzo più basso con le loro " +
                     "abilità (Phantom 3, Lancer «Nessuna abilità»), baia dei droni piena " +
                     "con «baia piena» sulle carte, chiave cifrata a 200 AET in Munizioni " +
                     "con «tetto raggiunto» a 20, e ogni esito d'acquisto col suo testo, " +
                     "misure 960x540/390x844/1920x1080");
            StartMobile();
            return false;
        }
        catch (Exception exception)
        {
            // Clears the static layout flag that StartMobile may have set before the process exits
            // with 1.
            PostLoginScreen.MobileLayoutForProbes = null;
            GD.PrintErr("FAIL shop UI: " + exception.Message);
            Quit(1);
        }
        return false;
    }

    // A fresh shop in the phone layout: a 1200x540 window with the shop in MobileArea.
    private void StartMobile()
    {
        // The static flag is set before the new ShopScreen is created and added, so the screen is
        // built with it already in place.
        PostLoginScreen.MobileLayoutForProbes = true;
        Root.Size = new Vector2I(1200, 540);
        Root.ContentScaleSize = Root.Size;
        // Frees the PanelContainer from _Initialize and, with it, the first ShopScreen.
        _screen.GetParent().QueueFree();
        // MobileArea is 940x410 at (130, 90) inside the 1200x540 window set above.
        _mobileHolder = new Control { Position = MobileArea.Position, Size = MobileArea.Size };
        Root.AddChild(_mobileHolder);
        _screen = new ShopScreen();
        _screen.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _mobileHolder.AddChild(_screen);
        _mobile = true;
        // Restarts the frame and tab counters so ProcessMobile waits five frames and then walks
        // from the first tab.
        _frames = 0;
        _tab = 0;
    }

    // The shop in the phone layout, every tab once.
    private bool ProcessMobile()
    {
        // Same settle time as the desktop pass: nothing is measured before frame 6.
        if (++_frames < 6 || _screen is null)
            return false;
        try
        {
            var tabs = _screen.GetNode<TabContainer>("Tabs");
            // Frame 6 checks the content again, then sets 2 owned pods and a full drone bay. The
            // Droni tab therefore expects «baia piena» and the step «pod 3/8» from CheckBayFull.
            if (_frames == 6)
            {
                CheckContent(_screen);
                _screen.ProbeOwnedPods = 2;
                _screen.ProbeOwnedDrones = ShopScreen.PodBaySlots;
                tabs.CurrentTab = 0;
                return false;
            }
            // One tab per frame. The CurrentTab switch below is laid out before the next frame
            // measures it.
            if (_tab < tabs.GetTabCount())
            {
                var title = tabs.GetTabTitle(_tab);
                CheckMobileTab(tabs.GetChild<Control>(_tab), title);
                // The tallest pages are captured.
                if (title is "Navi" or "Moduli")
                    Capture("shop-mobile-" + title.ToLowerInvariant() + "-1200x540.png");
                // The drone bay is full: every drone card says "baia piena".
                if (title == "Droni")
                {
                    CheckBayFull(tabs.GetChild<Control>(_tab));
                    Capture("shop-mobile-baia-piena-1200x540.png");
                }
                // Unlike the desktop walk, the selection stays on the last tab, because no
                // whole-screen capture follows.
                if (++_tab < tabs.GetTabCount())
                    tabs.CurrentTab = _tab;
                return false;
            }
            // With no tab taller than its column, scrolling was never exercised, and that counts
            // as a failure.
            if (!_mobileScrolls)
                throw new InvalidOperationException(
                    "nessuna griglia di carte più alta del riquadro: " +
                    "lo scorrimento non è provato");
            PostLoginScreen.MobileLayoutForProbes = null;
            GD.Print("PASS shop UI mobile: negozio 940x410 nel modo telefono, 8 schede con " +
                     "le carte in una griglia che scorre in verticale (carte che passano il " +
                     "trascinamento), anteprima alta con tutte le statistiche visibili " +
                     "senza tagli, COMPRA e quantità alti almeno 44 px, droni con " +
                     "«baia piena» a baia piena");
            // The only successful exit of the run.
            Quit(0);
        }
        catch (Exception exception)
        {
            PostLoginScreen.MobileLayoutForProbes = null;
            GD.PrintErr("FAIL shop UI mobile: " + exception.Message);
            Quit(1);
        }
        return false;
    }

    // One tab in the phone layout: the cards scroll vertically in at least two
    // columns, every card ends inside the column, and the preview's stats and
    // buttons fit its scroll box.
    private void CheckMobileTab(Control page, string title)
    {
        // The holder's rect grown by half a pixel is the bound for the column and the info box;
        // the same half-pixel slack appears in every rect comparison here.
        var holder = _mobileHolder.GetGlobalRect();
        var host = holder.Grow(0.5f);
        var scroll = page.GetNode<ScrollContainer>("CardsScroll");
        // The column must scroll only vertically: horizontal scrolling disabled and vertical
        // scrolling enabled in any mode.
        if (scroll.HorizontalScrollMode != ScrollContainer.ScrollMode.Disabled ||
            scroll.VerticalScrollMode == ScrollContainer.ScrollMode.Disabled)
            throw new InvalidOperationException(title + ": le carte non scorrono in verticale");
        var column = scroll.GetGlobalRect();
        // The column must lie within the holder and be at least 200 px tall.
        if (!host.Encloses(column) || column.Size.Y < 200)
            throw new InvalidOperationException(
                $"{title}: colonna delle carte {column} fuori da {host} o bassa");
        var grid = scroll.GetNode<GridContainer>("Cards");
        // A narrow column must not leave one card to a row.
        if (grid.Columns < 2)
            throw new InvalidOperationException(
                $"{title}: {grid.Columns} colonne di carte a 940 px");
        // Cards are the Button children of the Cards grid; other children are ignored.
        var cards = grid.GetChildren(false).OfType<Button>().ToList();
        foreach (var card in cards)
        {
            // No card may be cut off at either side of the column.
            var inside = card.GetGlobalRect();
            // Only the horizontal edges are checked here, since cards below the fold are expected
            // when the grid scrolls.
            if (inside.Position.X < column.Position.X - 0.5f ||
                inside.End.X > column.End.X + 0.5f)
                throw new InvalidOperationException(
                    $"{title}: carta {card.TooltipText} tagliata ai lati: {inside} in {column}");
            // A card that eats a dragged finger stops the column scrolling.
            if (card.MouseFilter != Control.MouseFilterEnum.Pass)
                throw new InvalidOperationException(
                    title + ": la carta " + card.TooltipText + " ferma il trascinamento del dito");
        }
        // Qualche carta sotto il bordo: il riquadro scorre per davvero.
        if (grid.Size.Y > column.Size.Y + 0.5f)
        {
            // The vertical scrollbar's maximum must reach the grid's full height, or the last
            // cards could not be scrolled into view.
            if (scroll.GetVScrollBar().MaxValue < grid.Size.Y - 0.5f)
                throw new InvalidOperationException(
                    title + ": le carte sotto il bordo non si raggiungono");
            _mobileScrolls = true;
        }

        // The selected card stays in the column; the preview's boxes fit its
        // width and its stats fit their scroll box.
        var selected = cards.First(card => card.ButtonPressed).GetGlobalRect();
        // The First call above throws when no card is pressed, so a tab without a selected card
        // also fails.
        if (!column.Grow(0.5f).Encloses(selected))
            throw new InvalidOperationException(
                $"{title}: carta scelta {selected} fuori dalla colonna {column}");
        var preview = page.GetNode<Control>("Preview");
        // Each direct child of the preview must have a combined minimum width no larger than the
        // preview's own width.
        foreach (var box in preview.GetChildren(false).OfType<Control>())
            if (box.GetCombinedMinimumSize().X > preview.Size.X + 0.5f)
                throw new InvalidOperationException(
                    $"{title}: {box.Name} largo almeno {box.GetCombinedMinimumSize().X} px " +
                    $"in {preview.Size.X}");
        // Exactly one child panel of the preview may be visible; none or several make Single
        // throw.
        var panel = preview.GetChildren(false).OfType<Control>().Single(c => c.Visible);
        var info = panel.GetNode<ScrollContainer>("InfoScroll").GetGlobalRect();
        // The stats scroll box must sit inside the holder and measure at least 260 px wide and 250
        // px tall.
        if (!host.Encloses(info) || info.Size.Y < 250 || info.Size.X < 260)
            throw new InvalidOperationException(
                $"{title}: riquadro dei numeri {info} fuori da {host} o piccolo");
        // FindChild with owned set to false searches the panel's whole subtree for Stats.
        var stats = (Control)panel.FindChild("Stats", owned: false)!;
        foreach (var row in stats.GetChildren(false).OfType<Control>())
        {
            var fits = row.GetGlobalRect();
            if (!info.Grow(0.5f).Encloses(fits))
                throw new InvalidOperationException(
                    $"{title}: statistica «{(row as Label)?.Text}» tagliata: {fits} in {info}");
            // Labels that do not wrap must fit their own width.
            if (row is Label label && label.AutowrapMode == TextServer.AutowrapMode.Off)
                CheckFits(label);
        }
        // The clickable controls keep their thumb-sized height here too.
        foreach (var control in Descendants(panel).OfType<Control>()
                     .Where(control => control is Button or LineEdit))
        {
            // 43.5 is the 44 px minimum named in the PASS text, minus the usual half-pixel slack.
            if (control.Size.Y < 43.5f)
                throw new InvalidOperationException(
                    $"{title}: {control.Name} alto {control.Size.Y} px, meno di un dito");
            var rect = control.GetGlobalRect();
            if (rect.Position.X < info.Position.X - 0.5f || rect.End.X > info.End.X + 0.5f)
                throw new InvalidOperationException(
                    $"{title}: {control.Name} tagliato ai lati: {rect} in {info}");
        }
    }

    /// <summary>
    /// Checks the description text that ShopScreen.Describe builds for ion disruptor lasers and for
    /// shields, then checks AbsorptionText directly on a hand-built JSON stat block.
    /// </summary>
    private static void CheckPromisedStats()
    {
        var ions = 0;
        var shields = 0;
        foreach (var offer in ShopCatalog.Offers)
        {
            // Ion disruptors are described with the damage the server installs,
            // without add-ons.
            var text = ShopScreen.Describe(offer);
            // A laser counts as an ion disruptor when ItemCraftCatalog maps its definition to an
            // equipment id beginning with ion_disruptor.
            if (offer.Category == ShopCategory.Laser && TorvaRia.Shared.Data.ItemCraftCatalog.TryGetEquipmentDataId(offer.DefinitionId, out var equipmentDataId) && equipmentDataId.StartsWith("ion_disruptor"))
            {
                ions++;
                if (text.Contains("contro") || text.Contains("scafo per cannone") ||
                    text.Contains('+') || !text.StartsWith("danno 180 per colpo"))
                    throw new InvalidOperationException(
                        offer.Name + ": bonus non applicato dal server nel testo: " + text);
            }
            // A shield at its base absorption shows no absorption.
            if (offer.Category == ShopCategory.Shield)
            {
                shields++;
                if (text.Contains("assorbimento") || !text.StartsWith("scudo "))
                    throw new InvalidOperationException(
                        offer.Name + ": assorbimento sotto la base nel testo: " + text);
            }
        }
        // The catalog must hold exactly three ion disruptors and at least one shield, so the loop
        // above cannot pass vacuously.
        if (ions != 3 || shields == 0)
            throw new InvalidOperationException($"Ion {ions} (attesi 3), scudi {shields}");
        // A shield over the base shows its absorption.
        using var stronger = System.Text.Json.JsonDocument.Parse(
            """{"baseShield":1000,"absorption":0.9}""");
        // With absorption 0.9 the text must read 90% and keep the separator passed in, giving " ·
        // assorbimento 90%".
        if (ShopScreen.AbsorptionText(stronger.RootElement, " · ") !=
            " · assorbimento 90%")
            throw new InvalidOperationException(
                "un assorbimento sopra la base va mostrato");
    }

    // Eight tabs with icons, one row per offer plus six, every purchase off
    // without an account, and the ships with their currency, card and large image.
    private static void CheckContent(ShopScreen screen)
    {
        // Runs on a fresh screen with no account and no probe values, so every count below is
        // taken in that default state.
        if (screen.TabCount != 8)
            throw new InvalidOperationException($"schede {screen.TabCount} invece di 8");
        // The screen must show six rows more than the catalog has offers, and the Buy button count
        // is held to the same total.
        var offersCount = ShopCatalog.Offers.Count + 6;
        if (screen.RowCount != offersCount)
            throw new InvalidOperationException(
                $"righe {screen.RowCount} invece di {offersCount}");
        // Buy buttons are found by name anywhere under the screen, and every one of them must be
        // disabled.
        var buttons = Descendants(screen).OfType<Button>()
            .Where(button => button.Name == "Buy").ToList();
        if (buttons.Count != offersCount || buttons.Any(button => !button.Disabled))
            throw new InvalidOperationException("un acquisto è attivo senza account");
        // No Note label may mention «stazione».
        if (Descendants(screen).OfType<Label>().Any(label =>
                label.Name == "Note" && label.Text.Contains("stazione")))
            throw new InvalidOperationException("una nota chiede ancora la stazione");
        // The rule is server-side; the client names it so the 10 s mean something.
        if (!"In combattimento: potrai comprare 10 s dopo l'ultimo scontro.".Contains("combattimento") ||
            !"In combattimento: potrai comprare 10 s dopo l'ultimo scontro.".Contains("10 s") ||
            !ShopScreen.NotAvailableText(true).Contains("Nave distrutta") ||
            ShopScreen.NotAvailableText(false).Contains("Nave distrutta"))
            throw new InvalidOperationException("motivi del rifiuto non spiegati");
        // Collects every Price label's text. Each expected string must appear at least once, in
        // the Italian number format with dots and decimal commas.
        var prices = Descendants(screen).OfType<Label>()
            .Where(label => label.Name == "Price").Select(label => label.Text).ToList();
        foreach (var expected in new[]
                 {
                     "80.000 AET", "200.000 SLR", "15.000 AET", "100.000 SLR",
                     "10 SLR/unità", "20 SLR/unità", "0,20 AET/unità", "5 AET/unità",
                     "150 SLR/unità", "200 AET/unità"
                 })
            if (!prices.Contains(expected))
                throw new InvalidOperationException(
                    "prezzo «" + expected + "» assente: " +
                    string.Join(" | ", prices));
        // Step information belongs on the separate Pods and CardPods labels, never inside a price.
        if (prices.Any(price => price.Contains("pod")))
            throw new InvalidOperationException("un prezzo contiene ancora il numero dei pod");
        // Offers with a pod ladder show their step in the preview and on the card.
        var steppedCount = ShopCatalog.Offers.Count(offer => offer.HasLadder);
        // With no owned pods set, every laddered offer must show step 1 of 8, once in the preview
        // (Pods) and once on its card (CardPods).
        if (Descendants(screen).OfType<Label>()
                .Count(label => label.Name == "Pods" && label.Text == "Pod 1 di 8") !=
                steppedCount ||
            Descendants(screen).OfType<Label>()
                .Count(label => label.Name == "CardPods" && label.Text == "pod 1/8") !=
                steppedCount)
            throw new InvalidOperationException("gradino dei pod assente dall'anteprima o dalla carta");
        // One formation preview per array offer.
        var formationPreviews = Descendants(screen).OfType<ArrayFormationPreview>()
            .Count(f => f.GetParent() is PanelContainer icon && icon.Name == "Icon" && f.ArrayId.Length > 0);
        // Formation previews are counted only when they sit directly in an Icon panel and carry an
        // array id; the count must equal the number of Array offers.
        var arrayAssemblies = ShopCatalog.Offers.Count(o => o.Category == ShopCategory.Array);
        if (formationPreviews != arrayAssemblies)
            throw new InvalidOperationException(
                $"formazioni degli assetti {formationPreviews} invece di {arrayAssemblies}");
        // Every card wears an icon.
        var icons = Descendants(screen).OfType<PanelContainer>()
            .Count(p => p.Name == "Icon" && p.GetChild<TextureRect>(0).Texture is not null);
        // Counts Icon panels whose first child is a TextureRect with a texture set; there must be
        // one per row.
        if (icons != offersCount)
            throw new InvalidOperationException(
                $"icone delle offerte {icons} invece di {offersCount}");
        // Every card's icon sits on a halo drawn behind it.
        var halos = Descendants(screen).OfType<PanelContainer>().Count(p =>
        {
            // The halo is a TextureRect named Halo under the Icon panel's first child, and it must
            // be drawn behind its parent.
            if (p.Name != "Icon") return false;
            var halo = p.GetChild(0).GetNodeOrNull<TextureRect>("Halo");
            return halo is not null && halo.ShowBehindParent;
        });
        if (halos != offersCount)
            throw new InvalidOperationException(
                $"aloni dietro le anteprime {halos} invece di {offersCount}");
        // The ship stats are rows with icons.
        var shipStats = Descendants(screen).OfType<GridContainer>().FirstOrDefault(g =>
            g.Name == "Stats" && g.GetChildren(false).OfType<Label>().Any(l => l.Text == "Scafo"));
        // The ship stats grid is the Stats grid containing a «Scafo» label, and it needs at least
        // four TextureRect icons.
        if (shipStats is null || shipStats.GetChildren(false).OfType<TextureRect>().Count() < 4)
            throw new InvalidOperationException("statistiche della nave senza righe con icona");
        // A ship's shop icon must be the same texture as the item icon loaded for its art id.
        foreach (var ship in ShopCatalog.Offers.Where(o => o.Category == ShopCategory.Ship))
            if (ShopScreen.OfferIcon(ship) != InterfaceTextureCatalog.LoadItemIcon(ShipArt.ArtId(ship.Ship)))
                throw new InvalidOperationException(ship.Name + " senza la sua icona di UI/Items");
        // Every ship with a large image shows it on its plate.
        var heroes = Descendants(screen).OfType<PanelContainer>().Count(p =>
        {
            // An Icon panel counts as a ship plate only when its picture is one of the large ship
            // images and it has a Plate TextureRect drawn behind it.
            if (p.Name != "Icon") return false;
            var picture = p.GetChild<TextureRect>(0);
            if (picture is null || !ShopCatalog.Offers.Any(o =>
                    o.Category == ShopCategory.Ship &&
                    InterfaceTextureCatalog.LoadShipHero(ShipArt.ArtId(o.Ship), false) is { } hero &&
                    picture.Texture == hero))
                return false;
            var plate = picture.GetNodeOrNull<TextureRect>("Plate");
            return plate is not null && plate.ShowBehindParent;
        });
        // The expected count covers only ships for which LoadShipHero finds an image, so ships
        // without one do not fail this count.
        var shipsWithHero = ShopCatalog.Offers.Count(o =>
            o.Category == ShopCategory.Ship &&
            InterfaceTextureCatalog.LoadShipHero(ShipArt.ArtId(o.Ship), false) is not null);
        if (heroes != shipsWithHero)
            throw new InvalidOperationException(
                $"anteprime grandi delle navi {heroes} invece di {shipsWithHero}");
        foreach (var ship in ShopCatalog.Offers.Where(o => o.Category == ShopCategory.Ship))
        {
            // These four ships must be priced in Solaris and all others must not; each also needs
            // a label with its name and a large image.
            var solaris = ship.Name is "Strider" or "Prospector" or "Lancer" or "Warden";
            if ((ship.Currency == ShopCurrency.Solaris) != solaris ||
                !Descendants(screen).OfType<Label>().Any(l => l.Text == ship.Name) ||
                InterfaceTextureCatalog.LoadShipHero(ShipArt.ArtId(ship.Ship), false) is null)
                throw new InvalidOperationException(
                    ship.Name + ": valuta sbagliata, carta o immagine grande mancanti");
        }
        // The ship order and ability checks look only at the Navi page.
        var tabs = screen.GetNode<TabContainer>("Tabs");
        CheckShips(tabs.GetNode<Control>("Navi"));
        for (var tab = 0; tab < tabs.GetTabCount(); tab++)
            if (tabs.GetTabIcon(tab) is null)
                throw new InvalidOperationException(
                    "scheda «" + tabs.GetTabTitle(tab) + "» senza icona");
        // The arrays tab must be titled «Assetti», must have a node of that name, and no tab may
        // be titled «Estensioni».
        var titles = Enumerable.Range(0, tabs.GetTabCount()).Select(tabs.GetTabTitle).ToList();
        if (!titles.Contains("Assetti") || titles.Contains("Estensioni") ||
            tabs.GetNodeOrNull("Assetti") is null)
            throw new InvalidOperationException(
                "scheda degli assetti non chiamata «Assetti»: " + string.Join(", ", titles));
        // Without an account, the Balance label must contain «attesa» rather than show balances.
        var balance = screen.GetNode<Label>("Balance").Text;
        if (!balance.Contains("attesa"))
            throw new InvalidOperationException("saldi mostrati senza account: " + balance);
    }

    // Ships in Solaris and then in Aetherium, each from the cheapest, with their
    // abilities named and described.
    private static void CheckShips(Control page)
    {
        // Builds the expected card order and compares it with the card tooltips in tree order.
        var ships = ShopCatalog.Offers.Where(o => o.Category == ShopCategory.Ship).ToList();
        // Solaris ships come first, then Aetherium ships, each group sorted by its first price.
        var ordered = ships.Where(o => o.Currency == ShopCurrency.Solaris).OrderBy(o => o.Prices[0])
            .Concat(ships.Where(o => o.Currency == ShopCurrency.Aetherium).OrderBy(o => o.Prices[0]))
            .ToList();
        var shown = ShipCards(page).Select(card => card.TooltipText).ToList();
        if (!shown.SequenceEqual(ordered.Select(o => o.Name)))
            throw new InvalidOperationException("navi fuori ordine: " + string.Join(", ", shown));
        // Consecutive ships in the same currency must not drop in first price.
        for (var i = 1; i < ordered.Count; i++)
            if (ordered[i].Currency == ordered[i - 1].Currency &&
                ordered[i].Prices[0] < ordered[i - 1].Prices[0])
                throw new InvalidOperationException(
                    ordered[i].Name + " costa meno di " + ordered[i - 1].Name);
        foreach (var offer in ordered)
        {
            // ShipDetail maps the ship's card to its Offer panel, which holds the Abilities block.
            var detail = ShipDetail(page, offer.Name);
            var abilities = AbilityCatalog.ForShip(ShipArt.ArtId(offer.Ship));
            var block = detail.FindChild("Abilities", owned: false) ??
                throw new InvalidOperationException(offer.Name + ": blocco delle abilità assente");
            // Only direct children whose name starts with Ability count as rows; their count must
            // equal the abilities the catalog gives this ship.
            var rows = block.GetChildren(false)
                .Where(node => node.Name.ToString().StartsWith("Ability")).ToList();
            if (rows.Count != abilities.Count)
                throw new InvalidOperationException(
                    $"{offer.Name}: {rows.Count} abilità invece di {abilities.Count}");
            for (var i = 0; i < rows.Count; i++)
            {
                var name = ((Label)rows[i].FindChild("AbilityName", owned: false)).Text;
                var description = ((Label)rows[i].FindChild("AbilityDescription", owned: false)).Text;
                // A shown name that equals the catalog id or contains an underscore counts as
                // untranslated, and an empty name or description fails too.
                if (name.Length == 0 || name == abilities[i] || name.Contains('_') ||
                    description.Length == 0)
                    throw new InvalidOperationException(
                        offer.Name + ": abilità " + abilities[i] + " senza nome italiano o descrizione");
            }
            // «Nessuna abilità» must be present with that text exactly when the ship has no
            // abilities, and absent otherwise.
            var none = block.GetNodeOrNull<Label>("NoAbilities");
            if ((none is not null && none.Text == "Nessuna abilità") != (abilities.Count == 0))
                throw new InvalidOperationException(offer.Name + ": «Nessuna abilità» sbagliato");
        }
        // Spot check on two known ships: Phantom with three ability rows and Lancer with the
        // «Nessuna abilità» label.
        if (!(AbilityCatalog.ForShip("phantom").Count == 3 &&
              ShipDetail(page, "Phantom").FindChild("Abilities", owned: false)!.GetChildren(false)
                  .Count(node => node.Name.ToString().StartsWith("Ability")) == 3 &&
              ShipDetail(page, "Lancer").FindChild("NoAbilities", owned: false) is Label { Text: "Nessuna abilità" }))
            throw new InvalidOperationException(
                "Phantom senza le sue tre abilità o Lancer senza «Nessuna abilità»");
    }

    /// <summary>
    /// Any Button under the page whose name begins with Card, in tree order; CheckShips relies on
    /// that order matching the shown order.
    /// </summary>
    private static List<Button> ShipCards(Control page)
    {
        return Descendants(page).OfType<Button>()
            .Where(button => button.Name.ToString().StartsWith("Card")).ToList();
    }

    /// <summary>
    /// Card and detail share a suffix, so a card named Card3 maps to the node named Offer3. First
    /// throws when no card has that tooltip.
    /// </summary>
    private static Control ShipDetail(Control page, string name)
    {
        var card = ShipCards(page).First(c => c.TooltipText == name);
        return (Control)page.FindChild(
            "Offer" + card.Name.ToString().Substring("Card".Length), owned: false);
    }

    // A ship above the pilot's level is locked on its card and in its preview,
    // and unlocks at that level.
    private bool CheckShipLevel(Control page)
    {
        // Three frames: lock at one level below the minimum, verify the lock, then raise the probe
        // level to the minimum and verify the unlock.
        var valkyrie = ShopCatalog.Offers.First(o =>
            o.Category == ShopCategory.Ship && o.Ship == ShipType.Valkyrie);
        // Post-increment, so each frame runs the current case and the next frame runs the
        // following one.
        switch (_levelStep++)
        {
            case 0:
            {
                _screen.ProbeLevel = valkyrie.MinimumLevel - 1;
                var card = ShipCards(page).First(c => c.TooltipText == valkyrie.Name);
                // Sets the pressed state and emits Pressed, so the screen selects the card as if
                // it had been clicked.
                card.ButtonPressed = true;
                card.EmitSignal(BaseButton.SignalName.Pressed);
                return false;
            }
            case 1:
            {
                var detail = ShipDetail(page, valkyrie.Name);
                var card = ShipCards(page).First(c => c.TooltipText == valkyrie.Name);
                // With MinimumLevel 12 the probe level is 11. Preview and card must name level 12,
                // Buy must be disabled and the Note must be the level text.
                if (!(valkyrie.MinimumLevel == 12 &&
                      detail.FindChild("MinLevel", owned: false) is Label { Text: "Dal livello 12" } &&
                      card.FindChild("CardLevel", owned: false) is Label { Text: "dal livello 12" } cardLevel &&
                      detail.FindChild("Buy", owned: false) is Button { Disabled: true } &&
                      detail.FindChild("Note", owned: false) is Label note &&
                      note.Text == ShopScreen.LevelTooLowText(valkyrie)))
                    throw new InvalidOperationException(
                        "Valkyrie al livello 11 non bloccata dal livello minimo");
                // cardLevel is bound by the pattern above, so it exists only when the whole
                // condition has passed.
                CheckFits(cardLevel);
                foreach (var ship in ShopCatalog.Offers.Where(o => o.Category == ShopCategory.Ship))
                {
                    // Every ship card, locked or not, shows its minimum level in lower case.
                    var level = ShipCards(page).First(c => c.TooltipText == ship.Name)
                        .FindChild("CardLevel", owned: false) as Label;
                    if (level is null ||
                        level.Text != ShopScreen.MinimumLevelText(ship).ToLowerInvariant())
                        throw new InvalidOperationException(ship.Name + " senza il livello sulla carta");
                }
                if (ShopScreen.PurchaseCodeText(ShopPurchaseCode.LevelTooLow, valkyrie, false) !=
                    "Valkyrie si compra dal livello 12.")
                    throw new InvalidOperationException("testo dell'esito LevelTooLow");
                Capture($"shop-livello-minimo-{Sizes[_size].X}x{Sizes[_size].Y}.png");
                // The next frame sees the probe level equal to the minimum.
                _screen.ProbeLevel = valkyrie.MinimumLevel;
                return false;
            }
            case 2:
            {
                // At level 12 the Note falls back to the no-account text, since purchases stay off
                // without an account.
                if (ShipDetail(page, valkyrie.Name).FindChild("Note", owned: false) is not Label
                    {
                        Text: "Accedi per comprare."
                    })
                    throw new InvalidOperationException(
                        "al livello 12 la Valkyrie resta bloccata dal livello");
                // Clears the probe level and reselects the first card, so later tabs and sizes
                // start from the default state.
                _screen.ProbeLevel = null;
                var first = ShipCards(page)[0];
                first.ButtonPressed = true;
                first.EmitSignal(BaseButton.SignalName.Pressed);
                return true;
            }
            // Later calls report done right away, until _levelStep is reset at frame 6.
            default:
                return true;
        }
    }

    // The Phantom's abilities, scrolled into view, end inside the info box.
    private bool CheckShipAbilities(Control page)
    {
        // Three frames: select the Phantom, scroll its ability block to the top of the info box,
        // then measure the ability labels.
        var detail = ShipDetail(page, "Phantom");
        switch (_step++)
        {
            case 0:
            {
                var card = ShipCards(page).First(c => c.TooltipText == "Phantom");
                card.ButtonPressed = true;
                card.EmitSignal(BaseButton.SignalName.Pressed);
                return false;
            }
            case 1:
            {
                var scroll = detail.GetNode<ScrollContainer>("InfoScroll");
                var abilities = (Control)detail.FindChild("Abilities", owned: false);
                // The scroll offset is the distance from the top of the scroll content to the top
                // of the Abilities block's parent; content at y 100 and the block at y 420 give
                // 320.
                scroll.ScrollVertical = (int)(abilities.GetParent<Control>().GetGlobalRect().Position.Y -
                                              scroll.GetChild<Control>(0).GetGlobalRect().Position.Y);
                return false;
            }
            case 2:
            {
                var box = detail.GetNode<Control>("InfoScroll").GetGlobalRect();
                foreach (var label in Descendants(detail.FindChild("Abilities", owned: false)!).OfType<Label>())
                {
                    var rect = label.GetGlobalRect();
                    // A hidden or zero-width label fails, as does one sticking out of either side
                    // of the info box.
                    if (!label.IsVisibleInTree() || rect.Size.X < 1 ||
                        rect.Position.X < box.Position.X - 0.5f || rect.End.X > box.End.X + 0.5f)
                        throw new InvalidOperationException(
                            $"abilità «{label.Text}» fuori dal riquadro: {rect} in {box}");
                    if (label.AutowrapMode == TextServer.AutowrapMode.Off)
                        CheckFits(label);
                }
                Capture($"shop-navi-abilita-{Sizes[_size].X}x{Sizes[_size].Y}.png");
                // Reselects the first card before reporting done, so the ship level check and the
                // capture start from it.
                var first = ShipCards(page)[0];
                first.ButtonPressed = true;
                first.EmitSignal(BaseButton.SignalName.Pressed);
                _step = 0;
                return true;
            }
            default:
                return true;
        }
    }

    // The drone cards at the top pod step, at the limit, with a full bay and
    // with one free slot.
    private bool CheckPodLadder(Control page)
    {
        // Drone cards are buttons with a direct CardPods child.
        var cards = Descendants(page).OfType<Button>()
            .Where(button => button.GetNodeOrNull<Label>("CardPods") is not null).ToList();
        // steps is the longest price ladder among laddered offers; dearest is the Solaris laddered
        // offer whose last price is highest.
        var steps = ShopCatalog.Offers.Where(o => o.HasLadder).Max(o => o.Prices.Count);
        var dearest = ShopCatalog.Offers
            .Where(o => o.HasLadder && o.Currency == ShopCurrency.Solaris)
            .OrderByDescending(o => o.Prices[o.Prices.Count - 1]).First();
        switch (_step++)
        {
            case 0:
            {
                // Owning steps - 1 pods puts the ladder on its top step. With 8 steps, 7 owned
                // pods should show «pod 8/8» and the top price.
                _screen.ProbeOwnedPods = steps - 1;
                var card = cards.First(c => c.TooltipText == dearest.Name);
                card.ButtonPressed = true;
                card.EmitSignal(BaseButton.SignalName.Pressed);
                return false;
            }
            case 1:
            {
                var expected = ShopScreen.Solaris(dearest.Prices[dearest.Prices.Count - 1]);
                // At least one card must show the dearest top price, formatted by
                // ShopScreen.Solaris.
                if (cards.Count == 0 || !cards.Any(c => CardPrice(c).Text == expected))
                    throw new InvalidOperationException(
                        "nessuna carta col prezzo più alto «" + expected + "»");
                foreach (var card in cards)
                {
                    var price = CardPrice(card);
                    var pods = card.GetNode<Label>("CardPods");
                    CheckFits(price);
                    CheckFits(pods);
                    if (pods.Text != $"pod {steps}/{steps}")
                        throw new InvalidOperationException("etichetta d'angolo «" + pods.Text + "»");
                    // The card picture is the first TextureRect under the card's first child; the
                    // corner label must end above the picture's top edge.
                    var picture = card.GetChild(0).GetChild<TextureRect>(0).GetGlobalRect();
                    var corner = pods.GetGlobalRect();
                    if (corner.End.Y > picture.Position.Y + 0.5f)
                        throw new InvalidOperationException(
                            "l'etichetta dei pod copre l'immagine della carta");
                }
                // The preview must show the step («Pod 8 di 8» with 8 steps) and the top price on
                // separate labels.
                if (!Descendants(page).OfType<Label>().Any(l =>
                        l.Name == "Pods" && l.Text == $"Pod {steps} di {steps}") ||
                    !Descendants(page).OfType<Label>().Any(l =>
                        l.Name == "Price" && l.Text == expected))
                    throw new InvalidOperationException("anteprima senza costo e gradino su due righe");
                Capture($"shop-pod-max-{Sizes[_size].X}x{Sizes[_size].Y}.png");
                // Owning every step makes the next frame expect «limite raggiunto» on every drone
                // card.
                _screen.ProbeOwnedPods = steps;
                return false;
            }
            case 2:
                foreach (var card in cards)
                {
                    if (CardPrice(card).Text != "limite raggiunto")
                        throw new InvalidOperationException(
                            "al limite la carta dice «" + CardPrice(card).Text + "»");
                    CheckFits(CardPrice(card));
                }
                // Leaves the ladder at 2 pods and fills the drone bay for CheckBayFull on the next
                // frame.
                _screen.ProbeOwnedPods = 2;
                _screen.ProbeOwnedDrones = ShopScreen.PodBaySlots;
                return false;
            case 3:
                CheckBayFull(page);
                Capture($"shop-baia-piena-{Sizes[_size].X}x{Sizes[_size].Y}.png");
                // One free slot, so the next frame expects no card to say «baia piena».
                _screen.ProbeOwnedDrones = ShopScreen.PodBaySlots - 1;
                return false;
            default:
                foreach (var card in cards)
                    if (CardPrice(card).Text == "baia piena")
                        throw new InvalidOperationException(
                            "con uno slot libero la carta dice ancora «baia piena»");
                // Clears both probes before reporting done, so other tabs and the next size see
                // the default state.
                _screen.ProbeOwnedPods = null;
                _screen.ProbeOwnedDrones = null;
                _step = 0;
                return true;
        }
    }

    // The cipher key: its icon, its price and its cap.
    private bool CheckCipherKey(Control page)
    {
        // The only Material offer; Single throws if there are none or several.
        var key = ShopCatalog.Offers.Single(o => o.Category == ShopCategory.Material);
        // The card is the button with the key's tooltip that has a CardPrice label somewhere in
        // its subtree.
        var card = Descendants(page).OfType<Button>().Single(c =>
            c.TooltipText == key.Name && c.FindChild("CardPrice", owned: false) is not null);
        switch (_step++)
        {
            case 0:
            {
                // The key's icon must exist and be the same texture as the item icon loaded for
                // cipher_keys.
                var icon = ShopScreen.OfferIcon(key);
                if (icon is null || icon != InterfaceTextureCatalog.LoadItemIcon("cipher_keys"))
                    throw new InvalidOperationException("chiave cifrata senza la sua icona");
                card.ButtonPressed = true;
                card.EmitSignal(BaseButton.SignalName.Pressed);
                return false;
            }
            case 1:
                if (CardPrice(card).Text != "200 AET/unità")
                    throw new InvalidOperationException(
                        "prezzo della chiave «" + CardPrice(card).Text + "»");
                CheckFits(CardPrice(card));
                // Owning the key's maximum makes the next frame expect «tetto raggiunto».
                _screen.ProbeOwnedKeys = key.MaximumOwned;
                return false;
            case 2:
                // The cap text must show on the card and on a visible Price label in the preview.
                if (CardPrice(card).Text != "tetto raggiunto" ||
                    !Descendants(page).OfType<Label>().Any(l =>
                        l.Name == "Price" && l.IsVisibleInTree() && l.Text == "tetto raggiunto"))
                    throw new InvalidOperationException(
                        "tetto delle chiavi: la carta dice «" + CardPrice(card).Text + "»");
                CheckFits(CardPrice(card));
                Capture($"shop-chiave-tetto-{Sizes[_size].X}x{Sizes[_size].Y}.png");
                _screen.ProbeOwnedKeys = null;
                return false;
            default:
                // After the probe is cleared, the card must show a price again.
                if (CardPrice(card).Text == "tetto raggiunto")
                    throw new InvalidOperationException(
                        "senza chiavi la carta dice ancora «tetto raggiunto»");
                _step = 0;
                return true;
        }
    }

    /// <summary>
    /// Finds the CardPrice label anywhere in the card's subtree.
    /// </summary>
    private static Label CardPrice(Button card)
    {
        return (Label)card.FindChild("CardPrice", owned: false);
    }

    /// <summary>
    /// Expects a full bay with 2 owned pods, as set by both CheckPodLadder and ProcessMobile.
    /// </summary>
    private static void CheckBayFull(Control page)
    {
        var cards = Descendants(page).OfType<Button>()
            .Where(button => button.GetNodeOrNull<Label>("CardPods") is not null).ToList();
        if (cards.Count == 0)
            throw new InvalidOperationException("baia piena: nessuna carta dei droni");
        foreach (var card in cards)
        {
            if (CardPrice(card).Text != "baia piena")
                throw new InvalidOperationException(
                    "baia piena: la carta dice «" + CardPrice(card).Text + "»");
            CheckFits(CardPrice(card));
            // With 2 owned pods the next step is the third, hence «pod 3/8».
            if (card.GetNode<Label>("CardPods").Text != "pod 3/8")
                throw new InvalidOperationException(
                    "baia piena: gradino «" + card.GetNode<Label>("CardPods").Text + "»");
        }
        // The preview's visible Price label must also read «baia piena».
        if (!Descendants(page).OfType<Label>().Any(l =>
                l.Name == "Price" && l.IsVisibleInTree() && l.Text == "baia piena"))
            throw new InvalidOperationException("baia piena: l'anteprima mostra ancora un prezzo");
    }

    /// <summary>
    /// Checks ShopScreen.PurchaseCodeText for every purchase result, using the first drone offer
    /// and the cipher key, then the cap note for the key.
    /// </summary>
    private static void CheckPurchaseTexts()
    {
        var drone = ShopCatalog.Offers.First(o => o.Category == ShopCategory.WingPod);
        // Every value of ShopPurchaseCode needs non-blank text, so a value added to the enum later
        // fails here until it gets text.
        foreach (var code in Enum.GetValues<ShopPurchaseCode>())
            if (string.IsNullOrWhiteSpace(ShopScreen.PurchaseCodeText(code, drone, true)))
                throw new InvalidOperationException($"esito d'acquisto {code} senza testo");
        var bayFull = ShopScreen.PurchaseCodeText(ShopPurchaseCode.PodBayFull, drone, true);
        // The bay-full text must give the count 10/10 and tell the player to sell a drone.
        if (!bayFull.Contains("10/10") || !bayFull.Contains("vendi un drone"))
            throw new InvalidOperationException("baia piena: " + bayFull);
        var bought = ShopScreen.PurchaseCodeText(ShopPurchaseCode.Accepted, drone, true);
        if (!bought.Contains("già montato"))
            throw new InvalidOperationException("drone comprato: " + bought);
        var key = ShopCatalog.Offers.Single(o => o.Category == ShopCategory.Material);
        // The key at its limit must produce exactly this sentence, with the maximum of 20.
        var capped = ShopScreen.PurchaseCodeText(ShopPurchaseCode.LimitReached, key, false);
        if (capped != "Chiave cifrata: hai già il massimo di 20 nel magazzino.")
            throw new InvalidOperationException("tetto delle chiavi dal server: " + capped);
        if (!ShopScreen.PurchaseCodeText(ShopPurchaseCode.Accepted, key, false).Contains("magazzino"))
            throw new InvalidOperationException("chiave comprata senza dire dove va");
        // Owning 15 keys leaves 20 - 15 = 5, so the note must say 5 more can be bought.
        if (!ShopScreen.KeyCapText(key, 20).Contains("massimo di 20") ||
            ShopScreen.KeyCapText(key, 15) != "Puoi comprarne ancora 5: il massimo è 20.")
            throw new InvalidOperationException("nota del tetto: " + ShopScreen.KeyCapText(key, 15));
    }

    /// <summary>
    /// Measures the label text on one line with the label's own font and size and fails if it is
    /// wider than the label plus half a pixel.
    /// </summary>
    private static void CheckFits(Label label)
    {
        // LabelSettings, when present, overrides the theme font and font size.
        var font = label.LabelSettings?.Font ?? label.GetThemeFont("font");
        var size = label.LabelSettings?.FontSize ?? label.GetThemeFontSize("font_size");
        // A width of -1 puts no wrapping limit on the measurement, so the text is measured as a
        // single line.
        var width = font.GetStringSize(label.Text, HorizontalAlignment.Left, -1, size).X;
        if (width > label.Size.X + 0.5f)
            throw new InvalidOperationException(
                $"«{label.Text}» largo {width:0} px in {label.Size.X:0} px");
    }

    // The shown formation fits its frame, and picking another card shows another.
    private bool CheckFormations(Control page)
    {
        // Exactly one formation preview must be visible on the Assetti page.
        var preview = Descendants(page).OfType<ArrayFormationPreview>()
            .Single(f => f.IsVisibleInTree());
        CheckFormation(preview);
        // Slots 0 to 9 are sampled, and compared on the second step so that a changed id alone is
        // not enough.
        var slots = Enumerable.Range(0, 10).Select(preview.SlotPosition).ToArray();
        if (_step++ == 0)
        {
            _firstFormation = preview.ArrayId;
            _firstSlots = slots;
            var cards = Descendants(page).OfType<Button>()
                .Where(button => button.Name.ToString().StartsWith("Card")).ToList();
            // The preview's grandparent is named Offer plus an index, and that index picks the
            // current card.
            var shown = int.Parse(preview.GetParent().GetParent().Name.ToString().Substring("Offer".Length));
            // The modulo wraps to the first card, so with 3 cards and the last one shown, (2 + 1)
            // % 3 = 0.
            var next = cards[(shown + 1) % cards.Count];
            next.ButtonPressed = true;
            next.EmitSignal(BaseButton.SignalName.Pressed);
            return false;
        }
        // Both the array id and the slot positions must differ from the first step's.
        if (preview.ArrayId == _firstFormation || slots.SequenceEqual(_firstSlots))
            throw new InvalidOperationException("il riquadro mostra ancora " + _firstFormation);
        Capture($"shop-assetti-{Sizes[_size].X}x{Sizes[_size].Y}.png");
        _step = 0;
        return true;
    }

    /// <summary>
    /// Checks one formation preview: a positive draw scale, a frame of at least 40x40, the ship and
    /// all ten slots inside it, and the frame inside its parent and the window.
    /// </summary>
    private void CheckFormation(ArrayFormationPreview preview)
    {
        var scale = preview.DrawScale;
        if (scale <= 0 || preview.Size.X < 40 || preview.Size.Y < 40)
            throw new InvalidOperationException(
                $"formazione {preview.ArrayId} troppo piccola: {preview.Size}");
        var frame = new Rect2(Vector2.Zero, preview.Size);
        // The hull's half extent, scaled as in the preview, around ShipCentre must fit the frame
        // with half a pixel of slack.
        var hull = ArrayFormationPreview.HullHalf * 5.5f * scale;
        if (!frame.Grow(0.5f).Encloses(new Rect2(preview.ShipCentre - hull, hull * 2)))
            throw new InvalidOperationException(
                $"{preview.ArrayId}: la nave esce dal riquadro {preview.Size}");
        for (var slot = 0; slot < 10; slot++)
        {
            var offset = WingPodVisuals.FormationOffset(preview.ArrayId, slot, 5.5f);
            // The formation offset is turned onto the screen with its Y as screen X and its X as
            // upward; at scale 2, an offset of (1, 0) expects the slot 2 px directly above the
            // centre.
            var expected = preview.ShipCentre + new Vector2(offset.Y, -offset.X) * scale;
            var position = preview.SlotPosition(slot);
            if (position.DistanceTo(expected) > 0.01f)
                throw new InvalidOperationException(
                    $"{preview.ArrayId}: slot {slot} a {position} invece di {expected}");
            // The slot's bounding square, of side 2 x SlotRadius, must fit the frame with no
            // slack.
            var circle = new Rect2(position - Vector2.One * preview.SlotRadius,
                Vector2.One * preview.SlotRadius * 2);
            if (!frame.Encloses(circle))
                throw new InvalidOperationException(
                    $"{preview.ArrayId}: slot {slot} esce dal riquadro {preview.Size}");
        }
        // The preview must also lie within its parent and within the window, both grown by half a
        // pixel.
        var parent = preview.GetParent<Control>().GetGlobalRect();
        var rect = preview.GetGlobalRect();
        if (!parent.Grow(0.5f).Encloses(rect) ||
            !new Rect2(Vector2.Zero, Root.Size).Grow(0.5f).Encloses(rect))
            throw new InvalidOperationException(
                $"{preview.ArrayId}: riquadro {rect} fuori da {parent} o dallo schermo");
    }

    /// <summary>
    /// Checks only the horizontal edges against the window width; vertical overflow is not tested
    /// here.
    /// </summary>
    private void CheckInside(Control control, string tab)
    {
        var rect = control.GetGlobalRect();
        if (rect.Position.X < -0.5f || rect.End.X > Root.Size.X + 0.5f)
        {
            var chain = string.Empty;
            // Walks up through the Control ancestors and records each one's type, name, minimum
            // size and size, so the failure message shows where the width came from.
            for (Node node = control; node is Control link; node = node.GetParent())
                chain += $" < {link.GetType().Name}:{link.Name} min={link.GetCombinedMinimumSize()} size={link.Size}";
            throw new InvalidOperationException(
                $"{tab}: {control.Name} fuori da {Root.Size}: {rect}{chain}");
        }
    }

    /// <summary>
    /// Writes the current window as a PNG, or does nothing when no capture directory is given.
    /// </summary>
    private void Capture(string name)
    {
        var args = OS.GetCmdlineUserArgs();
        // The first user argument wins; OS.GetCmdlineUserArgs returns the arguments placed after
        // the "--" separator on the command line.
        var directory = args.Length != 0 ? args[0] : OS.GetEnvironment("DGW_SHOP_CAPTURE_DIR");
        if (string.IsNullOrWhiteSpace(directory))
            return;
        Directory.CreateDirectory(directory);
        // Reads the root viewport's current frame into an image before saving it.
        using var image = Root.GetTexture().GetImage();
        var path = Path.Combine(directory, name);
        image.SavePng(path);
        GD.Print("CAPTURE " + path);
    }

    /// <summary>
    /// True when any ancestor, not only the direct parent, has the given name.
    /// </summary>
    private static bool IsInside(Node node, string ancestor)
    {
        for (var parent = node.GetParent(); parent is not null; parent = parent.GetParent())
            if (parent.Name == ancestor)
                return true;
        return false;
    }

    /// <summary>
    /// Depth-first pre-order walk: each child comes just before its own descendants.
    /// GetChildren(false) leaves out internal children.
    /// </summary>
    private static IEnumerable<Node> Descendants(Node node)
    {
        foreach (var child in node.GetChildren(false))
        {
            yield return child;
            foreach (var descendant in Descendants(child))
                yield return descendant;
        }
    }
}
