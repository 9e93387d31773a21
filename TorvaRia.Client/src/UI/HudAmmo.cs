/*
 * Maps HUD ammo slots to string kinds: a laser kind is its display name from LaserAmmunitionRules,
 * a missile kind is its catalog DataId, and the TryGet methods turn a kind back into a type by
 * linear search. Icon, DisplayName and DefinitionId each try the missile lookup first, then the
 * laser one. Load rebuilds a fixed array of SlotCount entries from a ConfigFile, and falls back to
 * Defaults when the file or key is missing. Save writes only that one key.
 */
using Godot;
using System.Collections.Generic;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>
/// Barra delle munizioni: 7 slot salvati nelle impostazioni.
/// Slot vuoto, laser o missile; due slot non mostrano la stessa munizione.
/// </summary>
internal static class HudAmmo
{
	public const int SlotCount = 7;
	public const string Missile = "missile";
	private const string Section = "hud";
	private const string Key = "ammo_slots";
	public static readonly LaserAmmunitionType[] Lasers =
	[
		LaserAmmunitionType.X1,
		LaserAmmunitionType.X2,
		LaserAmmunitionType.X3,
		LaserAmmunitionType.X4,
		LaserAmmunitionType.Syp2,
		LaserAmmunitionType.X6,
	];
	/// <summary>
	/// Lasers come first in Lasers order, followed by every missile in catalog order; 6 lasers and
	/// 3 missiles give 9 entries.
	/// </summary>
	public static IReadOnlyList<string> Kinds { get; } = BuildKinds();
	private static string[] BuildKinds()
	{
		var kinds = new string[Lasers.Length + MissileCatalog.All.Count];
		for (int i = 0; i < Lasers.Length; i++) kinds[i] = Kind(Lasers[i]);
		for (int i = 0; i < MissileCatalog.All.Count; i++)
			kinds[Lasers.Length + i] = MissileCatalog.All[i].DataId;
		return kinds;
	}

	/// Chiave dati condivisa col negozio.
	public static string Kind(MissileType type) => MissileCatalog.Get(type).DataId;
	/// <summary>
	/// Matches on DataId alone, so a laser display name never resolves here.
	/// </summary>
	public static bool TryGetMissile(string kind, out MissileDefinition definition)
	{
		foreach (var candidate in MissileCatalog.All)
		{
			if (candidate.DataId != kind) continue;
			definition = candidate;
			return true;
		}
		definition = null;
		return false;
	}
	public static string Kind(LaserAmmunitionType type) => LaserAmmunitionRules.DisplayName(type);
	/// <summary>
	/// Compares against Kind's output, so a saved kind must equal the current display name exactly.
	/// </summary>
	public static bool TryGetLaser(string kind, out LaserAmmunitionType type)
	{
		foreach (var candidate in Lasers)
		{
			if (Kind(candidate) != kind) continue;
			type = candidate;
			return true;
		}
		type = default;
		return false;
	}
	public static bool IsKnown(string kind) =>
		TryGetMissile(kind, out _) || TryGetLaser(kind, out _);

	public static string DisplayName(string kind) =>
		TryGetMissile(kind, out var definition) ? definition.Name : kind;

	/// Icona condivisa col negozio.
	public static Texture2D Icon(string kind)
	{
		if (TryGetMissile(kind, out var definition)) return InterfaceTextureCatalog.LoadItemIcon(definition.DataId);
		return TryGetLaser(kind, out var laser) ? InterfaceTextureCatalog.LoadItemIcon(ShopScreen.AmmoIconId(laser)) : null;
	}
	public static int DefinitionId(string kind)
	{
		if (TryGetMissile(kind, out var definition)) return definition.ItemDefinitionId;
		if (!TryGetLaser(kind, out var laser)) return 0;
		// The ids are keyed by type, not by position in Lasers: X6 and Syp2 sit in the opposite
		// order there. An unknown kind gives 0.
		return laser switch
		{
			LaserAmmunitionType.X1 => 2003,
			LaserAmmunitionType.X2 => 2004,
			LaserAmmunitionType.X3 => 2005,
			LaserAmmunitionType.X4 => 2006,
			LaserAmmunitionType.X6 => 2007,
			LaserAmmunitionType.Syp2 => 2008,
			_ => 0,
		};
	}
	public static string[] Defaults()
	{
		var slots = new string[SlotCount];
		System.Array.Fill(slots, string.Empty);
		for (int i = 0; i < Lasers.Length && i < SlotCount; i++)
			slots[i] = Kind(Lasers[i]);
		// With 6 lasers and 7 slots, slots 0–5 get lasers and slot 6 gets Missile.
		if (Lasers.Length < SlotCount) slots[Lasers.Length] = Missile;
		return slots;
	}
	public static string[] Load(string settingsPath)
	{
		var settings = new ConfigFile();
		if (settings.Load(settingsPath) != Error.Ok || !settings.HasSectionKey(Section, Key))
			return Defaults();
		string[] loaded = settings.GetValue(Section, Key).AsStringArray();
		var slots = new string[SlotCount];
		var used = new HashSet<string>();
		for (int i = 0; i < SlotCount; i++)
		{
			// A stored array shorter than SlotCount is padded with empty slots; a longer one is
			// cut off.
			string kind = i < loaded.Length ? loaded[i] : string.Empty;
			// used.Add runs only after IsKnown passes, so the first occurrence of a kind keeps its
			// slot and any later duplicate becomes empty.
			slots[i] = IsKnown(kind) && used.Add(kind) ? kind : string.Empty;
		}
		return slots;
	}
	public static void Save(string settingsPath, IReadOnlyList<string> slots)
	{
		var settings = new ConfigFile();
		// The result is ignored: a missing file leaves an empty ConfigFile, and an existing one
		// keeps its other sections when saved back.
		settings.Load(settingsPath);
		var values = new string[slots.Count];
		for (int i = 0; i < slots.Count; i++) values[i] = slots[i];
		settings.SetValue(Section, Key, values);
		if (settings.Save(settingsPath) != Error.Ok) GD.PushWarning("[UI] Impossibile salvare la barra delle munizioni.");
	}
	public static string Count(int value, bool compact = false)
	{
		if (value >= 1000000)
		{
			// Integer division keeps whole tenths of a million: 1,234,567 gives 12, then "1.2M";
			// 2,000,000 gives 20, then "2M".
			int units = value / 100000;
			return $"{units / 10.0:0.#}M";
		}
		// The compact form abbreviates from 10,000 ("12,345" becomes "12k"); otherwise from
		// 100,000 ("150,000" becomes "150k").
		if (value < (compact ? 10000 : 100000)) return value.ToString();
		return $"{value / 1000}k";
	}
}
