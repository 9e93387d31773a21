using Godot;

namespace TorvaRia.Client.UI;

internal static class InterfaceTheme
{
    /// <summary>
    /// Each string is registered as a type variation in Build and acts as the lookup key. A control
    /// gets the style only when its ThemeTypeVariation matches the string exactly.
    /// </summary>
    public const string FramePanel = "FramePanel";
    public const string HeaderPanel = "HeaderPanel";
    public const string SlotButton = "SlotButton";
    public const string TitleLabel = "TitleLabel";
    public const string SectionTitle = "SectionTitle";
    public const string SubtitleLabel = "SubtitleLabel";
    public const string SectionButton = "SectionButton";
    public const string SecondaryLabel = "SecondaryLabel";
    // Science Gothic: heavier sans with the same cut-corner DNA as the
    // Exo Soft UI families — a direct upgrade of the whole interface.
    private const string FontPath = "tools/art/realistic/interface/fonts/ScienceGothic-Bd.ttf";

    /// <summary>
    /// Mirror of <see cref="FontPath"/> packaged with the project. Detached
    /// exports ship no repository files; without the mirror the interface
    /// reverts to the fallback font.
    /// </summary>
    internal const string PackagedFontPath = "res://Assets/Fonts/ScienceGothic-Bd.ttf";

    /// <summary>
    /// Every screen inherits this, so one value controls all normal text.
    /// </summary>
    public const int FontSize = 15;

    public static readonly Color PrimaryText = new(1f, 0.80f, 0.36f, 1f);
    public static readonly Color Text = new(0.96f, 0.97f, 0.98f, 1f);
    public static readonly Color DimText = new(0.78f, 0.82f, 0.87f, 1f);
    private static readonly Color Line = new(0.70f, 0.72f, 0.75f, 0.45f);
    private static readonly Color Amber = new(1f, 0.78f, 0.34f, 1f);

    /// <summary>
    /// Science Gothic display face for titles, or null when it cannot be
    /// loaded or lacks a required glyph.
    /// </summary>
    public static Font TitleFont { get; } = LoadFont();

    /// <summary>
    /// Built on the engine's fallback face, so subtitles get emboldened default glyphs rather than
    /// the display face.
    /// </summary>
    public static Font BoldFont { get; } = new FontVariation
    {
        BaseFont = ThemeDB.FallbackFont,
        // Lifts secondary text (subtitles) off the dark panels.
        VariationEmbolden = 0.6f,
    };

    public static T Secondary<T>(T label) where T : Label
    {
        // A local override wins over the theme's Label colour. The same label is returned with its
        // concrete type, so calls can be chained.
        label.AddThemeColorOverride("font_color", DimText);
        return label;
    }

    private static Theme _theme;
    private static bool _built;

    /// <summary>
    /// Every screen inherits the same type scale and control styling instead of
    /// repeating font sizes node by node.
    /// </summary>
    public static Theme Shared
    {
        get
        {
            // _built is set before Build runs. A read of Shared from inside Build therefore
            // returns null instead of building again. Build also runs at most once, even if it
            // throws.
            if (!_built)
            {
                _built = true;
                _theme = Build();
            }

            return _theme;
        }
    }

    /// <summary>
    /// Applies the shared theme to the window once. Because it lands on the root
    /// window it covers popups and menus as well as every screen.
    /// </summary>
    public static void Apply(Node node)
    {
        var window = node?.GetTree()?.Root;
        // An existing window theme is never replaced. A null node, tree or root does nothing.
        if (window != null && window.Theme == null)
        {
            window.Theme = HudStyle.WindowTheme;
        }
    }

    public static FramedPanelStyle Framed(
        float scale = 1f,
        float horizontal = 18f,
        float vertical = 16f)
    {
        var style = new FramedPanelStyle { Scale = scale };
        if (InterfaceTextureCatalog.NineSlice("panel_frame") is { } slice)
        {
            // Both gutters take the left margin alone. The slice's top, right and bottom margins
            // are never read, so they are assumed to match it.
            style.Frame = slice.Texture;
            // The corner artwork occupies the nine-slice margin. Align the
            // runtime gutter with that same artwork footprint regardless of
            // the panel's visual scale.
            style.CornerPixels = slice.TextureMarginLeft;
            style.EdgePixels = slice.TextureMarginLeft;
        }
        else
        {
            // Without the nine-slice entry, the plain panel texture is used and corner and edge
            // sizes keep the FramedPanelStyle defaults.
            style.Frame = InterfaceTextureCatalog.Load("panel.png");
        }

        SetContentMargins(style, horizontal, vertical);
        return style;
    }

