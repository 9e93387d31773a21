using Godot;
using System;
using System.Collections.Generic;

namespace TorvaRia.Client.UI;

// Shared visual language for the HUD and menus, laid over Godot's stock
// Theme system so we stop inventing bare flat rectangles. The old menus
// were built on `new StyleBoxFlat()` defaults, which leaves BorderWidth 0 -
// invisible borders, square corners, so controls read as ghosted floating
// text. Everything here comes out of one local Theme instead, so controls
// keep their type overrides and only inherit the new style.
internal static partial class HudStyle
{
    // The game's palette.
    public static readonly Color PanelFill = new("#101317CC");
    /// <summary>
    /// Eight-digit hex is RRGGBBAA; PanelFill's CC alpha is 204/255, about 0.8.
    /// </summary>
    public static readonly Color PanelLine = new("#2B323A");
    public static readonly Color SlotFill = new("#161A1FE6");
    public static readonly Color SlotLine = new("#3D4651");
    public static readonly Color Accent = new("#7FC8E8");
    public static readonly Color Fire = new("#FF4A4A");
    public static readonly Color Shield = new("#00F0FF");
    public static readonly Color Hull = new("#00E676");
    public static readonly Color ExtraHull = new("#FFE14D");
    public static readonly Color Amber = new("#FFB300");
    public static readonly Color Muted = new("#93A0AD");
    public static readonly Color SafeFill = new("#003319");
    public static readonly Color BarTrack = new("#000000CC");
    public static readonly Color QuestFill = new("#10131799");
    public static readonly Color Mint = new("#75D9A3");

    /// <summary>
    /// SystemFont uses the first installed family in this list, ending with the generic monospace
    /// family.
    /// </summary>
    public static Font MonoFont { get; } = new SystemFont
    {
        FontNames = new[] { "Consolas", "Cascadia Mono", "DejaVu Sans Mono", "Courier New", "monospace" },
    };

    public static Font MonoBoldFont { get; } = new SystemFont
    {
        FontNames = new[] { "Consolas", "Cascadia Mono", "DejaVu Sans Mono", "Courier New", "monospace" },
        FontWeight = 700,
    };

    /// <summary>
    /// Falls back to Godot's default font when InterfaceTheme has no title font. The theme captures
    /// whichever font is current when it is built.
    /// </summary>
    public static Font TitleFont => InterfaceTheme.TitleFont ?? ThemeDB.FallbackFont;

    // One-pixel bevel corner.
    private const int Bevel = 1;

    // Window UI (menus, map, dialogs, chat...): one shared base size so
    // gameplay UI is not a wall of default Godot text. Button bars /
    // scoreboard / quest rows pass their own size.
    public const int WindowFontSize = 15;

    private static Theme _theme;
    private static readonly Dictionary<string, Texture2D> Icons = new();

    // ------------------------------------------------------------- panels

    public static StyleBoxFlat PanelBase()
    {
        // The top edge is 2 pixels against 1 elsewhere, giving panels a heavier top line.
        var box = Flat(PanelFill, PanelLine, radius: 4, border: 1);
        box.BorderWidthTop = 2;
        box.SetContentMarginAll(8);
        return box;
    }

    // A bordered, softly-filled card for buttons, list rows and form
    // fields. The accent outline is what signals hover and keyboard focus.
    public static StyleBoxFlat Slot(Color? accent = null)
    {
        var border = accent ?? SlotLine;
        var box = Flat(SlotFill, border, radius: 3, border: 1);

        // Active/accent cards get a soft outer GLOW (not a drop shadow - that
        // reads a grey wash around every button).
        if (accent is Color a)
        {
            // The Fire accent gets a stronger glow: alpha 136/255 (about 0.53) at size 6, against
            // 68/255 (about 0.27) at size 4 for other accents.
            bool fire = a.IsEqualApprox(Fire);
            // Color(color, alpha) replaces the accent's own alpha rather than multiplying it.
            box.ShadowColor = new Color(a, (fire ? 136 : 68) / 255f);
            box.ShadowSize = fire ? 6 : 4;
        }
        return box;
    }

