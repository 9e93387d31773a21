/*
 * Builds a two-bench lab screen, with recipe cards for synthesis on one bench and, on the other, a
 * module picker plus an upgrade card. The constructor lays out the fixed containers once. Render
 * is then called with a full data snapshot and rebuilds the recipes, the module tiles and the
 * upgrade card only when a key built from that snapshot changes. The view never performs synthesis
 * or upgrades itself: button presses only raise SynthesizeRequested, ModuleSelected or
 * UpgradeRequested with an id, and the caller is expected to answer with a new Render. Mobile
 * layout is read both when the benches are built and again whenever a card is drawn.
 */
using System;
using System.Globalization;
using System.Linq;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Il Laboratorio a due banchi: la sintesi (le ricette) e il potenziamento di un modulo scelto dall'hangar.
/// Su mobile i banchi stanno affiancati, ciascuno con il suo scorrimento.
/// </summary>
internal sealed partial class TechLabView : VBoxContainer
{
    /// <summary>
    /// Used for every number shown as text; with "N0" it groups thousands Italian-style, so 12345
    /// prints as "12.345".
    /// </summary>
    private static readonly CultureInfo Italian = CultureInfo.GetCultureInfo("it-IT");

    private readonly HFlowContainer _recipes;
    private readonly Label _synthesisOutcome;
    private readonly HFlowContainer _modules;
    private readonly Label _noModules;
    private readonly VBoxContainer _upgradeCard;
    private readonly Label _upgradeOutcome;
    /// <summary>
    /// The key that Render builds always contains '#' separators, so it can never equal this
    /// initial empty value, and the first Render always draws.
    /// </summary>
    private string _shownKey = string.Empty;

    /// <summary>
    /// An expression-bodied property, so it is read again on each access rather than captured once.
    /// </summary>
    private static bool Mobile => PostLoginScreen.IsMobileLayout;