    public static StyleBox CompactPanel(
        float horizontal = 12f,
        float vertical = 8f)
    {
        // Uses the same frame at 0.55 scale, with tighter default margins of 12 and 8.
        return Framed(0.55f, horizontal, vertical);
    }

    public static void ApplyCompactButton(
        Button button,
        bool primary = false,
        float horizontal = 6f)
    {
        button.AddThemeStyleboxOverride(
            "normal",
            ButtonStyle(ButtonState.Normal, horizontal, 3f, primary));
        button.AddThemeStyleboxOverride(
            "hover",
            ButtonStyle(ButtonState.Hover, horizontal, 3f, primary));
        button.AddThemeStyleboxOverride(
            "pressed",
            ButtonStyle(ButtonState.Pressed, horizontal, 3f, primary));
        // hover_pressed reuses the pressed look, so a pressed button under the pointer still shows
        // the pressed style.
        button.AddThemeStyleboxOverride(
            "hover_pressed",
            ButtonStyle(ButtonState.Pressed, horizontal, 3f, primary));
        button.AddThemeStyleboxOverride(
            "disabled",
            ButtonStyle(ButtonState.Disabled, horizontal, 3f, primary));

        // A non-primary compact button keeps the font colours the theme gives it. A primary one
        // fixes normal and hover text to PrimaryText.
        if (!primary)
        {
            return;
        }

        button.AddThemeColorOverride("font_color", PrimaryText);
        button.AddThemeColorOverride("font_hover_color", PrimaryText);
    }

    private static StyleBoxFlat ButtonStyle(
        ButtonState state,
        float horizontal,
        float vertical,
        bool primary = false)
    {
        var fill = state switch
        {
            ButtonState.Hover => new Color(0.21f, 0.22f, 0.24f, 0.88f),
            ButtonState.Pressed => new Color(0.42f, 0.28f, 0.07f, 0.90f),
            ButtonState.Disabled => new Color(0.08f, 0.08f, 0.09f, 0.45f),
            _ => new Color(0.13f, 0.14f, 0.16f, 0.80f),
        };
        var border = state switch
        {
            ButtonState.Hover or ButtonState.Pressed => Amber,
            ButtonState.Disabled => new Color(1f, 1f, 1f, 0.07f),
            _ => primary ? Amber : Line,
        };

        var style = Flat(fill, border, horizontal, vertical, 1, 3);
        if (state is ButtonState.Hover or ButtonState.Pressed)
        {
            // Active controls catch the room's amber working light.
            style.ShadowColor = new Color(
                Amber,
                state == ButtonState.Pressed ? 0.38f : 0.24f);
            style.ShadowSize = state == ButtonState.Pressed ? 7 : 5;
        }

        return style;
    }

    /// <summary>
    /// A square holding slot: dark glass fill, a quiet hairline frame and a
    /// thin tint of the border colour, with an optional glow.
    /// </summary>
    public static StyleBoxFlat SlotStyle(
        Color border,
        float tint,
        int width = 1,
        int shadow = 0)
    {
        // Worked example: tint 0.10 with border Amber gives a fill of (0.172, 0.168, 0.151,
        // 0.658), while tint 0 keeps the base glass. The border is made opaque first, so its own
        // alpha does not thin the tint.
        var fill = new Color(0.08f, 0.10f, 0.13f, 0.62f)
            .Lerp(new Color(border, 1f), tint);
        var style = Flat(fill, border, 0f, 0f, width, 4);
        if (shadow > 0)
        {
            style.ShadowColor = new Color(border, 0.28f);
            style.ShadowSize = shadow;
        }

        return style;
    }

    /// <summary>
    /// Translucent matching fill, crisp border and a soft room-light shadow for
    /// instrument modules, selected cards and other emphasized surfaces.
    /// </summary>
    public static StyleBoxFlat Glow(
        Color color,
        int border = 2,
        int shadow = 8,
        float fill = 0f)
    {
        // With the default fill of 0 the body is fully transparent, and only the border and shadow
        // show.
        var style = Flat(new Color(color, fill), color, 0f, 0f, border, 4);
        style.ShadowColor = new Color(color, 0.28f);
        style.ShadowSize = shadow;
        return style;
    }