    /// Polished ornament: accent border + soft outer glow (shadow size
    /// doubles as a glow when offset is zero). Use for fleet tiles, quest
    /// cards, objective banners.
    public static StyleBoxFlat Glow(Color color, int border = 2, int shadow = 6, float fill = 0.0f)
    {
        // With the default fill of 0 the interior is fully transparent, leaving only the outline
        // and glow.
        var box = Flat(new Color(color, fill), color, radius: 3, border: border);
        box.ShadowColor = new Color(color, 68 / 255f);
        box.ShadowSize = shadow;
        return box;
    }

    // Hover keeps the resting card and only turns its outline to the accent; the glow stays
    // for the pressed (active) state.
    public static StyleBoxFlat SlotHover()
    {
        var box = Slot();
        box.BorderColor = Accent;
        return box;
    }

    public static StyleBoxFlat SlotDisabled()
    {
        var box = Slot();
        // 0.45 replaces SlotFill's E6 alpha (about 0.9), so the disabled fill sits at 0.45
        // overall, not 0.9 x 0.45.
        box.BgColor = new Color(SlotFill, 0.45f);
        box.BorderColor = new Color(SlotLine, 0.45f);
        return box;
    }

    // Patches every state of a button onto the given accent, so Pressed
    // means "this is active" (the armed weapon, the pinned panel...).
    public static void ApplyButton(Button button, Color accent, int fontSize = 11)
    {
        // Per-control overrides win over the window theme, and each call builds new boxes, so
        // buttons never share a style instance.
        button.AddThemeStyleboxOverride("normal", Slot());
        button.AddThemeStyleboxOverride("hover", SlotHover());
        // Pressed and hover_pressed use the same accent card, so hovering an active button keeps
        // its active look.
        button.AddThemeStyleboxOverride("pressed", Slot(accent));
        button.AddThemeStyleboxOverride("hover_pressed", Slot(accent));
        button.AddThemeStyleboxOverride("disabled", SlotDisabled());
        // An empty focus box draws nothing over the state box, so focus adds no second frame.
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        button.AddThemeFontOverride("font", TitleFont);
        button.AddThemeFontSizeOverride("font_size", fontSize);
        button.AddThemeColorOverride("font_color", Colors.White);
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_pressed_color", accent);
        button.AddThemeColorOverride("font_hover_pressed_color", accent);
        button.AddThemeColorOverride("font_disabled_color", new Color(Muted, 0.6f));
        button.AddThemeConstantOverride("h_separation", 2);
    }

    public static StyleBoxFlat QuestPanel()
    {
        // Built directly rather than through Flat, so corners stay square and only the 3-pixel
        // amber left rail is drawn.
        var box = new StyleBoxFlat
        {
            BgColor = QuestFill,
            BorderColor = Amber,
            BorderWidthLeft = 3,
        };
        box.SetContentMarginAll(6);
        // Overrides the left margin of the 6 set above so text clears the rail.
        box.ContentMarginLeft = 10;
        return box;
    }

    // Status badge: a compact pill with a colored outline - the label
    // next to a quest number or a fleet tile's role. Filled subtle to read as
    // a chip, outlined strongly to read as a tag.
    public static StyleBoxFlat Badge(Color fill, Color line)
    {
        var box = Flat(fill, line, radius: 2, border: 1);
        box.ContentMarginLeft = 5;
        box.ContentMarginRight = 5;
        box.ContentMarginTop = 1;
        box.ContentMarginBottom = 1;
        return box;
    }

    // A wireframe-ish stat bar: a dark translucent track with a bright fill.
    public static void ApplyBar(ProgressBar bar, Color fill)
    {
        bar.ShowPercentage = false;
        var track = Flat(BarTrack, PanelLine, radius: 2, border: 1);
        // Border 0 makes the line colour irrelevant; the fill is one solid colour.
        var fillStyle = Flat(fill, fill, radius: 2, border: 0);
        bar.AddThemeStyleboxOverride("background", track);
        bar.AddThemeStyleboxOverride("fill", fillStyle);
    }

