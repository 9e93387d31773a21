/*
 * Verifies the flat window theme from HudStyle. Each listed type variation must have the same base
 * as in InterfaceTheme.Shared, and no stylebox may be texture-based or a FramedPanelStyle.
 * Specific styleboxes, colours, fonts and generated icons are checked against HudStyle values. It
 * then confirms per-node lookup: a control carrying the flat theme resolves flat styles, while a
 * sibling without its own theme still gets the FramedPanelStyle from the root theme. _Initialize
 * builds the two sibling controls, and _Process runs the checks once and quits with 0 on success
 * or 1 on the first failure.
 */
using TorvaRia.Client.UI;
using Godot;
using System;

namespace TorvaRia.Client.Tests;

public partial class FlatThemeCheck : SceneTree
{
    private int _frames;
    /// <summary>
    /// _flat carries its own theme, and _iron has none, so _iron's children resolve through
    /// Root.Theme; the last checks compare the two.
    /// </summary>
    private Control _flat, _iron;

    public FlatThemeCheck() => ProjectSettings.SetSetting("autoload/NetworkService", new Variant());

    public override void _Initialize()
    {
        // Setting the root theme first gives _iron a fallback and lets the shared theme act as the
        // reference for variation bases.
        Root.Theme = InterfaceTheme.Shared;
        _flat = new Control { Theme = HudStyle.WindowTheme };
        _flat.AddChild(new PanelContainer { Name = "Frame", ThemeTypeVariation = "FramePanel" });
        _flat.AddChild(new Button { Name = "Button", Text = "LOGIN" });
        _flat.AddChild(new CheckBox { Name = "Check" });
        Root.AddChild(_flat);
        _iron = new Control();
        _iron.AddChild(new PanelContainer { Name = "Frame", ThemeTypeVariation = "FramePanel" });
        Root.AddChild(_iron);
    }