    private static StyleBoxFlat Flat(
        Color fill,
        Color border,
        float horizontal,
        float vertical,
        int borderWidth = 1,
        int radius = 3)
    {
        var style = new StyleBoxFlat
        {
            BgColor = fill,
            BorderColor = border,
            CornerDetail = 4,
        };

        style.SetBorderWidthAll(borderWidth);
        style.SetCornerRadiusAll(radius);
        SetContentMargins(style, horizontal, vertical);
        return style;
    }

    private static void SetContentMargins(StyleBox style, float horizontal, float vertical)
    {
        if (style == null)
        {
            return;
        }

        style.ContentMarginLeft = horizontal;
        style.ContentMarginRight = horizontal;
        style.ContentMarginTop = vertical;
        style.ContentMarginBottom = vertical;
    }

    private static Theme Build()
    {
        // FontSize applies to every control that sets no size of its own. SectionTitle and
        // SubtitleLabel override it with 19 and 13.
        var theme = new Theme { DefaultFontSize = FontSize };

        // Panels: the dark HUD glass, matching the docked HUD overlay.
        var panel = Flat(new Color(0.06f, 0.07f, 0.08f, 0.55f), new Color(1f, 1f, 1f, 0.08f), 10f, 8f, 1, 4);
        // The same StyleBoxFlat instance serves both types, so changing a property on it at
        // runtime changes both.
        theme.SetStylebox("panel", "PanelContainer", panel);
        theme.SetStylebox("panel", "Panel", panel);

        theme.SetTypeVariation(FramePanel, "PanelContainer");
        theme.SetStylebox("panel", FramePanel, Framed());
        theme.SetStylebox("panel", "PopupPanel", Flat(
            new Color(0.05f, 0.06f, 0.07f, 0.96f), Line, 10f, 8f));
        theme.SetStylebox("panel", "TooltipPanel", Flat(
            new Color(0.04f, 0.05f, 0.06f, 0.95f), Line, 10f, 6f));

        // Recessed header strip: a faint lift with an amber accent along the
        // lower edge.
        var header = Flat(new Color(1f, 1f, 1f, 0.04f), Godot.Colors.Transparent, 12f, 6f, 0, 2);
        // Flat was given zero border width and a transparent colour, so only this lower edge is
        // drawn, in half-alpha amber.
        header.BorderWidthBottom = 1;
        header.BorderColor = new Color(Amber, 0.5f);
        theme.SetTypeVariation(HeaderPanel, "PanelContainer");
        theme.SetStylebox("panel", HeaderPanel, header);

        // Type scale, applied to every Label without per-node overrides:
        //   • title    = the display face at body size
        //   • section  = display face, larger — panel headings
        //   • subtitle = bold, smaller and dimmer detail under a title
        theme.SetColor("font_color", "Label", Text);
        theme.SetTypeVariation(TitleLabel, "Label");
        // Without TitleFont the variation keeps the inherited Label font, so titles still render
        // in the default face.
        if (TitleFont != null) theme.SetFont("font", TitleLabel, TitleFont);
        theme.SetColor("font_color", TitleLabel, Text);

        theme.SetTypeVariation(SectionTitle, "Label");
        if (TitleFont != null) theme.SetFont("font", SectionTitle, TitleFont);
        theme.SetFontSize("font_size", SectionTitle, 19);
        theme.SetColor("font_color", SectionTitle, Godot.Colors.White);

        theme.SetTypeVariation(SubtitleLabel, "Label");
        theme.SetFont("font", SubtitleLabel, BoldFont);
        theme.SetFontSize("font_size", SubtitleLabel, 13);
        theme.SetColor("font_color", SubtitleLabel, DimText);

        // Secondary text — hints and helper lines. Body-sized, but dimmer, so
        // supporting copy is subordinate to the headlines above it.
        theme.SetTypeVariation(SecondaryLabel, "Label");
        theme.SetColor("font_color", SecondaryLabel, DimText);

        foreach (var type in new[] { "Button", "OptionButton", "MenuButton" })
        {
            SetButtonStates(
                theme,
                type,
                ButtonStyle(ButtonState.Normal, 12f, 6f),
                ButtonStyle(ButtonState.Hover, 12f, 6f),
                ButtonStyle(ButtonState.Pressed, 12f, 6f),
                ButtonStyle(ButtonState.Disabled, 12f, 6f));
            theme.SetColor("font_color", type, Text);
            theme.SetColor("font_hover_color", type, Godot.Colors.White);
            theme.SetColor("font_pressed_color", type, PrimaryText);
            theme.SetColor("font_hover_pressed_color", type, PrimaryText);
            theme.SetColor("font_disabled_color", type, new Color(0.7f, 0.72f, 0.75f, 0.7f));
        }

        // A dedicated variation for section buttons (category rows and
        // columns); tab bars take the tab styles from AddControls().
        AddSectionButton(theme);

        theme.SetTypeVariation(SlotButton, "Button");
        SetButtonStates(
            theme,
            SlotButton,
            SlotStyle(new Color(1f, 1f, 1f, 0.16f), 0f),
            SlotStyle(new Color(Amber, 0.75f), 0.06f, 1, 4),
            SlotStyle(Amber, 0.10f, 2, 6),
            SlotStyle(new Color(1f, 1f, 1f, 0.08f), 0f));

        AddControls(theme);

        return theme;
    }