    // A label whose numbers are readable against busy space scenery.
    public static LabelSettings Numbers(int size, Color? color = null) => new()
    {
        Font = MonoFont,
        FontSize = size,
        FontColor = color ?? Colors.White,
        OutlineSize = 2,
        OutlineColor = Colors.Black,
    };

    // Stat bar text: bold mono with a thick black outline so numbers read
    // as a graphic instead of faint ticker digits.
    public static LabelSettings BarNumbers(int size) => new()
    {
        Font = MonoBoldFont,
        FontSize = size,
        FontColor = Colors.White,
        OutlineSize = 4,
        OutlineColor = Colors.Black,
        ShadowSize = 1,
        ShadowColor = new Color(0, 0, 0, 0.8f),
        ShadowOffset = new Vector2(1, 1),
    };

    public static LabelSettings Title(int size) => Title(size, Colors.White);

    public static LabelSettings Title(int size, Color color) => new()
    {
        Font = TitleFont,
        FontSize = size,
        FontColor = color,
        OutlineSize = 2,
        OutlineColor = Colors.Black,
    };

    /// <summary>
    /// CornerDetail 1 draws each rounded corner as a single diagonal segment, giving the bevelled
    /// edge instead of a smooth arc.
    /// </summary>
    private static StyleBoxFlat Flat(Color fill, Color line, int radius, int border)
    {
        var box = new StyleBoxFlat
        {
            BgColor = fill,
            BorderColor = line,
            CornerDetail = 1,
            AntiAliasing = true,
        };
        box.SetCornerRadiusAll(radius);
        box.SetBorderWidthAll(border);
        return box;
    }

    // ------------------------------------------------------------- theme

    public static Theme WindowTheme => _theme ??= CreateTheme();

    public static Theme CreateTheme()
    {
        // One base font size for every window.
        var theme = new Theme { DefaultFontSize = WindowFontSize };

        // Plain surfaces (Panel, PanelContainer, popups, generic containers)
        // are shaped neutrally so a panel dropped anywhere still looks like
        // part of one family. HUD panels that need the full frame treatment
        // apply the "FramePanel" variation explicitly.
        var backdrop = Flat(new Color(SlotFill, 0.55f), PanelLine, radius: 3, border: 1);
        backdrop.SetContentMarginAll(8);
        theme.SetStylebox("panel", "PanelContainer", backdrop);
        theme.SetStylebox("panel", "Panel", backdrop);

        // The full frame.
        var frame = PanelBase();
        // These replace PanelBase's 8-pixel margins: 18 at the sides, 16 top and bottom.
        frame.ContentMarginLeft = frame.ContentMarginRight = 18;
        frame.ContentMarginTop = frame.ContentMarginBottom = 16;
        theme.SetTypeVariation("FramePanel", "PanelContainer");
        theme.SetStylebox("panel", "FramePanel", frame);

        // Dropdowns and popups: a near-opaque frame.
        var menu = PanelBase();
        // 0.97 replaces PanelFill's CC alpha (about 0.8) so menus stay readable over busy scenery.
        menu.BgColor = new Color(PanelFill, 0.97f);
        theme.SetStylebox("panel", "PopupPanel", menu);
        theme.SetStylebox("panel", "PopupMenu", menu);

        var tooltip = PanelBase();
        tooltip.BgColor = new Color(PanelFill, 0.97f);
        tooltip.SetContentMarginAll(6);
        theme.SetStylebox("panel", "TooltipPanel", tooltip);
        theme.SetColor("font_color", "TooltipLabel", Colors.White);

        // Subpanel header strip.
        var header = new StyleBoxFlat
        {
            BgColor = new Color(SlotFill, 0.6f),
            BorderColor = SlotLine,
            BorderWidthBottom = 1,
        };
        header.ContentMarginLeft = header.ContentMarginRight = 12;
        header.ContentMarginTop = header.ContentMarginBottom = 6;
        theme.SetTypeVariation("HeaderPanel", "PanelContainer");
        theme.SetStylebox("panel", "HeaderPanel", header);

        AddLabels(theme);
        AddButtons(theme);
        AddFields(theme);
        AddToggles(theme);
        AddRanges(theme);
        return theme;
    }