    public TechLabView()
    {
        Name = "TechLab";
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddThemeConstantOverride("separation", 10);

        // Both benches default to the view itself; on mobile they are redirected to the two scroll
        // columns, so the AddChild calls below need no further branching.
        Container craft = this;
        Container upgrade = this;
        if (Mobile)
        {
            // I banchi affiancati, proporzionati: la sintesi tre parti, il potenziamento due.
            SizeFlagsVertical = SizeFlags.ExpandFill;
            HBoxContainer benches = new() { Name = "Benches", SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
            benches.AddThemeConstantOverride("separation", 12);
            AddChild(benches);
            // Both columns expand, and stretch ratios 3 and 2 split the width 3:2, roughly 60% for
            // synthesis and 40% for upgrades.
            craft = BenchColumn(benches, "SynthesisColumn", 3f);
            upgrade = BenchColumn(benches, "UpgradeColumn", 2f);
        }

        craft.AddChild(Section("BANCO DI SINTESI", Mobile
            ? "Materiali dal magazzino, prodotto al livello 1; Valkyrie e Oracle uno per tipo."
            : "Materiali dal magazzino; il prodotto arriva al livello 1, la nave nuova nell'hangar, il drone già montato nella baia; Valkyrie e Oracle uno per tipo."));
        _recipes = new HFlowContainer { Name = "Recipes" };
        _recipes.AddThemeConstantOverride("h_separation", 10);
        _recipes.AddThemeConstantOverride("v_separation", 10);
        craft.AddChild(_recipes);
        // Outcome labels start hidden and are shown only once Render passes non-empty text.
        _synthesisOutcome = Outcome("SynthesisOutcome");
        craft.AddChild(_synthesisOutcome);

        upgrade.AddChild(Section("BANCO DI POTENZIAMENTO", Mobile
            ? "Ogni passo sale di un livello fino al tetto."
            : "Scegli un modulo: ogni passo sale di un livello fino al tetto dell'oggetto."));
        HFlowContainer upgradeRow = new HFlowContainer { Name = "Upgrade" };
        upgradeRow.AddThemeConstantOverride("h_separation", 14);
        upgradeRow.AddThemeConstantOverride("v_separation", 10);
        upgrade.AddChild(upgradeRow);

        // The picker and the upgrade card have minimum widths of 260 and 280, so on narrow rows
        // the HFlowContainer wraps the card below the picker.
        VBoxContainer picker = new() { Name = "ModulePicker", CustomMinimumSize = new Vector2(260, 0) };
        upgradeRow.AddChild(picker);
        _modules = new HFlowContainer { Name = "Modules" };
        _modules.AddThemeConstantOverride("h_separation", 6);
        _modules.AddThemeConstantOverride("v_separation", 6);
        picker.AddChild(_modules);
        _noModules = new Label
        {
            Name = "NoModules",
            Text = "Nessun modulo potenziabile in magazzino o sulle navi.",
            ThemeTypeVariation = "SecondaryLabel",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        picker.AddChild(_noModules);

        _upgradeCard = new VBoxContainer { Name = "UpgradeCard", CustomMinimumSize = new Vector2(280, 0) };
        _upgradeCard.AddThemeConstantOverride("separation", 6);
        PanelContainer upgradePanel = Card("UpgradePanel");
        upgradePanel.AddChild(_upgradeCard);
        TouchScroll.Pass(upgradePanel);
        upgradeRow.AddChild(upgradePanel);
        if (Mobile)
        {
            // Le due colonne condividono la larghezza del banco.
            picker.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            upgradePanel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        }
        _upgradeOutcome = Outcome("UpgradeOutcome");
        upgrade.AddChild(_upgradeOutcome);
    }

    /// <summary>Un banco con il suo scorrimento verticale.</summary>
    private static VBoxContainer BenchColumn(HBoxContainer benches, string name, float ratio)
    {
        // Nessuno scorrimento orizzontale: la colonna corre alla larghezza del banco.
        ScrollContainer scroll = new ScrollContainer { Name = name, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsStretchRatio = ratio };
        benches.AddChild(scroll);
        VBoxContainer column = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(column);
        return column;
    }

    public event Action<int>? SynthesizeRequested;
    public event Action<long>? ModuleSelected;
    public event Action<long>? UpgradeRequested;

    /// <summary>Ridisegna solo se cambia qualcosa di mostrato.</summary>
    public void Render(
        System.Collections.Generic.IReadOnlyList<TechLabRecipe> recipes,
        bool canSynthesize,
        string synthesisOutcome,
        System.Collections.Generic.IReadOnlyList<TechLabModule> modules,
        TechLabUpgrade? upgrade,
        bool canUpgrade,
        string upgradeOutcome)
    {
        // The key holds recipe ids, owned counts and block text, the synthesis flag and outcome,
        // each module's id, level and equipped state, and the upgrade's module, level, pod
        // experience, owned/needed pairs, flag and outcome. Any other field, such as names, icons,
        // ceilings, a recipe's needed amounts or AtCeiling, does not trigger a redraw by itself.
        // With no upgrade the segment reads "#::" followed by an empty list.
        string key = string.Join("|", recipes.Select(r => $"{r.Id}:{string.Join(",", r.Needs.Select(n => n.Owned))}:{r.Blocked}"))
            + $"#{canSynthesize}#{synthesisOutcome}#"
            + string.Join("|", modules.Select(m => $"{m.ModuleId}:{m.Level}:{m.Equipped}"))
            + $"#{upgrade?.Module.ModuleId}:{upgrade?.Module.Level}:{upgrade?.PodExperience}:"
            + string.Join(",", upgrade?.Needs.Select(n => $"{n.Owned}/{n.Needed}") ?? Array.Empty<string>())
            + $"#{canUpgrade}#{upgradeOutcome}";
        // An unchanged key keeps the existing nodes, and with them their button handlers and hover
        // state.
        if (key == _shownKey)
        {
            return;
        }

        _shownKey = key;

        // Old cards are cleared before new ones are added, so the order of children always matches
        // the order of the recipes list.
        Clear(_recipes);
        foreach (TechLabRecipe recipe in recipes)
        {
            _recipes.AddChild(RecipeCard(recipe, canSynthesize));
        }

        _synthesisOutcome.Text = synthesisOutcome;
        _synthesisOutcome.Visible = synthesisOutcome.Length > 0;

        Clear(_modules);
        foreach (TechLabModule module in modules)
        {
            // A tile's pressed state comes from the data, not from the click: the tile is selected
            // only when its id matches the upgrade's module.
            _modules.AddChild(ModuleTile(module, upgrade != null && upgrade.Module.ModuleId == module.ModuleId));
        }

        // The placeholder shows only for an empty module list; tiles and placeholder are never
        // visible together.
        _noModules.Visible = modules.Count == 0;
        RenderUpgradeCard(upgrade, canUpgrade);
        _upgradeOutcome.Text = upgradeOutcome;
        _upgradeOutcome.Visible = upgradeOutcome.Length > 0;
    }

    /// <summary>
    /// Quanto potenzia il gradino su cui sta un modulo, in percento.
    /// </summary>
    internal static string UpgradeBonusText(int level) =>
        $"+{System.Math.Round((TorvaRia.Shared.Data.StatCalculator.Upgrade(level) - 1f) * 100f):0}%";

    /// <summary>Una ricetta; il bottone resta lì anche se la sintesi è bloccata.</summary>
    private Control RecipeCard(TechLabRecipe recipe, bool canSynthesize)
    {
        // All() is true for an empty Needs list, so a recipe with no requirements counts as
        // affordable.
        bool enough = recipe.Needs.All(n => n.Enough);
        // Any non-null Blocked text, even an empty one, blocks the recipe.
        bool blocked = recipe.Blocked != null;
        PanelContainer card = Card($"Recipe{recipe.Id}");
        card.CustomMinimumSize = new Vector2(250, 0);

        VBoxContainer column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", Mobile ? 4 : 6);
        card.AddChild(column);
        column.AddChild(Product(recipe.IconId, recipe.Name, recipe.Produces));

        foreach (TechLabRequirement need in recipe.Needs)
        {
            column.AddChild(NeedRow(need));
        }

        // La nota delle Void Shards, anche mancando: dire che servono senza dire dove cadono non si capirebbe.
        if (recipe.Needs.Any(n => n.IconId == VoidShardsIcon))
        {
            Label voidShardsNote = new()
            {
                Name = "VoidShardsNote",
                Text = VoidShardsNote,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            };
            voidShardsNote.AddThemeColorOverride("font_color", HudStyle.Muted);
            voidShardsNote.AddThemeFontSizeOverride("font_size", Mobile ? 12 : 13);
            column.AddChild(voidShardsNote);
        }

        if (blocked)
        {
            Label blockedLabel = new()
            {
                Name = "Blocked",
                Text = recipe.Blocked,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            };
            blockedLabel.AddThemeColorOverride("font_color", HudStyle.Amber);
            blockedLabel.AddThemeFontSizeOverride("font_size", Mobile ? 12 : 13);
            column.AddChild(blockedLabel);
        }

        // Missing materials do not disable the button; only the global flag or a block does, and
        // in that case the tooltip warns that the server will refuse.
        Button button = new()
        {
            Name = "Synthesize",
            Text = "SINTETIZZA",
            FocusMode = Control.FocusModeEnum.None,
            Disabled = !canSynthesize || blocked,
            TooltipText = blocked
                ? recipe.Blocked
                : enough ? "Assembla con i materiali del magazzino." : "Ti mancano dei materiali: il server rifiuterà la sintesi.",
        };
        // The accent color requires both enough materials and no block; every other case gets the
        // muted style.
        HudStyle.ApplyButton(button, enough && !blocked ? HudStyle.Accent : HudStyle.Muted);
        // The id is copied to a local so the handler captures a plain int rather than the recipe
        // object.
        int recipeId = recipe.Id;
        button.Pressed += () => SynthesizeRequested?.Invoke(recipeId);
        TouchScroll.FingerSize(button);
        TouchScroll.Pass(button);
        TouchScroll.Pass(card);
        column.AddChild(button);
        return card;
    }

    /// <summary>Una casella dell'hangar; il gradino sull'angolo.</summary>
    private Control ModuleTile(TechLabModule module, bool selected)
    {
        // ToggleMode lets the tile show selection. A click raises ModuleSelected, and the
        // following Render rebuilds all tiles with the new selection, because the upgrade's module
        // id is part of the key.
        Button tile = new()
        {
            Name = $"Module{module.ModuleId}",
            ToggleMode = true,
            ButtonPressed = selected,
            FocusMode = Control.FocusModeEnum.None,
            Icon = InterfaceTextureCatalog.LoadItemIcon(module.IconId),
            ExpandIcon = true,
            IconAlignment = HorizontalAlignment.Center,
            CustomMinimumSize = new Vector2(52, 52),
            TooltipText = $"{module.Name} · livello {module.Level} di {module.Ceiling}"
                + (module.Equipped ? " · montato" : " · in magazzino"),
        };
        tile.AddThemeStyleboxOverride("normal", HudStyle.Slot());
        tile.AddThemeStyleboxOverride("hover", HudStyle.SlotHover());
        tile.AddThemeStyleboxOverride("pressed", HudStyle.Slot(HudStyle.Accent));
        tile.AddThemeStyleboxOverride("hover_pressed", HudStyle.Slot(HudStyle.Accent));

        Label level = new()
        {
            Name = "Level",
            Text = module.Level.ToString(Italian),
            LabelSettings = HudStyle.Numbers(11, module.Level >= module.Ceiling ? HudStyle.Amber : Colors.White),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The label covers the whole tile, inset 4 px from the right and 2 px from the bottom, so
        // the number sits in the lower-right corner. Ignoring the mouse lets clicks reach the
        // button underneath.
        level.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        level.OffsetRight = -4;
        level.OffsetBottom = -2;
        tile.AddChild(level);
        if (Mobile)
        {
            // On mobile this overrides the 52×52 minimum set above.
            tile.CustomMinimumSize = new Vector2(48, 48);
        }

        TouchScroll.Pass(tile);
        tile.Pressed += () => ModuleSelected?.Invoke(module.ModuleId);
        return tile;
    }

    /// <summary>La barra del livello e, da sotto il tetto, l'avanzamento del pod: il passo fino al prossimo si legge qui.</summary>
    private void RenderUpgradeCard(TechLabUpgrade? upgrade, bool canUpgrade)
    {
        // There are three outcomes: a prompt when no module is chosen, the pod experience chapter
        // when the upgrade carries experience, and otherwise the level step with its costs and
        // button.
        Clear(_upgradeCard);
        if (upgrade == null)
        {
            _upgradeCard.AddChild(new Label
            {
                Text = Mobile ? "Scegli un modulo qui sopra." : "Scegli un modulo a sinistra.",
                ThemeTypeVariation = "SecondaryLabel",
            });
            return;
        }

        TechLabModule module = upgrade.Module;
        string where = module.Equipped ? "montato" : "in magazzino";
        // The pattern matches only when the nullable has a value. Pod modules then skip the needs
        // list and the upgrade button entirely.
        if (upgrade.PodExperience is long experience)
        {
            RenderPodExperience(module, experience, where);
            return;
        }

        // For level 3 of 5 this reads "Livello 3 → 4 di 5 · " followed by the bonus at 3 and at 4.
        // At the ceiling, only the current bonus is shown.
        string step = upgrade.AtCeiling
            ? $"Livello {module.Level} di {module.Ceiling} · tetto raggiunto · " + UpgradeBonusText(module.Level)
            : $"Livello {module.Level} → {module.Level + 1} di {module.Ceiling} · " + UpgradeBonusText(module.Level) + " → " + UpgradeBonusText(module.Level + 1);
        _upgradeCard.AddChild(Product(module.IconId, module.Name, step + " · " + where));
        foreach (TechLabRequirement need in upgrade.Needs)
        {
            _upgradeCard.AddChild(NeedRow(need));
        }

        bool enough = upgrade.Needs.All(n => n.Enough);
        // The button is disabled by the global flag or the ceiling. Missing materials only mute
        // its color, leaving the server to refuse.
        Button button = new()
        {
            Name = "Upgrade",
            Text = upgrade.AtCeiling ? "TETTO RAGGIUNTO" : "POTENZIA",
            FocusMode = Control.FocusModeEnum.None,
            Disabled = !canUpgrade || upgrade.AtCeiling,
        };
        HudStyle.ApplyButton(button, enough ? HudStyle.Accent : HudStyle.Muted);
        // The id is copied so the handler raises the event for this module even after the upgrade
        // object changes.
        long moduleId = module.ModuleId;
        button.Pressed += () => UpgradeRequested?.Invoke(moduleId);
        TouchScroll.FingerSize(button);
        TouchScroll.Pass(button);
        _upgradeCard.AddChild(button);
    }

    /// <summary>Il capitolo vivo del livello Wing: barra, esperienza e come si fa a salire, senza sintesi e senza costo.</summary>
    private void RenderPodExperience(TechLabModule module, long experience, string where)
    {
        // At maximum level the card ends after the amber bar, with no experience figures and no
        // hint.
        bool atMaximum = WingPodLevelText.AtMaximum(module.Level);
        _upgradeCard.AddChild(Product(module.IconId, module.Name, WingPodLevelText.Level(module.Level) + " · " + where));

        // A 0–1 range with Step 0 avoids snapping, so the bar shows the exact fraction that
        // WingPodLevelText returns.
        ProgressBar bar = new()
        {
            Name = "PodExperienceBar",
            MinValue = 0,
            MaxValue = 1,
            Step = 0,
            Value = WingPodLevelText.Fraction(module.Level, experience),
            CustomMinimumSize = new Vector2(0, 10),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        HudStyle.ApplyBar(bar, atMaximum ? HudStyle.Amber : HudStyle.Accent);
        _upgradeCard.AddChild(bar);

        if (atMaximum)
        {
            return;
        }

        _upgradeCard.AddChild(new Label
        {
            Name = "PodExperience",
            Text = WingPodLevelText.Experience(module.Level, experience),
            LabelSettings = HudStyle.Numbers(13),
            HorizontalAlignment = HorizontalAlignment.Right,
        });

        _upgradeCard.AddChild(new Label
        {
            Name = "PodHint",
            Text = "Sale da solo: distruggi alieni con il pod montato",
            ThemeTypeVariation = "SecondaryLabel",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        });
    }

    /// <summary>Icona · nome · che cosa ne nasce.</summary>
    private static Control Product(string iconId, string name, string detail)
    {
        HBoxContainer row = new() { Name = "Product" };
        row.AddThemeConstantOverride("separation", 8);
        // The product icon is 34 px on mobile and 48 px otherwise.
        row.AddChild(Icon(iconId, Mobile ? 34 : 48));
        VBoxContainer text = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        // Su mobile nome e dettaglio si stringono un soffio.
        if (Mobile)
        {
            text.AddThemeConstantOverride("separation", 0);
        }

        // Names are upper-cased with invariant rules, so the result does not depend on the device
        // culture.
        text.AddChild(new Label { Name = "Name", Text = name.ToUpperInvariant(), LabelSettings = HudStyle.Title(Mobile ? 12 : 13) });
        Label detailLabel = new() { Name = "Detail", Text = detail, ThemeTypeVariation = "SecondaryLabel", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        if (Mobile)
        {
            detailLabel.AddThemeFontSizeOverride("font_size", 12);
        }

        text.AddChild(detailLabel);
        row.AddChild(text);
        return row;
    }

    /// <summary>La riga di un materiale: la miniatura che lo indica a colpo d'occhio e il conteggio colorato.</summary>
    private static Control NeedRow(TechLabRequirement need)
    {
        PanelContainer row = new()
        {
            Name = "Need",
        };
        // Short requirements get a slot frame tinted with the Fire color; enough requirements get
        // the plain slot.
        row.AddThemeStyleboxOverride("panel", HudStyle.Slot(need.Enough ? null : HudStyle.Fire));
        TouchScroll.Pass(row);

        HBoxContainer line = new();
        line.AddThemeConstantOverride("separation", 8);
        row.AddChild(line);
        line.AddChild(Icon(need.IconId, Mobile ? 22 : NeedIconSide));
        Label label = new()
        {
            Name = "NeedName",
            Text = need.Name,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true,
        };
        if (Mobile)
        {
            label.AddThemeFontSizeOverride("font_size", 13);
        }

        line.AddChild(label);
        // The amount is added to the same row, after the expanding name label, which pushes it to
        // the right edge.
        HBoxContainer right = line;
        Label amount = new()
        {
            Name = "NeedAmount",
            Text = need.Owned.ToString("N0", Italian) + " / " + need.Needed.ToString("N0", Italian),
            LabelSettings = HudStyle.Numbers(13, need.Enough ? HudStyle.Hull : HudStyle.Fire),
            VerticalAlignment = VerticalAlignment.Center,
            TooltipText = need.Enough ? "Ne hai abbastanza." : "Ne mancano " + (need.Needed - need.Owned).ToString("N0", Italian) + ".",
        };
        // Labels ignore the mouse by default in Godot, so the tooltip would never appear; Pass
        // lets the label receive hover while the event still reaches its parents.
        amount.MouseFilter = Control.MouseFilterEnum.Pass;
        right.AddChild(amount);
        return row;
    }

    /// <summary>
    /// Compared with each requirement's IconId to decide whether a recipe card gets the drop note.
    /// </summary>
    internal const string VoidShardsIcon = "void_shards";

    /// <summary>Da dove cadono le Void Shards.</summary>
    internal const string VoidShardsNote = "I Void Shards cadono da Apex Shard e Hive Monolith (x-6, x-7); in futuro anche nel Null-Space.";

    /// <summary>Il lato di <see cref="Icon"/> nelle righe dei materiali, lo stesso nelle ricette e nei potenziamenti.</summary>
    private const float NeedIconSide = 28f;

    /// <summary>Il disegno del catalogo per un oggetto, centrato nel suo quadrato.</summary>
    private static TextureRect Icon(string iconId, float side)
    {
        // IgnoreSize lets the minimum size, not the texture, set the box, and KeepAspectCentered
        // fits the texture inside without distortion.
        TextureRect icon = new()
        {
            Name = "Icon",
            Texture = InterfaceTextureCatalog.LoadItemIcon(iconId),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(side, side),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        return icon;
    }

    /// <summary>Il telaio comune di una card.</summary>
    private static PanelContainer Card(string name)
    {
        PanelContainer panel = new() { Name = name };
        // Only the content margins are changed on the base style, and the result is applied as an
        // override to this panel alone.
        StyleBoxFlat style = HudStyle.PanelBase();
        // Telai più magri su mobile: più spazio per il contenuto.
        style.ContentMarginLeft = style.ContentMarginRight = Mobile ? 8 : 10;
        style.ContentMarginTop = style.ContentMarginBottom = Mobile ? 6 : 10;
        panel.AddThemeStyleboxOverride("panel", style);
        return panel;
    }

    /// <summary>Titolo e nota di una sezione.</summary>
    private static Control Section(string title, string hint)
    {
        // Spaces become underscores in the node name, so "BANCO DI SINTESI" becomes
        // "BANCO_DI_SINTESI".
        VBoxContainer section = new() { Name = title.Replace(' ', '_') };
        section.AddChild(new Label { Text = title, ThemeTypeVariation = "SectionTitle" });
        Label note = new() { Text = hint, ThemeTypeVariation = "SecondaryLabel", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        if (Mobile)
        {
            // Su mobile la nota si stringe.
            note.AddThemeFontSizeOverride("font_size", 12);
        }

        section.AddChild(note);
        return section;
    }

    /// <summary>L'esito dell'ultimo tentativo, nascosto finché non ce n'è uno.</summary>
    private static Label Outcome(string name)
    {
        Label label = new()
        {
            Name = name,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Visible = false,
        };
        // Both outcome labels share the amber color, whatever the result of the attempt.
        label.AddThemeColorOverride("font_color", HudStyle.Amber);
        return label;
    }

    private static void Clear(Node node)
    {
        // GetChildren returns an array taken before the loop, so removing children while iterating
        // skips none of them.
        foreach (Node child in node.GetChildren())
        {
            // Detaching first makes the old nodes leave the layout at once; QueueFree alone would
            // keep them in the container until the end of the frame, next to the new ones.
            node.RemoveChild(child);
            child.QueueFree();
        }
    }
}