    private static void AddControls(Theme theme)
    {
        // A missing texture leaves the engine's default icon for that item.
        void Icon(string item, string type, string file)
        {
            if (InterfaceTextureCatalog.Load(file + ".png") is { } texture)
            {
                theme.SetIcon(item, type, texture);
            }
        }

        // Tabs: the selected tab gets a faint amber ground and a thick amber
        // bar along its lower edge; square corners throughout.
        var selected = Flat(
            new Color(Amber, 0.14f), Godot.Colors.Transparent, 14f, 6f, 0, 0);
        selected.BorderWidthBottom = 3;
        selected.BorderColor = Amber;

        var unselected = Flat(Godot.Colors.Transparent, Godot.Colors.Transparent, 14f, 6f, 0, 0);
        unselected.BorderWidthBottom = 1;
        unselected.BorderColor = new Color(1f, 1f, 1f, 0.12f);

        // Hover previews the amber bar without committing to it.
        var hovered = Flat(new Color(1f, 1f, 1f, 0.09f), Godot.Colors.Transparent, 14f, 6f, 0, 0);
        hovered.BorderWidthBottom = 2;
        hovered.BorderColor = new Color(Amber, 0.6f);

        var tabPanel = Flat(new Color(0f, 0f, 0f, 0.18f), Godot.Colors.Transparent, 10f, 10f, 0, 0);

        // Both TabContainer's own strip and the standalone TabBar get the
        // same tab styles.
        foreach (var type in new[] { "TabContainer", "TabBar" })
        {
            theme.SetStylebox("tab_selected", type, selected);
            theme.SetStylebox("tab_unselected", type, unselected);
            // Disabled tabs look the same as unselected ones.
            theme.SetStylebox("tab_disabled", type, unselected);
            theme.SetStylebox("tab_hovered", type, hovered);
            theme.SetStylebox("tab_focus", type, new StyleBoxEmpty());
            theme.SetColor("font_selected_color", type, PrimaryText);
            theme.SetColor("font_unselected_color", type, DimText);
            theme.SetColor("font_hovered_color", type, Godot.Colors.White);
        }

        theme.SetStylebox("panel", "TabContainer", tabPanel);

        theme.SetStylebox("normal", "LineEdit", Flat(
            new Color(0f, 0f, 0f, 0.38f), Line, 10f, 5f));
        theme.SetStylebox("read_only", "LineEdit", Flat(
            new Color(0f, 0f, 0f, 0.25f), new Color(1f, 1f, 1f, 0.08f), 10f, 5f));
        theme.SetStylebox("focus", "LineEdit", Flat(
            Godot.Colors.Transparent, Amber, 10f, 5f));
        theme.SetColor("font_color", "LineEdit", Text);

        // Lists stop at faint fill tints, so they read as one continuous
        // surface with the rest of the glass instead of a spreadsheet.
        var listPanel = Flat(
            new Color(0f, 0f, 0f, 0.28f), new Color(1f, 1f, 1f, 0.08f), 6f, 6f);
        var listHover = Flat(
            new Color(1f, 1f, 1f, 0.06f), Godot.Colors.Transparent, 8f, 4f, 0, 2);
        var listSelected = Flat(
            new Color(Amber, 0.16f), Godot.Colors.Transparent, 8f, 4f, 0, 2);
        listSelected.BorderWidthLeft = 2;
        listSelected.BorderColor = Amber;

        theme.SetStylebox("panel", "ItemList", listPanel);
        theme.SetStylebox("hovered", "ItemList", listHover);
        theme.SetStylebox("selected", "ItemList", listSelected);
        // One instance covers focused and unfocused selection, and Tree shares it below.
        theme.SetStylebox("selected_focus", "ItemList", listSelected);
        theme.SetStylebox("focus", "ItemList", new StyleBoxEmpty());
        theme.SetStylebox("cursor", "ItemList", new StyleBoxEmpty());
        theme.SetStylebox("cursor_unfocused", "ItemList", new StyleBoxEmpty());
        theme.SetColor("font_color", "ItemList", Text);

        // Selected cells already read on their own (fill + amber left
        // edge) — the grid behind them stays faint.
        theme.SetColor("guide_color", "ItemList", new Color(1f, 1f, 1f, 0.04f));

        theme.SetStylebox("panel", "Tree", listPanel);
        theme.SetStylebox("selected", "Tree", listSelected);
        theme.SetStylebox("selected_focus", "Tree", listSelected);

        theme.SetStylebox("panel", "PopupMenu", Flat(
            new Color(0.05f, 0.06f, 0.07f, 0.96f), Line, 6f, 6f, 1, 3));
        // PopupMenu hover shares the list hover box, so menu rows and list rows highlight alike.
        theme.SetStylebox("hover", "PopupMenu", listHover);

        // Scrollbars: quiet off-white grabber, amber when directly hovered.
        var scroll = Flat(new Color(1f, 1f, 1f, 0.04f), Godot.Colors.Transparent, 4f, 4f, 0, 3);
        var grabber = Flat(new Color(0.7f, 0.7f, 0.7f, 0.35f), Godot.Colors.Transparent, 4f, 4f, 0, 3);
        var grabberHot = Flat(new Color(Amber, 0.6f), Godot.Colors.Transparent, 4f, 4f, 0, 3);
        foreach (var type in new[] { "VScrollBar", "HScrollBar" })
        {
            theme.SetStylebox("scroll", type, scroll);
            theme.SetStylebox("scroll_focus", type, scroll);
            theme.SetStylebox("grabber", type, grabber);
            theme.SetStylebox("grabber_highlight", type, grabberHot);
            theme.SetStylebox("grabber_pressed", type, grabberHot);
        }

        theme.SetStylebox("separator", "HSeparator", new StyleBoxLine
        {
            Color = Line,
            Thickness = 1,
        });
        theme.SetConstant("separation", "HSeparator", 8);

        Icon("checked", "CheckBox", "check_on");
        Icon("unchecked", "CheckBox", "check_off");
        // Disabled checkboxes reuse the enabled textures unchanged.
        Icon("checked_disabled", "CheckBox", "check_on");
        Icon("unchecked_disabled", "CheckBox", "check_off");
        foreach (var type in new[] { "CheckBox", "CheckButton" })
        {
            foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" })
            {
                // Empty boxes leave only the check icon and the label, with no background or focus
                // frame in any state.
                theme.SetStylebox(state, type, new StyleBoxEmpty());
            }
        }

        Icon("arrow", "OptionButton", "arrow_down");
        theme.SetConstant("arrow_margin", "OptionButton", 8);

        Icon("close", "Window", "close_normal");
        Icon("close_pressed", "Window", "close_pressed");
    }