    private static void AddLabels(Theme theme)
    {
        theme.SetColor("font_color", "Label", Colors.White);
        theme.SetColor("default_color", "RichTextLabel", Colors.White);

        theme.SetTypeVariation("TitleLabel", "Label");
        theme.SetFont("font", "TitleLabel", TitleFont);
        theme.SetFontSize("font_size", "TitleLabel", 18);
        theme.SetColor("font_color", "TitleLabel", Amber);

        theme.SetTypeVariation("SectionTitle", "Label");
        theme.SetFont("font", "SectionTitle", TitleFont);
        theme.SetFontSize("font_size", "SectionTitle", 19);
        theme.SetColor("font_color", "SectionTitle", Colors.White);

        foreach (string variation in new[] { "TitleLabel", "SectionTitle" })
        {
            theme.SetConstant("outline_size", variation, 2);
            theme.SetColor("font_outline_color", variation, Colors.Black);
        }

        theme.SetTypeVariation("SubtitleLabel", "Label");
        theme.SetFont("font", "SubtitleLabel", InterfaceTheme.BoldFont);
        theme.SetFontSize("font_size", "SubtitleLabel", 13);
        theme.SetColor("font_color", "SubtitleLabel", Colors.White);

        theme.SetTypeVariation("SecondaryLabel", "Label");
        theme.SetColor("font_color", "SecondaryLabel", Muted);
    }

    private static void AddButtons(Theme theme)
    {
        // Slot() and the others are called inside the loop, so each of the three button types gets
        // its own boxes. Padded mutates in place, so sharing would leak padding changes.
        foreach (string type in new[] { "Button", "OptionButton", "MenuButton" })
        {
            SetButtonStates(
                theme,
                type,
                Padded(Slot()),
                Padded(SlotHover()),
                Padded(Slot(Accent)),
                Padded(SlotDisabled()));
            theme.SetFont("font", type, TitleFont);
            theme.SetFontSize("font_size", type, 14);
            SetButtonColors(theme, type, Colors.White, Accent);
        }

        // OptionButton gets the game's own arrow glyph when it is available.
        Texture2D arrow = InterfaceTextureCatalog.Load("arrow_down.png");

        // When the glyph cannot be loaded, no icon is set and Godot's default arrow remains.
        if (arrow is not null)
            theme.SetIcon("arrow", "OptionButton", arrow);

        theme.SetConstant("arrow_margin", "OptionButton", 8);

        // Scoreboard toggles, keybinding buttons and other slot-style buttons.
        theme.SetTypeVariation("SlotButton", "Button");

        // The hover state is a fainter pressed state: accent card, border at 0.6 alpha and a
        // 2-pixel glow.
        var active = Slot(Accent);
        active.BorderColor = new Color(Accent, 0.6f);
        active.ShadowSize = 2;
        SetButtonStates(
            theme,
            "SlotButton",
            Slot(),
            active,
            Slot(Accent),
            SlotDisabled());

        // Menu bar and pane-switcher tabs: a left accent rail that lights up
        // on hover and glows when selected.
        var menuNormal = SectionStyle(new Color(SlotFill, 0.5f), new Color(SlotLine, 0.6f));
        var menuHover = SectionStyle(SlotFill, new Color(Accent, 0.5f));
        var menuPressed = SectionStyle(new Color(Accent, 0.14f), Accent);
        menuPressed.ShadowColor = new Color(Accent, 68 / 255f);
        menuPressed.ShadowSize = 4;

        theme.SetTypeVariation("SectionButton", "Button");
        // Disabled section buttons reuse the idle box; only the dimmed text shows the difference.
        SetButtonStates(theme, "SectionButton", menuNormal, menuHover, menuPressed, menuNormal);
        SetButtonColors(theme, "SectionButton", Muted, Accent);
        theme.SetFont("font", "SectionButton", TitleFont);
        theme.SetFontSize("font_size", "SectionButton", 13);
        theme.SetColor("font_hover_color", "SectionButton", Colors.White);

        theme.SetColor("font_color", "LinkButton", Accent);
        theme.SetColor("font_hover_color", "LinkButton", Colors.White);
        theme.SetColor("font_pressed_color", "LinkButton", Accent);
        theme.SetColor("font_focus_color", "LinkButton", Accent);
    }

