using System;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Tre bottoni accanto alla rosa CD: qualunque modulo da 1 A 3 equipaggiati — Scudo a Tre Barre, Modulo Veil, Modulo Flashback — premuto attiva il suo effetto dal cursore.
/// </summary>
internal static class ModuleSlots
{
    public const int Count = 3;
    /// <summary>
    /// Index i of Keys is the hotkey for slot i, so it must keep Count entries.
    /// </summary>
    public static readonly Key[] Keys = [Key.Q, Key.W, Key.E];

    public const string Veil = "optic_veil";

    /// <summary>
    /// Le celle vivono nel file delle impostazioni del cliente, come gli altri tasti del pilota.
    /// </summary>
    private const string Section = "hud";
    private const string SettingsKey = "module_slots";

    private const string DragKind = "tactical_module";

    /// <summary>
    /// Always returns Count entries. A missing or unreadable file gives empty slots, extra saved
    /// entries are ignored and short lists are padded with empty strings.
    /// </summary>
    public static string[] Load(string settingsPath)
    {
        string[] slots = Empty();
        var file = new ConfigFile();
        if (file.Load(settingsPath) != Error.Ok)
        {
            return slots;
        }
        string[] saved = file.GetValue(Section, SettingsKey, Array.Empty<string>()).AsStringArray();
        for (int i = 0; i < Count && i < saved.Length; i++)
        {
            slots[i] = saved[i] ?? string.Empty;
        }
        return slots;
    }

    public static void Save(string settingsPath, string[] slots)
    {
        var file = new ConfigFile();
        // The load result is ignored so that the file's other settings are kept when it exists,
        // and a new file is written when it does not.
        file.Load(settingsPath);
        file.SetValue(Section, SettingsKey, slots);
        if (file.Save(settingsPath) != Error.Ok)
        {
            GD.PushWarning("[UI] Impossibile salvare i tasti dei moduli tattici.");
        }
    }

    public static string[] Empty() => new[] { string.Empty, string.Empty, string.Empty };

    /// <summary>
    /// Il modulo della cella quando il pilota lo possiede, altrimenti la stringa vuota.
    /// </summary>
    public static string Usable(string[] slots, int index, Func<string, bool> owns)
    {
        // An out-of-range index or an empty cell gives an empty string, and owns is not called for
        // those.
        return index >= 0 && index < Count && slots[index].Length > 0 && owns(slots[index]) ? slots[index] : string.Empty;
    }

    /// <summary>
    /// Auto-piazzamento del login: i moduli arrivati col profilo entrano nelle prime celle libere, i tasti già a posto vincono.
    /// </summary>
    public static bool PlaceOwned(string[] slots, string[] modules, Func<string, bool> owns)
    {
        bool changed = false;
        foreach (string module in modules)
        {
            // Unowned modules and modules already in a cell are left alone.
            if (!owns(module) || Array.IndexOf(slots, module) >= 0)
            {
                continue;
            }
            for (int i = 0; i < Count; i++)
            {
                // A cell holding a module the pilot no longer owns counts as free. When no cell is
                // free, the module is not placed.
                if (slots[i].Length == 0 || !owns(slots[i]))
                {
                    slots[i] = module;
                    changed = true;
                    break;
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// Assegnazione con scambio: se il modulo stava in un'altra cella, prende il posto della cella di arrivo.
    /// </summary>
    public static bool Assign(string[] slots, int index, string module)
    {
        // Returns false when nothing changes, so callers can skip saving.
        if (index < 0 || index >= Count || slots[index] == module)
        {
            return false;
        }
        // Swap example: with [a, b, c], Assign(2, a) gives [c, b, a].
        int from = Array.IndexOf(slots, module);
        if (from >= 0)
        {
            slots[from] = slots[index];
        }
        slots[index] = module;
        return true;
    }

    /// <summary>
    /// Dati del trascinamento di un modulo, con la cella di partenza.
    /// </summary>
    public static Variant DragData(string module, int fromSlot) => new Godot.Collections.Dictionary
    {
        ["kind"] = DragKind,
        ["module"] = module,
        ["from"] = fromSlot,
    };

    public static bool TryReadDrag(Variant data, out string module)
    {
        module = string.Empty;
        if (data.VariantType != Variant.Type.Dictionary)
        {
            return false;
        }
        Godot.Collections.Dictionary payload = data.AsGodotDictionary();
        // The "from" cell is not read here. A drag with an empty module name is rejected.
        return payload.TryGetValue("kind", out Variant kind) && kind.AsString() == DragKind
            && payload.TryGetValue("module", out Variant named)
            && (module = named.AsString()).Length > 0;
    }

    public static Control DragPreview(Texture2D icon)
    {
        // The negative offset inside a holder centres the 44 px icon on the cursor.
        var preview = new TextureRect { Texture = icon, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, Size = new Vector2(44, 44), Position = new Vector2(-22, -22), Modulate = new Color(1f, 1f, 1f, 0.85f) };
        var holder = new Control();
        holder.AddChild(preview);
        return holder;
    }
}