    private static void AddSectionButton(Theme theme)
    {
        // Hairline outline with a dim left accent; brightens on hover and
        // glows solid-edged amber when it is the current selection.
        var normal = Flat(new Color(1f, 1f, 1f, 0.025f), new Color(1f, 1f, 1f, 0.10f), 14f, 7f);
        normal.BorderWidthLeft = 4;
        normal.BorderColor = new Color(1f, 1f, 1f, 0.10f);

        var hover = Flat(new Color(1f, 1f, 1f, 0.09f), Line, 14f, 7f);
        hover.BorderWidthLeft = 4;
        hover.BorderColor = new Color(Amber, 0.55f);

        // Selected: amber body, thick key bar and an amber sheen.
        var selected = Flat(new Color(Amber, 0.22f), Amber, 14f, 7f);
        selected.BorderWidthLeft = 4;
        selected.ShadowColor = new Color(Amber, 0.30f);
        selected.ShadowSize = 6;

        theme.SetTypeVariation(SectionButton, "Button");
        // The pressed style doubles as the selected look. Disabled reuses normal, so a disabled
        // section button looks like a resting one. Font colours not set here, the disabled one
        // included, fall back to the Button entries from Build.
        SetButtonStates(theme, SectionButton, normal, hover, selected, normal);

        theme.SetColor("font_color", SectionButton, DimText);
        theme.SetColor("font_hover_color", SectionButton, Godot.Colors.White);
        theme.SetColor("font_pressed_color", SectionButton, PrimaryText);
        theme.SetColor("font_hover_pressed_color", SectionButton, PrimaryText);
    }