    private static void AddFields(Theme theme)
    {
        var entry = Padded(Slot(), horizontal: 10f, vertical: 6f);
        var entryFocus = Padded(Slot(Accent), horizontal: 10f, vertical: 6f);
        // A focused field drops its fill, so only the accent outline and glow mark focus.
        entryFocus.BgColor = Colors.Transparent;

        foreach (string type in new[] { "LineEdit", "TextEdit" })
        {
            theme.SetStylebox("normal", type, entry);
            theme.SetStylebox("focus", type, entryFocus);
            theme.SetStylebox("read_only", type, Padded(SlotDisabled(), horizontal: 10f, vertical: 6f));
            theme.SetColor("font_color", type, Colors.White);
            theme.SetColor("font_placeholder_color", type, new Color(Muted, 0.8f));
            theme.SetColor("caret_color", type, Accent);
            theme.SetColor("selection_color", type, new Color(Accent, 0.3f));
        }

        // Segmented tabs: selected = accent underline and tint;
        // unselected = dim transparent tabs.
        var tab = Tab(new Color(Accent, 0.12f), Accent, bottom: 2);
        // Also used for disabled tabs, which therefore look like unselected ones.
        var tabIdle = Tab(Colors.Transparent, PanelLine, bottom: 1);
        var tabHover = Tab(new Color(SlotFill, 0.8f), new Color(Accent, 0.5f), bottom: 2);

        foreach (string type in new[] { "TabContainer", "TabBar" })
        {
            theme.SetStylebox("tab_selected", type, tab);
            theme.SetStylebox("tab_unselected", type, tabIdle);
            theme.SetStylebox("tab_disabled", type, tabIdle);
            theme.SetStylebox("tab_hovered", type, tabHover);
            theme.SetStylebox("tab_focus", type, new StyleBoxEmpty());
            theme.SetColor("font_selected_color", type, Accent);
            theme.SetColor("font_unselected_color", type, Muted);
            theme.SetColor("font_hovered_color", type, Colors.White);
        }

        // Subtle content inset under the tabs.
        var tabPanel = Flat(new Color(0, 0, 0, 0.18f), PanelLine, radius: 3, border: 0);
        tabPanel.SetContentMarginAll(10);
        theme.SetStylebox("panel", "TabContainer", tabPanel);

        // 0.35 replaces BarTrack's CC alpha, giving a faint black list backdrop.
        var listFill = Flat(new Color(BarTrack, 0.35f), PanelLine, radius: 3, border: 1);
        listFill.SetContentMarginAll(6);
        var listHover = Flat(new Color(1f, 1f, 1f, 0.06f), Colors.Transparent, radius: 2, border: 0);
        var listSelected = Flat(new Color(Accent, 0.16f), Accent, radius: 2, border: 0);
        // All other sides stay at 0, so a selected row shows only a left accent rail.
        listSelected.BorderWidthLeft = 2;

        foreach (string type in new[] { "ItemList", "Tree" })
        {
            theme.SetStylebox("panel", type, listFill);
            theme.SetStylebox("selected", type, listSelected);
            theme.SetStylebox("selected_focus", type, listSelected);
            theme.SetStylebox("focus", type, new StyleBoxEmpty());
            theme.SetColor("font_color", type, Colors.White);
        }

        theme.SetStylebox("hovered", "ItemList", listHover);
        theme.SetStylebox("cursor", "ItemList", new StyleBoxEmpty());
        theme.SetStylebox("cursor_unfocused", "ItemList", new StyleBoxEmpty());
        theme.SetColor("guide_color", "ItemList", new Color(1, 1, 1, 0.04f));

        theme.SetStylebox("hover", "PopupMenu", Flat(new Color(Accent, 0.15f), Colors.Transparent, 2, 0));
        theme.SetColor("font_hover_color", "PopupMenu", Colors.White);

        var scrollFill = Flat(new Color(1, 1, 1, 0.03f), Colors.Transparent, 2, 0);
        var grabber = Flat(SlotLine, Colors.Transparent, 2, 0);
        var grabberHot = Flat(new Color(Accent, 0.7f), Colors.Transparent, 2, 0);

        foreach (string type in new[] { "VScrollBar", "HScrollBar" })
        {
            theme.SetStylebox("scroll", type, scrollFill);
            theme.SetStylebox("scroll_focus", type, scrollFill);
            theme.SetStylebox("grabber", type, grabber);
            theme.SetStylebox("grabber_highlight", type, grabberHot);
            theme.SetStylebox("grabber_pressed", type, grabberHot);
        }

        theme.SetStylebox("separator", "HSeparator", new StyleBoxLine
        {
            Color = PanelLine,
            Thickness = 1,
        });
        theme.SetConstant("separation", "HSeparator", 8);
        theme.SetStylebox("separator", "VSeparator", new StyleBoxLine
        {
            Color = PanelLine,
            Thickness = 1,
            Vertical = true,
        });

        // Missing close glyphs leave Godot's default Window icons in place.
        var close = InterfaceTextureCatalog.Load("close_normal.png");
        if (close is not null)
            theme.SetIcon("close", "Window", close);

        var closePressed = InterfaceTextureCatalog.Load("close_pressed.png");
        if (closePressed is not null)
            theme.SetIcon("close_pressed", "Window", closePressed);
    }

