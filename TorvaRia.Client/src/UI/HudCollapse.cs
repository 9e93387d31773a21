/*
 * Keeps the set of HUD panels collapsed to icons in a local ConfigFile, as a string list under
 * section "hud", key "collapsed". It also builds each panel's minimize button and the icon button
 * that stands in for it. Load uses the defaults only when the file fails to load or the key is
 * absent. A saved empty list means nothing is collapsed. Save first reloads the file so other
 * sections survive, then writes the keys in sorted order. Icon prefers a dedicated hud_ texture
 * and otherwise maps the four known panel keys to other catalog icons.
 */
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>Riduzione a icona dei riquadri dell'HUD. Preferenza di interfaccia locale: non
/// attraversa il server.</summary>
internal static class HudCollapse
{
    public const string Mission = "mission";
    public const string Booster = "booster";
    public const string Minimap = "minimap";
    public const string Actions = "actions";

    /// <summary>
    /// These panels start collapsed on mobile when passed as the defaults to Load.
    /// </summary>
    public static readonly string[] MobileDefaults = { Mission, Booster };

    private const string Section = "hud";
    private const string Key = "collapsed";
    public const float IconSide = 40f;

    public static System.Collections.Generic.HashSet<string> Load(
        string settingsPath,
        System.Collections.Generic.IReadOnlyCollection<string> defaults = null)
    {
        var collapsed = new System.Collections.Generic.HashSet<string>();
        var settings = new ConfigFile();
        // A failed load or a missing key both fall back to the defaults. With null defaults the
        // result is an empty set.
        if (settings.Load(settingsPath) != Error.Ok || !settings.HasSectionKey(Section, Key))
        {
            if (defaults != null) collapsed.UnionWith(defaults);
            return collapsed;
        }
        // Keys are copied into a set, so duplicate entries in the file collapse to one.
        foreach (string key in (string[])settings.GetValue(Section, Key, System.Array.Empty<string>()))
        {
            collapsed.Add(key);
        }
        return collapsed;
    }

    public static void Save(
        string settingsPath,
        System.Collections.Generic.IReadOnlyCollection<string> collapsed)
    {
        var settings = new ConfigFile();
        // The load result is ignored. A missing file starts empty and Save creates it, while an
        // existing file keeps its other sections.
        settings.Load(settingsPath);
        var keys = new string[collapsed.Count];
        int index = 0;
        foreach (string key in collapsed) keys[index++] = key;
        // Ordinal sorting makes the output independent of HashSet order, so {"mission","booster"}
        // is always written as ["booster","mission"].
        System.Array.Sort(keys, System.StringComparer.Ordinal);
        settings.SetValue(Section, Key, keys);
        if (settings.Save(settingsPath) != Error.Ok)
        {
            GD.PushWarning("[UI] Impossibile salvare i riquadri chiusi dell'HUD.");
        }
    }

    public static Button CollapseButton(string panelName)
    {
        var button = new Button
        {
            Name = "Collapse",
            Text = "–",
            TooltipText = "Riduci " + panelName + " a icona",
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(22f, 22f),
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        HudStyle.ApplyButton(button, HudStyle.Accent, 12);
        return button;
    }

    /// <summary>
    /// The key must be non-empty because key[0] is read, so "minimap" yields the node name
    /// "MinimapIcon". With no icon, the text falls back to the first three letters of the panel
    /// name in upper case ("Radar" becomes "RAD"). The button starts hidden.
    /// </summary>
    public static Button IconButton(string key, string panelName)
    {
        var button = new Button
        {
            Name = string.Concat(char.ToUpperInvariant(key[0]), key.Substring(1), "Icon"),
            Icon = Icon(key),
            Text = Icon(key) == null
                ? panelName.Substring(0, System.Math.Min(3, panelName.Length)).ToUpperInvariant()
                : string.Empty,
            ExpandIcon = true,
            IconAlignment = HorizontalAlignment.Center,
            TooltipText = "Apri " + panelName,
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(IconSide, IconSide),
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            MouseFilter = Control.MouseFilterEnum.Stop,
            Visible = false
        };
        HudStyle.ApplyButton(button, HudStyle.Accent, 10);
        return button;
    }

    public static Texture2D Icon(string key)
    {
        // If no hud_ texture exists, the known keys map to other catalog icons, and any other key
        // returns null.
        Texture2D icon = InterfaceTextureCatalog.Load("hud_" + key + ".png");
        return icon ?? key switch
        {
            Mission => InterfaceTextureCatalog.LoadItemIcon("xp"),
            Booster => InterfaceTextureCatalog.LoadItemIcon("hunter_chip"),
            Minimap => InterfaceTextureCatalog.Load("minimap_self@2x.png"),
            Actions => InterfaceTextureCatalog.LoadShopTabIcon("laser"),
            _ => null
        };
    }
}
