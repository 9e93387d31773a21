/*
 * Turns inventory entries sent by the server into what the hangar shows: a display name, an icon
 * id and texture, a tint colour, and a multi-line Italian description. A consumable map is built
 * once when the type is first used, from the HUD laser list and the missile catalog. Name, IconId,
 * IsKnown and the consumable texts all read that map. Describe first takes the name, then uses
 * IsKnown to reject ids missing from today's catalogs, then builds a text for each kind; generator
 * and weapon stats are read from the shared JSON equipment data. Quantities and stats are
 * formatted with Italian digit grouping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Ponte fra il catalogo del server e l&apos;interfaccia: nome, icona e
/// descrizione di ogni voce dell&apos;inventario, scritti nella tabella giusta.
/// </summary>
internal static class HangarItems
{
    /// <summary>
    /// Used with "N0" so that quantities get Italian grouping, e.g. 12345 becomes "12.345".
    /// </summary>
    private static readonly CultureInfo Italian = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>I nomi che non si ricavano dall&apos;id.</summary>
    private static readonly Dictionary<string, string> DisplayNames = new()
    {
        ["standard_pod"] = "Reaper",
        ["solaris_pod"] = "Dagger",
        ["repair_bot_r1"] = "Robot di riparazione R-1",
        ["repair_bot_r2"] = "Robot di riparazione R-2",
        ["repair_bot_r3"] = "Robot di riparazione R-3",
        ["repair_bot_r4"] = "Robot di riparazione R-4",
        ["cargo_compressor"] = "Compressore di stiva",
        ["rocket_turbo"] = "Turbina dei razzi",
        ["aim_assist_a1"] = "Assistente di mira A-1",
        ["aim_assist_a2"] = "Assistente di mira A-2",
        ["laser_resupply"] = "Rifornitore di munizioni",
        ["missile_resupply"] = "Rifornitore di razzi",
        ["optic_veil_v1"] = "Velo ottico V-1",
        ["optic_veil_v10"] = "Velo ottico V-10",
        ["optic_veil_v50"] = "Velo ottico V-50",
        ["return_navigator_j1"] = "Navigatore di rientro J-1",
        ["return_navigator_j2"] = "Navigatore di rientro J-2",
        ["cipher_keys"] = "Chiave cifrata",
        ["rift_tickets"] = "Ticket Rift",
    };

    /// <summary>
    /// I consumabili con la loro icona: laser e razzi dai cataloghi. Un id fuori
    /// di questa mappa non è un consumabile conosciuto.
    /// </summary>
    private static readonly Dictionary<int, string> ConsumableIcons = BuildConsumableIcons();

    /// <summary>
    /// Yields the pairs one by one, in the dictionary's own enumeration order, so the backing map
    /// is never handed out to callers.
    /// </summary>
    public static IEnumerable<(int definitionId, string iconId)> Consumables
    {
        get
        {
            foreach (var (definitionId, iconId) in ConsumableIcons)
            {
                yield return (definitionId, iconId);
            }
        }
    }

    /// <summary>Il laser che un id è, dal catalogo dell&apos;HUD.</summary>
    public static bool TryGetLaser(int definitionId, out LaserAmmunitionType type)
    {
        // A linear scan over every HUD laser: it resolves each laser's kind to a definition id and
        // stops at the first match, so if two lasers share an id, the earlier one wins.
        foreach (var laser in HudAmmo.Lasers)
        {
            if (HudAmmo.DefinitionId(HudAmmo.Kind(laser)) == definitionId)
            {
                type = laser;
                return true;
            }
        }

        // With no match, the out value is the enum default, and callers must check the return
        // value before using it.
        type = default;
        return false;
    }

    /// <summary>Il nome di un consumabile dal suo id.</summary>
    public static string ConsumableName(int definitionId)
    {
        // The generic missile ammunition id is checked before the missile catalog, and the catalog
        // before the lasers, so an id that matched more than one of them would take the first name
        // in this order.
        if (definitionId == MissileRules.AmmunitionItemDefinitionId)
        {
            return "Razzi";
        }

        if (MissileCatalog.TryGetByItem(definitionId, out var missile))
        {
            return missile.Name;
        }

        if (TryGetLaser(definitionId, out var laser))
        {
            return LaserAmmunitionRules.DisplayName(laser);
        }

        return UnknownName(definitionId);
    }

    /// <summary>
    /// Fallback label for any unresolved id, e.g. definition id 42 gives "Ignoto #42".
    /// </summary>
    private static string UnknownName(int definitionId) => $"Ignoto #{definitionId}";

    /// <summary>
    /// L&apos;oggetto appartiene al catalogo di oggi? Un id vecchio, cancellato o
    /// mal scritto viene riconosciuto qui invece che mostrato come un numero senza
    /// nome.
    /// </summary>
    public static bool IsKnown(InventoryEntryPacket item)
    {
        // Materials must map to a material data id and consumables must be keys of the consumable
        // map. Each module kind must belong to the matching equipment group, so a weapon id sent
        // as an EquipmentModule counts as unknown. Any other kind is unknown.
        return item.Kind switch
        {
            InventoryEntryKind.Material => ItemCraftCatalog.TryGetMaterialDataId(item.DefinitionId, out _),
            InventoryEntryKind.Consumable => ConsumableIcons.ContainsKey(item.DefinitionId),
            InventoryEntryKind.WeaponModule => ItemCraftCatalog.GroupOf(item.DefinitionId) == ItemCraftCatalog.EquipmentGroup.Weapon,
            InventoryEntryKind.EquipmentModule => ItemCraftCatalog.GroupOf(item.DefinitionId) == ItemCraftCatalog.EquipmentGroup.Generator,
            InventoryEntryKind.WingPodModule => ItemCraftCatalog.GroupOf(item.DefinitionId) == ItemCraftCatalog.EquipmentGroup.WingPod,
            InventoryEntryKind.CpuModule => ItemCraftCatalog.GroupOf(item.DefinitionId) == ItemCraftCatalog.EquipmentGroup.Cpu,
            _ => false,
        };
    }

    /// <summary>L&apos;entrata è un modulo d&apos;attrezzatura — laser, generatore, Wing-Pod o CPU.</summary>
    public static bool IsModule(InventoryEntryPacket item)
    {
        // Checks only the kind, never the catalog, so an unknown module id still counts as a
        // module here.
        return item.Kind is InventoryEntryKind.WeaponModule or InventoryEntryKind.EquipmentModule or InventoryEntryKind.WingPodModule or InventoryEntryKind.CpuModule;
    }

    /// <summary>
    /// L&apos;identificativo del disegno: quello base, o quello del livello
    /// scritto accanto per un Wing-Pod che ne ha uno.
    /// </summary>
    public static string IconId(InventoryEntryPacket item)
    {
        switch (item.Kind)
        {
            case InventoryEntryKind.Material:
                // An unmapped material still gets the generic "basic_material" drawing, while
                // unmapped consumables and equipment yield null.
                return ItemCraftCatalog.TryGetMaterialDataId(item.DefinitionId, out var material) ? material : "basic_material";
            case InventoryEntryKind.Consumable:
                return ConsumableIcons.TryGetValue(item.DefinitionId, out var consumable) ? consumable : null!;
            default:
                if (!ItemCraftCatalog.TryGetEquipmentDataId(item.DefinitionId, out var baseId))
                {
                    return null!;
                }

                // For a base id "foo" at UpgradeLevel 3, this gives "foo_lv3". That id is used
                // only for a Wing-Pod above level 0 whose levelled texture actually loads;
                // otherwise the base drawing is kept.
                var levelId = $"{baseId}_lv{item.UpgradeLevel}";
                return item.Kind == InventoryEntryKind.WingPodModule
                    && item.UpgradeLevel > 0
                    && InterfaceTextureCatalog.LoadItemIcon(levelId) is not null
                    ? levelId
                    : baseId;
        }
    }

    /// <summary>
    /// Resolves the id through IconId and then loads it, so a levelled Wing-Pod texture is
    /// requested twice, once as a check and once here.
    /// </summary>
    public static Texture2D Icon(InventoryEntryPacket item) => InterfaceTextureCatalog.LoadItemIcon(IconId(item));

    public static Color KindColor(InventoryEntryPacket item)
    {
        // Modules are tinted by kind and consumables by their icon id. The Syp-2 colour comes from
        // its laser volley profile. Unmatched consumables and unmatched kinds share the same grey.
        return item.Kind switch
        {
            InventoryEntryKind.WeaponModule => new Color(1f, 0.45f, 0.25f, 1f),
            InventoryEntryKind.EquipmentModule => new Color(0.25f, 0.8f, 1f, 1f),
            InventoryEntryKind.WingPodModule => new Color(0.35f, 0.95f, 0.55f, 1f),
            InventoryEntryKind.CpuModule => new Color(0.75f, 0.55f, 1f, 1f),
            InventoryEntryKind.Consumable => IconId(item) switch
            {
                "ammo_x1" => new Color(1f, 0.35f, 0.3f, 1f),
                "ammo_x2" => new Color(0.4f, 0.95f, 0.45f, 1f),
                "ammo_x3" => new Color(0.35f, 0.65f, 1f, 1f),
                "ammo_x4" => new Color(0.92f, 0.95f, 1f, 1f),
                "ammo_x5" => new Color(0.9f, 0.45f, 1f, 1f),
                "ammo_x6" => new Color(1f, 0.6f, 0.2f, 1f),
                "ammo_syp-2" => LaserVolley.AmmoColor(LaserVolley.ProfileFor(LaserAmmunitionType.Syp2)),
                "missile" => new Color(1f, 0.85f, 0.35f, 1f),
                _ => new Color(0.8f, 0.84f, 0.9f, 1f),
            },
            _ => new Color(0.8f, 0.84f, 0.9f, 1f),
        };
    }

    public static string Name(InventoryEntryPacket item)
    {
        // Consumable names come only from ConsumableName and never from the DisplayNames table.
        if (item.Kind == InventoryEntryKind.Consumable)
        {
            return ConsumableName(item.DefinitionId);
        }

        // Materials look up a material data id, and every other kind looks up an equipment data
        // id; a failed lookup leaves null.
        var id = item.Kind == InventoryEntryKind.Material
            ? (ItemCraftCatalog.TryGetMaterialDataId(item.DefinitionId, out var material) ? material : null)
            : (ItemCraftCatalog.TryGetEquipmentDataId(item.DefinitionId, out var equipment) ? equipment : null);
        if (string.IsNullOrEmpty(id))
        {
            return UnknownName(item.DefinitionId);
        }

        // Hand-written names take priority over the name derived from the id.
        if (DisplayNames.TryGetValue(id, out var display))
        {
            return display;
        }

        // Worked example for an id "plasma_cell-x2": the hyphen turns into a space, giving
        // "plasma_cell x2", and the split on underscores gives "plasma" and "cell x2". Both are
        // longer than three characters, so each only gets a capital first letter, giving "Plasma
        // Cell x2". RemoveEmptyEntries drops the empty pieces left by doubled underscores, so
        // every word has a first character to read.
        var words = id.Replace('-', ' ').Split('_', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            // le sigle corte con una cifra, come "a1", restano tutte in maiuscolo
            words[i] = words[i].Length <= 3 && words[i].Any(char.IsDigit)
                ? words[i].ToUpperInvariant()
                : char.ToUpperInvariant(words[i][0]) + words[i][1..];
        }

        return string.Join(' ', words);
    }

    public static string Describe(InventoryEntryPacket item)
    {
        // The name is taken before the catalog check, so even an unknown entry shows a label, at
        // worst "Ignoto #id".
        var name = Name(item);

        // un id che non coincide con nessun modulo del catalogo non è una misura
        // segreta del gioco, ma l'errore di chi ha scritto i dati: va detto
        if (!IsKnown(item))
        {
            // The quantity line is added only for more than one unit, e.g. 1500 gives "1.500
            // unità".
            return $"{name}\nQuesto oggetto ({KindText(item.Kind)}, id {item.DefinitionId}) non è nel catalogo "
                + $"del gioco: segnalalo, è un errore dei dati."
                + (item.Quantity > 1 ? $"\n{item.Quantity.ToString("N0", Italian)} unità" : string.Empty);
        }

        switch (item.Kind)
        {
            case InventoryEntryKind.Material:
                // The material block is the name, the Italian-grouped count and the fixed usage
                // text from MaterialUse.
                return $"{name} · materiale\n{item.Quantity.ToString("N0", Italian)} unità\n{MaterialUse(item.DefinitionId)}";
            case InventoryEntryKind.Consumable:
                return ConsumableText(item, name);
            case InventoryEntryKind.WingPodModule:
                // The Wing-Pod text joins the level tooltip built from level and experience with
                // the pod's slot count from the craft catalog.
                return $"{name} · Wing-Pod · livello {item.UpgradeLevel}\n"
                    + $"{WingPodLevelText.Tooltip(item.UpgradeLevel, item.Experience)}\n"
                    + $"{ItemCraftCatalog.WingPodSlots(item.DefinitionId)} alloggiamenti per laser o generatori";
            case InventoryEntryKind.CpuModule:
                // A CPU missing from CpuCatalog gets only its name and kind. For a charged CPU,
                // Quantity is shown as the number of uses left.
                if (!CpuCatalog.TryGet(item.DefinitionId, out var cpu))
                {
                    return name + " · CPU";
                }

                // Una CPU a cariche dice anche quante ne restano.
                return cpu.Charges > 0
                    ? $"{name} · CPU\n{CpuEffectText(cpu)}\nrimaste {item.Quantity}"
                    : $"{name} · CPU\n{CpuEffectText(cpu)}";
            default:
                // Unknown kinds have already returned above, so only WeaponModule and EquipmentModule reach
                // this branch.
                var kind = item.Kind == InventoryEntryKind.WeaponModule ? "laser" : "generatore";
                // This header is the fallback result whenever the stats below can't be found.
                var head = $"{name} · {kind} · livello {item.UpgradeLevel}";
                if (!ItemCraftCatalog.TryGetEquipmentDataId(item.DefinitionId, out var data))
                {
                    return head;
                }

                // Chooses which JSON array of the equipment data to search; definitions inside it
                // are matched by their "id" string against the item's equipment data id.
                var group = item.Kind == InventoryEntryKind.WeaponModule ? "weapons" : "generators";
                if (!SharedDataCatalog.Current.Equipment.TryGetProperty(group, out var definitions))
                {
                    return head;
                }

                // Weapons return damage and tier from the first match. A generator shows its speed
                // bonus if it has one, otherwise its shield. A matching generator with neither
                // property lets the loop go on and end at the bare header.
                foreach (var definition in definitions.EnumerateArray())
                {
                    if (definition.GetProperty("id").GetString() != data)
                    {
                        continue;
                    }

                    if (item.Kind == InventoryEntryKind.WeaponModule)
                    {
                        return $"{head}\ndanno {definition.GetProperty("baseDamage").GetInt32()} per colpo · "
                             + $"tier {definition.GetProperty("tier").GetInt32()}";
                    }

                    if (definition.TryGetProperty("speedBonus", out var speed))
                    {
                        return $"{head}\n+{speed.GetInt32()} velocità";
                    }

                    if (definition.TryGetProperty("baseShield", out var shield))
                    {
                        // The shield is grouped the Italian way, and the absorption text is
                        // appended with " · " as its separator.
                        return $"{head}\nscudo {shield.GetInt32().ToString("N0", Italian)}"
                             + ShopScreen.AbsorptionText(definition, " · ");
                    }
                }

                return head;
        }
    }

    /// <summary>
    /// The kind label for the unknown-item message; a kind outside the enum is printed by its byte
    /// value, e.g. "tipo 9".
    /// </summary>
    private static string KindText(InventoryEntryKind kind)
    {
        return kind switch
        {
            InventoryEntryKind.Material => "materiale",
            InventoryEntryKind.Consumable => "munizione",
            InventoryEntryKind.WeaponModule => "laser",
            InventoryEntryKind.EquipmentModule => "generatore",
            InventoryEntryKind.WingPodModule => "Wing-Pod",
            InventoryEntryKind.CpuModule => "CPU",
            _ => $"tipo {(byte)kind}",
        };
    }

    /// <summary>A cosa serve un materiale.</summary>
    private static string MaterialUse(int definitionId)
    {
        // A fixed usage line for each special material id; every other material gets the generic
        // "materiale di sintesi".
        return definitionId switch
        {
            ItemCraftCatalog.VoidShardsId => "sintesi molecolare: 100 per un Vortex Repeater, 150 per una Solar Lance, 200 per un Graviton Driver, 150 per un Quantum Barrier Mk3, 150 per un Wing-Pod speciale, 500 per uno scafo Prime. I Void Shards cadono da Apex Shard e Hive Monolith (x-6, x-7); in futuro anche nel Null-Space.",
            ItemCraftCatalog.ChronoAlloyId => "sintesi molecolare: 250 per uno scafo Prime",
            ItemCraftCatalog.SynthCoolantId => "Tech Lab: 1 per ogni potenziamento dal livello 13",
            ItemCraftCatalog.CipherKeyId => "apre una Encrypted Cache · si compra nel Negozio",
            ItemCraftCatalog.RiftTicketId => "un giro del Generatore del Rift al posto di 100 AET (Pannello di controllo › Rift Nexus) · esce dalle casse premio",
            _ => "materiale di sintesi",
        };
    }

    private static string ConsumableText(InventoryEntryPacket item, string name)
    {
        // The same grouped count is reused by all three consumable branches below.
        var count = item.Quantity.ToString("N0", Italian);
        // TryGet fills this through out. It is left at its default if the laser has no definition.
        LaserAmmunitionDefinition ammunition = default;
        // Both the HUD lookup and the ammunition rules must succeed; otherwise the item is tried
        // as a missile.
        if (TryGetLaser(item.DefinitionId, out var laser) && LaserAmmunitionRules.TryGet(laser, out ammunition))
        {
            var effect = $"danno ×{ammunition.DamageMultiplier} per colpo";
            // Cells are matched by the laser's display name, not by its item id. Every matching
            // cell is scanned, and each flag it sets appends its own clause, so shield-only and
            // siphon can both appear.
            foreach (var cell in SharedDataCatalog.Current.Equipment.GetProperty("ammoCells").EnumerateArray())
            {
                if (cell.GetProperty("id").GetString() != LaserAmmunitionRules.DisplayName(laser))
                {
                    continue;
                }

                if (cell.TryGetProperty("shieldOnly", out var shieldOnly) && shieldOnly.GetBoolean())
                {
                    effect += ", solo sullo scudo";
                }

                if (cell.TryGetProperty("siphonShield", out var siphon) && siphon.GetBoolean())
                {
                    effect += ": lo scudo tolto passa al tuo";
                }
            }

            return $"{name} · munizioni laser\n{count} colpi\n{effect}\nSi scelgono nella plancia dei colpi.";
        }

        // Missile ammunition gets its effect line from the shop's description of that missile.
        if (MissileCatalog.TryGetByItem(item.DefinitionId, out var missile))
        {
            return $"{name} · munizioni del lanciarazzi\n{count} pezzi\n{ShopScreen.MissileEffects(missile)}";
        }

        // Last fallback for a consumable that is neither a resolved laser nor a catalog missile:
        // only the name and the count.
        return $"{name}\n{count} unità";
    }

    /// <summary>A cosa serve una CPU, con i numeri del suo catalogo.</summary>
    public static string CpuEffectText(CpuDefinition cpu) => cpu.Effect switch
    {
        CpuEffect.Repair => $"ripara lo scafo intero in {cpu.FullRepairSeconds} s, da sola, a nave ferma fuori combattimento",
        CpuEffect.Cargo => "stiva ×" + cpu.CargoMultiplier.ToString("0.#", Italian),
        CpuEffect.MissileCooldown => "ricarica dei razzi ×" + cpu.CooldownMultiplier.ToString("0.##", Italian),
        CpuEffect.Accuracy => $"−{(int)Math.Round(cpu.MissReduction * 100f)}% di colpi laser mancati",
        CpuEffect.AutoLaserAmmo => $"compra {cpu.BuyQuantity.ToString("N0", Italian)} colpi sotto quota {cpu.BelowQuantity.ToString("N0", Italian)}",
        CpuEffect.AutoMissiles => $"compra {cpu.BuyQuantity.ToString("N0", Italian)} dell'ultimo razzo lanciato sotto quota {cpu.BelowQuantity.ToString("N0", Italian)}",
        CpuEffect.Cloak => $"occultamento fino al primo attacco · {cpu.Charges} usi",
        CpuEffect.HomeJump => $"salto alla stazione di fazione · {cpu.Charges} salti",
        _ => string.Empty,
    };

    /// <summary>
    /// Le icone dei consumabili: le munizioni laser che hanno un id, poi i razzi
    /// del catalogo.
    /// </summary>
    private static Dictionary<int, string> BuildConsumableIcons()
    {
        // Runs once, while the static field is initialised. Lasers whose definition id is 0 or
        // below are skipped. Missiles are added after the lasers through the indexer, so a missile
        // item id equal to a laser id replaces that laser's icon instead of throwing.
        var icons = new Dictionary<int, string>();
        foreach (var laser in HudAmmo.Lasers)
        {
            var id = HudAmmo.DefinitionId(HudAmmo.Kind(laser));
            if (id > 0)
            {
                icons[id] = ShopScreen.AmmoIconId(laser);
            }
        }

        foreach (var missile in MissileCatalog.All)
        {
            icons[missile.ItemDefinitionId] = missile.DataId;
        }

        return icons;
    }
}