    private static void AddToggles(Theme theme)
    {
        // CheckBox / CheckButton use the fallback font and white text at the
        // window size; only the tick glyphs are painted by us.
        foreach (string type in new[] { "CheckBox", "CheckButton" })
        {
            // Empty boxes in every state mean only the glyph and text are drawn, with no card
            // behind them.
            foreach (string name in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" })
                theme.SetStylebox(name, type, new StyleBoxEmpty());

            theme.SetColor("font_color", type, Colors.White);
            theme.SetColor("font_hover_color", type, Colors.White);
            theme.SetColor("font_pressed_color", type, Colors.White);
            theme.SetColor("font_hover_pressed_color", type, Colors.White);
            theme.SetColor("font_disabled_color", type, new Color(Muted, 0.6f));
            theme.SetConstant("h_separation", type, 8);
            theme.SetFont("font", type, ThemeDB.FallbackFont);
            theme.SetFontSize("font_size", type, WindowFontSize);
        }

        // CheckBox = check box glyph; CheckButton = switch glyph.
        var checkOn = CheckIcon(true, 1);
        var checkOff = CheckIcon(false, 1);
        theme.SetIcon("checked", "CheckBox", checkOn);
        theme.SetIcon("unchecked", "CheckBox", checkOff);
        theme.SetIcon("checked_disabled", "CheckBox", CheckIcon(true, 0.45f));
        theme.SetIcon("unchecked_disabled", "CheckBox", CheckIcon(false, 0.45f));
        theme.SetIcon("radio_checked", "CheckBox", checkOn);
        theme.SetIcon("radio_unchecked", "CheckBox", checkOff);

        theme.SetIcon("checked", "CheckButton", SwitchIcon(true, 1));
        theme.SetIcon("unchecked", "CheckButton", SwitchIcon(false, 1));
        theme.SetIcon("checked_disabled", "CheckButton", SwitchIcon(true, 0.45f));
        theme.SetIcon("unchecked_disabled", "CheckButton", SwitchIcon(false, 0.45f));
        // Mirrored variants reuse the unmirrored images, so right-to-left layouts show the switch
        // unflipped.
        theme.SetIcon("checked_mirrored", "CheckButton", SwitchIcon(true, 1));
        theme.SetIcon("unchecked_mirrored", "CheckButton", SwitchIcon(false, 1));
    }

    private static void AddRanges(Theme theme)
    {
        var track = Flat(BarTrack, PanelLine, radius: 2, border: 1);
        track.ContentMarginTop = track.ContentMarginBottom = 3;
        var fill = Flat(new Color(Accent, 0.55f), Colors.Transparent, radius: 2, border: 0);
        var fillHover = Flat(Accent, Colors.Transparent, radius: 2, border: 0);
        var knobShape = Block(10, 18, Accent, Colors.Black);
        var knobShapeHot = Block(10, 18, Colors.White, Accent);

        foreach (string type in new[] { "HSlider", "VSlider" })
        {
            theme.SetStylebox("slider", type, track);
            theme.SetStylebox("grabber_area", type, fill);
            theme.SetStylebox("grabber_area_highlight", type, fillHover);
            theme.SetIcon("grabber", type, knobShape);
            theme.SetIcon("grabber_highlight", type, knobShapeHot);
            // Created inside the loop but cached, so both slider types get the same texture.
            theme.SetIcon("grabber_disabled", type, Block(10, 18, SlotLine, Colors.Black));
        }

        theme.SetStylebox("background", "ProgressBar", Flat(BarTrack, PanelLine, 2, 1));
        theme.SetStylebox("fill", "ProgressBar", Flat(Accent, Accent, 2, 0));
        theme.SetColor("font_color", "ProgressBar", Colors.White);
    }

    public static void UppercaseButtons(Node root)
    {
        // Command and slot buttons are shown in caps; check boxes, switches
        // and dropdowns keep their text as written.
        foreach (Node child in root.GetChildren())
        {
            // CheckBox, CheckButton and OptionButton all derive from Button, so they need explicit
            // exclusion to keep their text as written.
            if (child is Button button
                && child is not CheckBox
                && child is not CheckButton
                && child is not OptionButton)
            {
                // Invariant casing gives the same result in every locale. The original casing is
                // lost, and text set after this call is not uppercased.
                button.Text = button.Text.ToUpperInvariant();
            }

            UppercaseButtons(child);
        }
    }

    // ----------------------------------------------------------- helpers

    private static void SetButtonStates(Theme theme, string type, StyleBox normal, StyleBox hover, StyleBox pressed, StyleBox disabled)
    {
        theme.SetStylebox("normal", type, normal);
        theme.SetStylebox("hover", type, hover);
        theme.SetStylebox("pressed", type, pressed);
        // Hovering a pressed button keeps the pressed box.
        theme.SetStylebox("hover_pressed", type, pressed);
        theme.SetStylebox("disabled", type, disabled);
        theme.SetStylebox("focus", type, new StyleBoxEmpty());
    }

    private static void SetButtonColors(Theme theme, string type, Color text, Color chosen)
    {
        theme.SetColor("font_color", type, text);
        theme.SetColor("font_hover_color", type, Colors.White);
        theme.SetColor("font_focus_color", type, text);
        theme.SetColor("font_pressed_color", type, chosen);
        theme.SetColor("font_hover_pressed_color", type, chosen);
        theme.SetColor("font_disabled_color", type, new Color(Muted, 0.6f));
    }

    /// <summary>
    /// Mutates and returns the box it is given, so always pass a freshly built box, never one
    /// already installed in the theme.
    /// </summary>
    private static StyleBoxFlat Padded(StyleBoxFlat style, float horizontal = 12f, float vertical = 6f)
    {
        style.ContentMarginLeft = style.ContentMarginRight = horizontal;
        style.ContentMarginTop = style.ContentMarginBottom = vertical;
        return style;
    }

    // Padded card with a thick left accent rail.
    private static StyleBoxFlat SectionStyle(Color fill, Color accent)
    {
        // Flat gives a 1-pixel border on every side, then BorderColor replaces its colour for all
        // sides. The result is a 3-pixel left rail plus a thin outline, all in the accent colour.
        var style = Padded(Flat(fill, new Color(SlotLine, 0.5f), radius: 3, border: 1), horizontal: 14f, vertical: 7f);
        style.BorderWidthLeft = 3;
        style.BorderColor = accent;
        return style;
    }

    private static StyleBoxFlat Tab(Color fill, Color line, int bottom)
    {
        var style = Padded(Flat(fill, line, radius: 2, border: 0), horizontal: 14f, vertical: 6f);
        style.BorderWidthBottom = bottom;
        return style;
    }

    // Glyphs the game draws itself instead of shipping icon assets for.
    private static Texture2D CheckIcon(bool on, float alpha) =>
        Icon($"check{on}{alpha}", () => ToggleBox(on, alpha, 2, 14, 2, 12));

    private static Texture2D SwitchIcon(bool on, float alpha) =>
        Icon($"switch{on}{alpha}", () => ToggleBox(on, alpha, 3, 26, 4, 18));

    /// <summary>
    /// A framed box with a square knob: off sits left in Muted, on sits right in the accent, so a
    /// check box and a switch share one drawing. Alpha fades the whole glyph for disabled states.
    /// </summary>
    private static Image ToggleBox(bool on, float alpha, int border, int width, int inset, int height)
    {
        var image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        image.Fill(Colors.Transparent);
        image.FillRect(new Rect2I(0, 0, width, height), new Color(on ? Accent : SlotLine, alpha));
        image.FillRect(new Rect2I(border, border, width - border * 2, height - border * 2), new Color(SlotFill, SlotFill.A * alpha));
        int knob = height - inset * 2;
        int x = on ? width - inset - knob : inset;
        image.FillRect(new Rect2I(x, inset, knob, knob), new Color(on ? Accent : Muted, alpha));
        return image;
    }

    /// <summary>
    /// The key is "block" plus width, height and both colours, so Block(10, 18, ...) keys start
    /// with "block1018".
    /// </summary>
    private static Texture2D Block(int width, int height, Color fill, Color line)
        => Icon($"block{width}{height}{fill}{line}", () => Box(width, height, fill, line));

    /// <summary>
    /// Textures are built once per key and shared by every theme, so a key must include every
    /// argument that changes the image. Otherwise two different glyphs come back as one cached
    /// texture.
    /// </summary>
    private static Texture2D Icon(string key, Func<Image> draw)
    {
        if (Icons.TryGetValue(key, out var cached))
            return cached;

        // The assignment expression yields the new texture, so the first caller gets the same
        // instance later callers will read from the cache.
        return Icons[key] = ImageTexture.CreateFromImage(draw());
    }

    /// <summary>
    /// Draws a bordered block with one-pixel cut corners: the fill covers only the interior, and
    /// the edge loops skip the four corner pixels, so they stay transparent. For 10x18 the fill is
    /// 8x16 at (1,1), the top and bottom edges run x 1..8, and the sides run y 1..16. Width and
    /// height must be at least 2.
    /// </summary>
    private static Image Box(int width, int height, Color fill, Color line)
    {
        var image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        // Clear to transparent first, because CreateEmpty's pixels are not guaranteed and the
        // corner pixels are never written afterwards.
        image.Fill(Colors.Transparent);
        image.FillRect(new Rect2I(1, 1, width - 2, height - 2), fill);

        for (int x = 1; x < width - 1; x++)
        {
            image.SetPixel(x, 0, line);
            image.SetPixel(x, height - 1, line);
        }

        for (int y = 1; y < height - 1; y++)
        {
            image.SetPixel(0, y, line);
            image.SetPixel(width - 1, y, line);
        }

        return image;
    }
}