    private static void SetButtonStates(
        Theme theme,
        string type,
        StyleBox normal,
        StyleBox hover,
        StyleBox pressed,
        StyleBox disabled)
    {
        theme.SetStylebox("normal", type, normal);
        theme.SetStylebox("hover", type, hover);
        theme.SetStylebox("pressed", type, pressed);
        theme.SetStylebox("hover_pressed", type, pressed);
        theme.SetStylebox("disabled", type, disabled);

        // The default Godot focus rectangle would double the border.
        theme.SetStylebox("focus", type, new StyleBoxEmpty());
    }

    private enum ButtonState
    {
        Normal,
        Hover,
        Pressed,
        Disabled,
    }

    private static Font LoadFont()
    {
        // The packaged copy is tried first. The disk copy is read only when the packaged one is
        // absent or fails to load.
        var font = LoadPackagedFont() ?? LoadFontFromDisk();
        if (font == null)
        {
            return null;
        }

        // Every glyph the titles need, accented letters included. Be honest
        // about a missing glyph instead of shipping a visible placeholder box.
        const string required = "AZaz09àèéìòùÈ.,:%/";
        // One missing character drops the display face entirely, so no required character is ever
        // drawn from another face. The check runs before Fallbacks is assigned.
        for (var i = 0; i < required.Length; i++)
        {
            if (!font.HasChar(required[i]))
            {
                GD.PushWarning($"[UI] {FontPath} non ha il carattere '{required[i]}': i titoli usano il carattere normale.");
                return null;
            }
        }

        // Resolve any other glyph Science Gothic lacks through the fallback font.
        font.Fallbacks = new Godot.Collections.Array<Font> { ThemeDB.FallbackFont };
        return font;
    }

    private static FontFile LoadPackagedFont()
    {
        if (!ResourceLoader.Exists(PackagedFontPath))
        {
            return null;
        }

        // The resource is cached under CacheMode.Reuse, so a duplicate is returned. LoadFont later
        // assigns Fallbacks, and doing that on the cached object would change it for every other
        // user of the same path.
        return ResourceLoader.Load<FontFile>(
            PackagedFontPath,
            null,
            ResourceLoader.CacheMode.Reuse)?.Duplicate() as FontFile;
    }

    private static FontFile LoadFontFromDisk()
    {
        // The repository copy wins; otherwise the shared assets' Fonts folder
        // is used when the file exists there.
        var path = InterfaceTextureCatalog.RepositoryFile(FontPath);

        // Under the shared Fonts folder only the file name of FontPath is used; its directories
        // are dropped.
        if (path == null && SharedAssets.Root != null)
        {
            var shared = System.IO.Path.Combine(
                SharedAssets.Root,
                "Fonts",
                System.IO.Path.GetFileName(FontPath));
            path = System.IO.File.Exists(shared) ? shared : null;
        }

        if (path == null)
        {
            return null;
        }

        var font = new FontFile();
        // Any load error yields null, so LoadFont returns null as well and titles use the default
        // font.
        return font.LoadDynamicFont(path) == Error.Ok ? font : null;
    }
}