    public override bool _Process(double delta)
    {
        // Waits until the third frame so both controls are in the tree before their theme lookups
        // are checked.
        if (++_frames < 3) return false;
        try
        {
            var theme = HudStyle.WindowTheme;
            // Each of the eight variations must keep the same base as in the shared theme, so
            // ThemeTypeVariation names used by screens resolve the same way under both themes.
            foreach (var variation in new[] { "FramePanel", "HeaderPanel", "SlotButton",
                                              "TitleLabel", "SectionTitle", "SubtitleLabel",
                                              "SecondaryLabel", "SectionButton" })
                Check(theme.GetTypeVariationBase(variation) == InterfaceTheme.Shared.GetTypeVariationBase(variation), "variante " + variation + " assente o con un'altra base");
            // Walks every stylebox of every type in the flat theme; finding one texture or framed
            // stylebox fails the run.
            foreach (var type in theme.GetStyleboxTypeList())
                foreach (var name in theme.GetStyleboxList(type))
                {
                    var style = theme.GetStylebox(name, type);
                    Check(style is not StyleBoxTexture && style is not FramedPanelStyle, type + "/" + name + " usa un'immagine");
                }
            var panel = theme.GetStylebox("panel", "FramePanel") as StyleBoxFlat;
            // The `as StyleBoxFlat` cast yields null for any other stylebox class, so the null
            // test also rejects a wrong style class.
            Check(panel != null && panel.CornerDetail == 1 && panel.BgColor.IsEqualApprox(HudStyle.PanelFill) && panel.BorderWidthTop == 2, "finestra col pannello base");
            var button = theme.GetStylebox("normal", "Button") as StyleBoxFlat;
            Check(button != null && button.CornerDetail == 1 && button.BorderColor.IsEqualApprox(HudStyle.SlotLine), "pulsante a riposo come la casella");
            var pressed = theme.GetStylebox("pressed", "Button") as StyleBoxFlat;
            Check(pressed != null && pressed.BorderColor.IsEqualApprox(HudStyle.Accent) && theme.GetColor("font_pressed_color", "Button").IsEqualApprox(HudStyle.Accent), "pulsante premuto d'accento");
            Check(theme.GetFont("font", "Button") == HudStyle.TitleFont, "pulsanti in Science Gothic");
            var category = theme.GetStylebox("pressed", "SectionButton") as StyleBoxFlat;
            Check(category != null && category.BorderColor.IsEqualApprox(HudStyle.Accent) && category.BorderWidthLeft == 3, "sezione scelta col filo d'accento");
            var field = theme.GetStylebox("focus", "LineEdit") as StyleBoxFlat;
            Check(field != null && field.BorderColor.IsEqualApprox(HudStyle.Accent), "campo col fuoco d'accento");
            var tab = theme.GetStylebox("tab_selected", "TabBar") as StyleBoxFlat;
            Check(tab != null && tab.BorderColor.IsEqualApprox(HudStyle.Accent), "scheda scelta d'accento");
            Check(theme.GetColor("font_color", "TitleLabel").IsEqualApprox(HudStyle.Amber) && theme.GetFont("font", "TitleLabel") == HudStyle.TitleFont, "titolo ambra in Science Gothic");
            Check(theme.GetColor("font_color", "SecondaryLabel").IsEqualApprox(HudStyle.Muted), "secondario grigio");
            Check(theme.GetColor("font_color", "LinkButton").IsEqualApprox(HudStyle.Accent), "collegamento d'accento");
            // The icons must be ImageTextures; pixel (8, 8) must be the accent colour on the
            // checked icon and must not be on the unchecked one.
            var checkedIcon = theme.GetIcon("checked", "CheckBox") as ImageTexture;
            var uncheckedIcon = theme.GetIcon("unchecked", "CheckBox") as ImageTexture;
            Check(checkedIcon is not null && uncheckedIcon is not null && checkedIcon.GetImage().GetPixel(8, 8).IsEqualApprox(HudStyle.Accent) && !uncheckedIcon.GetImage().GetPixel(8, 8).IsEqualApprox(HudStyle.Accent), "spunta disegnata, d'accento solo se accesa");
            var toggle = theme.GetIcon("checked", "CheckButton") as ImageTexture;
            // The toggle icon must be wider than it is tall.
            Check(toggle is not null && toggle.GetWidth() > toggle.GetHeight(), "interruttore disegnato");
            // The slider stylebox is read only when a grabber icon exists; otherwise slider stays
            // null and the next check fails.
            var slider = theme.GetIcon("grabber", "HSlider") is not null ? theme.GetStylebox("slider", "HSlider") as StyleBoxFlat : null;
            Check(slider is not null && slider.BgColor.IsEqualApprox(HudStyle.BarTrack), "cursore sul binario nero");
            // GetThemeStylebox on a node searches its ancestors' themes, so _flat's child finds
            // HudStyle.WindowTheme while _iron's child reaches Root.Theme.
            var flat = _flat.GetNode<PanelContainer>("Frame").GetThemeStylebox("panel");
            var iron = _iron.GetNode<PanelContainer>("Frame").GetThemeStylebox("panel");
            Check(flat is StyleBoxFlat f && f.CornerDetail == 1, "la schermata col tema piatto deve avere il pannello piatto");
            Check(iron is FramedPanelStyle, "la schermata accanto deve restare in ferro");
            var tested = _flat.GetNode<Button>("Button").GetThemeStylebox("normal") as StyleBoxFlat;
            Check(tested != null && tested.CornerDetail == 1, "pulsante della schermata piatto");
            // This is reference equality: the child must resolve the very icon object held by the
            // flat theme.
            Check(_flat.GetNode<CheckBox>("Check").GetThemeIcon("checked") == checkedIcon, "spunta della schermata disegnata");
            GD.Print("PASS flat theme: otto varianti coi nomi di InterfaceTheme, nessuno stile a immagini, pannelli e pulsanti a 45°, scelta e fuoco d'accento, titoli ambra, spunte e interruttori disegnati, tema per schermata sopra quello in ferro della finestra");
            Quit(0);
        }
        catch (Exception exception) { GD.PrintErr("FAIL flat theme: " + exception.Message); Quit(1); }
        // Always returns false; the run ends only through the Quit calls.
        return false;
    }

    /// <summary>
    /// The exception it throws is caught in _Process, which prints the message and quits with 1.
    /// </summary>
    private static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
}
