using System;
using System.Collections.Generic;
using Godot;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>Stato di un pulsante del telefono.</summary>
internal readonly record struct MobilePadState(
    Texture2D? Icon,
    string Label,
    string Count,
    float Cooldown,
    bool Active,
    bool Enabled,
    bool Present);

/// <summary>
/// Dove ciascun pulsante sta nel cerchio del telefono, quale azione vi è assegnata e come la
/// disposizione si carica e si salva.
/// </summary>
internal static class MobilePadLayout
{
    /// <summary>
    /// This must equal the length of Slots, which SlotCentre indexes. Defaults also writes up to
    /// index 9.
    /// </summary>
    public const int SlotCount = 10;
    public const float ButtonSide = 52f;

    /// <summary>Il raggio dell'arco interno dei pulsanti.</summary>
    public const float InnerRadius = 124f;

    /// <summary>Il raggio dell'arco esterno dei pulsanti.</summary>
    public const float OuterRadius = 188f;

    // Raggio e gradi di ciascuno slot: due archi, da sinistra verso l'alto.
    private static readonly (float Radius, float Degrees)[] Slots =
    {
        (InnerRadius, 168f), (InnerRadius, 202f), (InnerRadius, 236f), (InnerRadius, 270f),
        (OuterRadius, 164f), (OuterRadius, 185f), (OuterRadius, 206f), (OuterRadius, 227f), (OuterRadius, 248f), (OuterRadius, 270f),
    };

    /// <summary>Dove il pulsante <paramref name="slot"/> ha il proprio centro attorno a <paramref name="stick"/>.</summary>
    public static Vector2 SlotCentre(Vector2 stick, int slot)
    {
        // An out-of-range slot returns the stick centre instead of throwing.
        if (slot < 0 || slot >= SlotCount) return stick;
        // Screen y grows downward, so 270° is straight up and 180° is left. For example, slot 3
        // sits at (0, -124) from the stick.
        return stick + Vector2.FromAngle(Mathf.DegToRad(Slots[slot].Degrees)) * Slots[slot].Radius;
    }

    /// <summary>Le azioni dei comandi fissi.</summary>
    public const string Fire = "cmd:fire";
    public const string Missile = "cmd:missile";
    public const string Gate = "cmd:gate";
    public const string Config = "cmd:cfg";
    public const string Array = "cmd:array";
    public const string Weave = "cmd:weave";
    public const string LockNpc = "cmd:lockNpc";
    public const string LockPvp = "cmd:lockPvp";
    public const string Veil = "veil";

    private static readonly string[] Commands =
        { Fire, Missile, Gate, Config, Array, Weave, LockNpc, LockPvp };

    private const string AmmoPrefix = "ammo:";
    private const string ModulePrefix = "module:";
    private const string AbilityPrefix = "ability:";

    /// <summary>Tasti speciali quanti gli slot di capacità su uno scafo.</summary>
    public const int AbilitySlots = 3;

    /// <summary>Il pulsante sul tipo laser <paramref name="kind"/>, come identità per la disposizione.</summary>
    public static string Ammo(string kind) => AmmoPrefix + kind;

    /// <summary>Il pulsante su <paramref name="moduleId"/>, come identità per la disposizione.</summary>
    public static string Module(string moduleId) => ModulePrefix + moduleId;

    /// <summary>Il tasto speciale dello scafo in posizione <paramref name="hullSlot"/>, come identità per la disposizione.</summary>
    public static string Ability(int hullSlot) => AbilityPrefix + hullSlot;

    /// <summary>Il tipo laser di un pulsante munizioni, oppure falso.</summary>
    public static bool TryAmmo(string action, out string kind) => TryPrefix(action, AmmoPrefix, out kind);

    /// <summary>L'identificativo del modulo di un pulsante corrispondente, oppure falso.</summary>
    public static bool TryModule(string action, out string moduleId) => TryPrefix(action, ModulePrefix, out moduleId);

    /// <summary>Lo slot dello scafo di un pulsante del tasto speciale, oppure falso.</summary>
    public static bool TryAbility(string action, out int hullSlot)
    {
        hullSlot = -1;
        // Only 0 to AbilitySlots - 1 is accepted, so "ability:3" and "ability:x" fail.
        return TryPrefix(action, AbilityPrefix, out string number)
            && int.TryParse(number, out hullSlot) && hullSlot >= 0 && hullSlot < AbilitySlots;
    }

    private static bool TryPrefix(string action, string prefix, out string rest)
    {
        rest = string.Empty;
        // A bare prefix with nothing after it is rejected. Matching is ordinal.
        if (action is null || !action.StartsWith(prefix, StringComparison.Ordinal) || action.Length == prefix.Length)
            return false;
        rest = action[prefix.Length..];
        return true;
    }

