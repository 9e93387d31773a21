/*
 * Drives a headless Godot run through four passes of the interface theme: the login scene and a
 * built test window, first at 960x540 and then at 390x844. Each pass applies InterfaceTheme to the
 * root viewport, adds the screen and waits a few frames for layout. It then checks styleboxes,
 * icons and node order, and checks that controls and label text stay within their bounds. Checks
 * throw on the first failure, and _Process catches that, prints FAIL and quits with exit code 1; a
 * full run prints PASS and quits normally. When exactly one user argument is passed, each pass
 * also saves a PNG screenshot into that folder.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TorvaRia.Client.UI;

namespace TorvaRia.Client.Tests
{
    /// Prova il tema grafico: login e finestra a 960x540 ed a 390x844,
    /// stili piatti dei controlli e testi dentro i controlli.
    ///   Godot --headless --path Client -s Tests/InterfaceThemeCheck.cs
    public partial class InterfaceThemeCheck : SceneTree
    {
        /// <summary>
        /// Viewport sizes, tried in order; _size indexes this array, so each added entry adds one
        /// login pass and one window pass.
        /// </summary>
        private static readonly Vector2I[] Sizes = { new(960, 540), new(390, 844) };
        /// <summary>
        /// Frames counted since the current pass began; reset to zero after each pass so that the
        /// next frame builds the next screen.
        /// </summary>
        private int _frames;
        private int _size;
        /// <summary>
        /// False for the login pass and true for the window pass at the same size; login always
        /// runs first.
        /// </summary>
        private bool _window;
        /// <summary>
        /// Screen under test; it is null between passes, so no checks run while it is being freed.
        /// </summary>
        private Control? _screen;

        /// <summary>
        /// Returning false keeps the main loop running, so the run ends only through Quit, on PASS
        /// or on FAIL.
        /// </summary>
        public override bool _Process(double delta)
        {
            try
            {
                // Frame 1 of a pass does the setup in this order: size, then theme, then screen,
                // so the screen is laid out with the theme and size already in place.
                if (++_frames == 1)
                {
                    Root.Size = Sizes[_size];
                    InterfaceTheme.Apply(Root);
                    _screen = _window ? BuildWindow() : LoadLogin();
                    Root.AddChild(_screen);
                    return false;
                }
                // Frames 2 to 5 only wait, which gives the containers time to lay out before
                // rectangles and sizes are read on frame 6.
                if (_frames < 6 || _screen == null)
                    return false;
                // Label used in messages and file names; for example, the login pass at size index
                // 0 gives login-960x540.
                string tag = (_window ? "window" : "login") + "-" + Sizes[_size].X + "x" + Sizes[_size].Y;
                if (_window)
                    CheckWindow(_screen);
                else
                    CheckLogin(_screen);
                // Every visible control of the screen must sit inside the viewport; any control
                // named Background is exempt, wherever it appears.
                foreach (Node node in Descendants(_screen))
                {
                    if (node is Control control && control.IsVisibleInTree() && node.Name != "Background")
                        CheckInside(control, tag);
                }
                // Capture runs after the checks, so a failing pass saves no image.
                Capture(tag + ".png");
                // The screen is queued for freeing, and _frames goes back to zero so that the next
                // frame builds the next pass.
                _screen.QueueFree();
                _screen = null;
                _frames = 0;
                // Pass order is login and then window at one size, after which _size advances and
                // the run goes back to login; with two sizes that makes four passes before PASS.
                if (!_window)
                {
                    _window = true;
                    return false;
                }
                if (++_size < Sizes.Length)
                {
                    _window = false;
                    return false;
                }
                GD.Print("PASS interface theme: login con fondale e logo, finestra col tema piatto dell'HUD, "
                    + "controlli, caselle, spunte e tooltip piatti, testi dentro i controlli, 960x540 e 390x844");
                Quit();
            }
            catch (Exception ex)
            {
                // Any exception thrown by a check or by a call inside one ends the run here with
                // exit code 1.
                GD.PrintErr("FAIL interface theme: " + ex.Message);
                Quit(1);
            }
            return false;
        }

        /// <summary>
        /// Instantiates the login scene fresh for each login pass; the caller adds it to the tree.
        /// </summary>
        private static Control LoadLogin() =>
            GD.Load<PackedScene>("res://Scenes/UI/LoginScreen.tscn").Instantiate<Control>();

        /// <summary>
        /// Runs after layout, because the positions compared here come from GetGlobalRect.
        /// </summary>
        private static void CheckLogin(Control login)
        {
            Check(login.GetNodeOrNull<TextureRect>("Background")?.Texture != null, "fondale del login assente");
            // Child 0 is drawn first, so the backdrop stays behind every later sibling.
            Check(login.GetChild(0).Name == "Background", "il fondale deve stare dietro a tutto");
            TextureRect? logo = login.GetNodeOrNull<TextureRect>("CenterContainer/Column/Logo");
            Check(logo?.Texture != null, "logo assente");
            PanelContainer panel = login.GetNode<PanelContainer>("CenterContainer/Column/LoginPanel");
            // The logo's bottom edge must not go past the panel's top edge by more than half a
            // pixel; logo! relies on the logo check above having already thrown if the logo was
            // missing.
            Check(logo!.GetGlobalRect().End.Y <= panel.GetGlobalRect().Position.Y + 0.5f,
                "il logo deve stare sopra il pannello");
            Check(!panel.GetNode<Label>("Margin/Fields/TitleLabel").Visible, "il titolo scritto va nascosto col logo");
            // A panel counts as flat here only if it is a StyleBoxFlat with CornerDetail 1 and the
            // HudStyle.PanelFill background.
            Check(panel.GetThemeStylebox("panel") is StyleBoxFlat frame && frame.CornerDetail == 1
                && frame.BgColor.IsEqualApprox(HudStyle.PanelFill), "pannello del login senza il pannello piatto");
            Button login_button = panel.GetNode<Button>("Margin/Fields/LoginButton");
            // The text must be exactly LOGIN, and both the normal and the disabled style must be
            // StyleBoxFlat with CornerDetail 1.
            Check(login_button.Text == "LOGIN" && login_button.GetThemeStylebox("normal") is StyleBoxFlat button
                && button.CornerDetail == 1 && login_button.GetThemeStylebox("disabled") is StyleBoxFlat d && d.CornerDetail == 1,
                "pulsante LOGIN non piatto");
            Check(panel.GetNode<CheckBox>("Margin/Fields/RememberCheck").GetThemeIcon("checked") is ImageTexture,
                "spunta del login non disegnata");
            // Text width is checked only inside the panel, not across the whole login screen.
            CheckFits(panel);
        }

        private static void CheckWindow(Control window)
        {
            // These paths match the node names given in BuildWindow, so renaming a node on one
            // side breaks the lookup.
            Control panel = window.GetNode<Control>("Center/Window");
            Check(panel.GetThemeStylebox("panel") is StyleBoxFlat frame && frame.CornerDetail == 1
                && frame.BgColor.IsEqualApprox(HudStyle.PanelFill), "finestra senza il pannello piatto dell'HUD");
            CheckFlat(window.GetNode<Control>("Center/Window/Rows/Header").GetThemeStylebox("panel"), "barra del titolo");
            Button button = window.GetNode<Button>("Center/Window/Rows/Buttons/Normal");
            // All four state styles are read from the Normal button, so they come from the theme
            // and not from the overrides set on the sibling buttons.
            foreach (string state in new[] { "normal", "hover", "pressed", "disabled" })
                CheckFlat(button.GetThemeStylebox(state), "pulsante " + state);
            Button slot = window.GetNode<Button>("Center/Window/Rows/Slots/Slot");
            // Only the first slot is checked, in three states; no disabled style is required for
            // slots.
            foreach (string state in new[] { "normal", "hover", "pressed" })
                CheckFlat(slot.GetThemeStylebox(state), "casella " + state);
            CheckFlat(window.GetNode<Control>("Center/Window/Rows/Tooltip").GetThemeStylebox("panel"), "tooltip");
            Control tabs = window.GetNode<Control>("Center/Window/Rows/Tabs");
            CheckFlat(tabs.GetThemeStylebox("tab_selected"), "scheda scelta");
            CheckFlat(tabs.GetThemeStylebox("tab_unselected"), "scheda");
            Control search = window.GetNode<Control>("Center/Window/Rows/Fields/Search");
            CheckFlat(search.GetThemeStylebox("normal"), "campo di testo");
            CheckFlat(search.GetThemeStylebox("focus"), "campo di testo col fuoco");
            Control list = window.GetNode<Control>("Center/Window/Rows/List");
            CheckFlat(list.GetThemeStylebox("panel"), "lista");
            CheckFlat(list.GetThemeStylebox("selected"), "voce scelta");
            // The grabber belongs to the list's own vertical scrollbar, which is reached by
            // casting to ItemList.
            CheckFlat(((ItemList)list).GetVScrollBar().GetThemeStylebox("grabber"), "barra di scorrimento");
            // Spunte disegnate e senza il fondo opaco del pulsante.
            var check = window.GetNode<CheckBox>("Center/Window/Rows/Fields/Compatible");
            Check(check.GetThemeIcon("checked") is ImageTexture && check.GetThemeIcon("unchecked") is ImageTexture
                && check.GetThemeStylebox("normal") is StyleBoxEmpty, "casella di spunta non disegnata o con fondo da pulsante");
            // Tendina con la freccia del kit, non il triangolino di default.
            var option = window.GetNode<OptionButton>("Center/Window/Rows/Fields/Config");
            // Compared with ==, so the theme's arrow must be the same texture object that
            // InterfaceTextureCatalog.Load returns.
            Check(option.GetThemeIcon("arrow") == InterfaceTextureCatalog.Load("arrow_down.png"), "freccia della tendina diversa da arrow_down");
            // Titoli in Science Gothic.
            Check(InterfaceTheme.TitleFont != null, "Science Gothic per i titoli non caricato");
            CheckFits(window);
        }

        /// Lo stile e' piatto.
        private static void CheckFlat(StyleBox? style, string name) =>
            Check(style is StyleBoxFlat, name + ": stile " + style?.GetType().Name + " invece di piatto");

        /// <summary>
        /// Labels that wrap or clip are skipped; every other visible label must fit its text on a
        /// single line.
        /// </summary>
        private static void CheckFits(Node root)
        {
            foreach (Node node in Descendants(root))
            {
                if (node is Label label && label.Visible && label.AutowrapMode == TextServer.AutowrapMode.Off
                    && !label.ClipText)
                {
                    // Width is measured with the label's own theme font and font size and with no
                    // width limit (-1), which gives the length of the text on one line.
                    float width = label.GetThemeFont("font").GetStringSize(
                        label.Text, HorizontalAlignment.Left, -1, label.GetThemeFontSize("font_size")).X;
                    // One pixel of slack applies: text 120.6 px wide in a 120 px label passes,
                    // while 121.2 px fails.
                    Check(width <= label.Size.X + 1, $"«{label.Text}» largo {width:F0} esce dai suoi {label.Size.X:F0} px");
                }
            }
        }

        /// Lo stylebox usa la texture del kit e i margini del suo JSON.
        private static void CheckNineSlice(StyleBox style, string name)
        {
            if (style is not StyleBoxTexture slice)
                throw new InvalidOperationException(name + ": stylebox " + style?.GetType().Name + " invece di StyleBoxTexture");
            Texture2D? texture = InterfaceTextureCatalog.Load(name + ".png");
            Check(texture != null && slice.Texture == texture, name + ": texture diversa da " + name + ".png");
            string json = Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "TorvaRia.Shared",
                "Assets", "UI", "Interface", name + ".json");
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(json));
            float horizontal = document.RootElement.GetProperty("texture_margin_left").GetSingle();
            float vertical = document.RootElement.GetProperty("content_margin_top").GetSingle();
            Check(Mathf.IsEqualApprox(slice.TextureMarginLeft, horizontal)
                && Mathf.IsEqualApprox(slice.GetContentMargin(Side.Top), vertical),
                $"{name}: margini {slice.TextureMarginLeft}/{slice.GetContentMargin(Side.Top)} invece di {horizontal}/{vertical}");
        }

        /// Finestra di prova: uno schermo pieno con la finestra al centro.
        private static Control BuildWindow()
        {
            // The full-rect root lets the CenterContainer below fill the viewport and center the
            // window at both sizes.
            var screen = new Control { Name = "Screen" };
            screen.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            // This unnamed dark backdrop is not exempt from CheckInside, unlike the login
            // Background; being anchored to the full rect, it fits the viewport.
            screen.AddChild(new ColorRect { Color = new Color(0.04f, 0.06f, 0.10f), AnchorRight = 1, AnchorBottom = 1 });
            var center = new CenterContainer { Name = "Center", AnchorRight = 1, AnchorBottom = 1 };
            screen.AddChild(center);
            // Theme type variation names select the styles that CheckWindow later reads from these
            // nodes.
            var panel = new PanelContainer { Name = "Window", ThemeTypeVariation = "FramePanel" };
            center.AddChild(panel);
            var rows = new VBoxContainer { Name = "Rows" };
            rows.AddThemeConstantOverride("separation", 10);
            panel.AddChild(rows);
            var header = new PanelContainer { Name = "Header", ThemeTypeVariation = "HeaderPanel" };
            header.AddChild(new Label { Text = "INVENTARIO · NAVE", ThemeTypeVariation = "TitleLabel" });
            rows.AddChild(header);
            var tabs = new TabBar { Name = "Tabs" };
            foreach (string tab in new[] { "Nave", "Magazzino", "Moduli", "Droni" })
                tabs.AddTab(tab);
            rows.AddChild(tabs);
            var buttons = new HBoxContainer { Name = "Buttons" };
            rows.AddChild(buttons);
            buttons.AddChild(new Button { Name = "Normal", Text = "Equipaggia" });
            var hover = new Button { Name = "Hover", Text = "Ripara" };
            // The hover look is forced by copying the theme's hover stylebox into normal, so the
            // screenshot shows it without a mouse.
            hover.AddThemeStyleboxOverride("normal", HudStyle.WindowTheme.GetStylebox("hover", "Button"));
            buttons.AddChild(hover);
            buttons.AddChild(new Button { Name = "Pressed", Text = "Attivo", ToggleMode = true, ButtonPressed = true });
            buttons.AddChild(new Button { Name = "Disabled", Text = "Vendi", Disabled = true });
            var slots = new HBoxContainer { Name = "Slots" };
            rows.AddChild(slots);
            // Each tuple holds the name, the pressed state and whether to paint the hover style as
            // normal: one plain slot, one that looks hovered and one selected.
            var slotStates = new[] { ("Slot", false, false), ("SlotHover", false, true), ("SlotSelected", true, false) };
            foreach ((string name, bool pressed, bool hoveredStyle) in slotStates)
            {
                var slot = new Button { Name = name, ThemeTypeVariation = "SlotButton",
                    CustomMinimumSize = new Vector2(72, 72), ToggleMode = true, ButtonPressed = pressed };
                if (hoveredStyle)
                    slot.AddThemeStyleboxOverride("normal", HudStyle.WindowTheme.GetStylebox("hover", "SlotButton"));
                slots.AddChild(slot);
            }
            var fields = new HBoxContainer { Name = "Fields" };
            rows.AddChild(fields);
            fields.AddChild(new LineEdit { Name = "Search", Text = "cannone", CustomMinimumSize = new Vector2(180, 0) });
            var config = new OptionButton { Name = "Config" };
            config.AddItem("Config 1 · in uso");
            config.AddItem("Config 2");
            fields.AddChild(config);
            fields.AddChild(new CheckBox { Name = "Compatible", Text = "Solo compatibili", ButtonPressed = true });
            fields.AddChild(new CheckBox { Name = "ByTier", Text = "Per tier" });
            rows.AddChild(new HSeparator { Name = "Separator" });
            var list = new ItemList { Name = "List", CustomMinimumSize = new Vector2(0, 110) };
            foreach (string mission in new[] { "Pattuglia di settore 1-2", "Recupero cache aliena",
                "Scorta al cargo", "Raffinazione: 50 pyronite", "Caccia allo Streuner", "Difesa della stazione" })
                list.AddItem(mission);
            // Selecting the fourth mission makes the list draw its selected style.
            list.Select(3);
            rows.AddChild(list);
            var box = new PanelContainer { Name = "Tooltip", ThemeTypeVariation = "TooltipPanel" };
            box.AddChild(new Label { Text = "Scudo Aegis Shell A2 · assorbe il 50% del danno" });
            rows.AddChild(box);
            return screen;
        }

        private void CheckInside(Control control, string label)
        {
            // Half a pixel of tolerance on every edge absorbs rounding from container layout.
            Rect2 rect = control.GetGlobalRect();
            Vector2 viewport = Root.GetVisibleRect().Size;
            Check(rect.Position.X >= -0.5f && rect.Position.Y >= -0.5f && rect.End.X <= viewport.X + 0.5f
                && rect.End.Y <= viewport.Y + 0.5f, $"{label}: {control.Name} {rect} fuori da {viewport}");
        }

        private void Capture(string name)
        {
            // Screenshots are optional: exactly one user argument, given after -- on the command
            // line, is read as the output folder; any other count skips capture.
            string[] args = OS.GetCmdlineUserArgs();
            if (args.Length != 1)
                return;
            Directory.CreateDirectory(args[0]);
            using Image? image = Root.GetTexture().GetImage();
            string path = Path.Combine(args[0], name);
            // A SavePng result other than Error.Ok fails the run like any other check.
            Check(image!.SavePng(path) == Error.Ok, "cattura non salvata");
            GD.Print("CAPTURE " + path);
        }

        /// <summary>
        /// Every check throws on failure, so the first failed condition stops the run and its
        /// message reaches the FAIL line.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Depth-first, with each node yielded before its children; the starting node itself is not
        /// yielded.
        /// </summary>
        private static IEnumerable<Node> Descendants(Node node)
        {
            foreach (Node child in node.GetChildren())
            {
                yield return child;
                foreach (Node c in Descendants(child))
                    yield return c;
            }
        }
    }
}