    /// <summary>Se l'azione esiste per davvero, fra comandi, abilità, velo, munizioni e moduli posseduti.</summary>
    public static bool IsKnown(string action, IReadOnlyList<string> tacticalModuleIds)
    {
        if (string.IsNullOrEmpty(action)) return false;
        // Commands, veil and ability slots are known for any ship. Modules count only when they
        // appear in the given list.
        if (action == Veil || System.Array.IndexOf(Commands, action) >= 0 || TryAbility(action, out _)) return true;
        if (TryAmmo(action, out string kind)) return HudAmmo.IsKnown(kind);
        if (!TryModule(action, out string moduleId)) return false;
        foreach (string id in tacticalModuleIds)
            if (id == moduleId) return true;
        return false;
    }

    /// <summary>Ogni azione che un pulsante può ricevere, per la disposizione salvata.</summary>
    public static List<string> AllActions(IEnumerable<string> tacticalModuleIds)
    {
        // The order is commands, abilities, veil, modules, then ammo kinds.
        var result = new List<string>(Commands);
        for (int i = 0; i < AbilitySlots; i++) result.Add(Ability(i));
        result.Add(Veil);
        foreach (string id in tacticalModuleIds) result.Add(Module(id));
        foreach (string kind in HudAmmo.Kinds) result.Add(Ammo(kind));
        return result;
    }

    /// <summary>La disposizione d'origine.</summary>
    public static string[] Defaults()
    {
        var slots = new string[SlotCount]; System.Array.Fill(slots, "");
        slots[0] = Missile; slots[1] = Ability(0); slots[2] = Ability(1); slots[3] = Gate;
        string[] kinds = HudAmmo.Defaults();
        // At most four ammo kinds go into outer-arc slots 4–7, and only kinds that resolve to a
        // laser type. The other slots stay empty.
        for (int i = 0; i < 4 && i < kinds.Length; i++)
            if (kinds[i].Length > 0 && HudAmmo.TryGetLaser(kinds[i], out LaserAmmunitionType _)) slots[4 + i] = Ammo(kinds[i]);
        slots[8] = Config; slots[9] = Array;
        return slots;
    }

    private const string Section = "hud_mobile";
    private const string Key = "pad";

    /// <summary>Le azioni assegnate a ogni slot, le ignote e le doppie sostituite da vuoto e da una sola volta.</summary>
    public static string[] Load(string settingsPath, Func<string, bool> isKnown)
    {
        var settings = new ConfigFile();
        // A missing or unreadable file, or an absent key, gives the defaults. A saved layout of
        // all-empty slots still loads as empty.
        if (settings.Load(settingsPath) != Error.Ok || !settings.HasSectionKey(Section, Key)) return Defaults();
        string[] raw = settings.GetValue(Section, Key, new Variant()).AsStringArray();
        var slots = new string[SlotCount];
        var seen = new HashSet<string>();
        for (int i = 0; i < SlotCount; i++)
        {
            // A shorter stored list is padded with empty slots, and entries beyond SlotCount are
            // ignored.
            string action = i < raw.Length ? raw[i] : "";
            // seen.Add runs only after the action is found known, so the first occurrence wins and
            // later duplicates become empty.
            slots[i] = action.Length > 0 && isKnown(action) && seen.Add(action) ? action : "";
        }
        return slots;
    }

    public static void Save(string settingsPath, IReadOnlyList<string> slots)
    {
        var settings = new ConfigFile();
        // The load result is ignored. A missing file starts empty, and an existing one keeps its
        // other sections.
        settings.Load(settingsPath);
        var stored = new string[SlotCount];
        // Null entries are stored as empty, and the list is padded to SlotCount.
        for (int i = 0; i < SlotCount; i++) stored[i] = i < slots.Count ? slots[i] ?? "" : "";
        settings.SetValue(Section, Key, stored);
        // A failed save only warns, and the layout in memory is unchanged.
        if (settings.Save(settingsPath) != Error.Ok)
            GD.PushWarning("[UI] Impossibile salvare i pulsanti del telefono.");
    }

    /// <summary>Assegna <paramref name="action"/> a <paramref name="slot"/>, spostandone l'eventuale precedente sede.</summary>
    public static void Assign(string[] slots, int slot, string action)
    {
        if (slot < 0 || slot >= slots.Length) return;
        action ??= "";
        // An empty action is never searched for, so clearing a slot moves nothing else.
        int elsewhere = action.Length == 0 ? -1 : System.Array.IndexOf(slots, action);
        // The slots swap so that each action appears once. For example, with Fire at 2 and Gate at
        // 5, assigning Fire to 5 leaves Gate at 2.
        if (elsewhere >= 0 && elsewhere != slot) slots[elsewhere] = slots[slot];
        slots[slot] = action;
    }
}
