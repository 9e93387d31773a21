/*
 * Loads the torpedoesAndPods rows of the shared equipment data once, in the static constructor,
 * and turns each row into an immutable MissileDefinition whose cooldown and effect duration are
 * counted in 50 ms ticks. Read parses and checks one row, and the constructor indexes the results
 * by missile type and by item definition id. The constructor also rejects duplicates and uncovered
 * types, and checks the Rocket row against MissileRules. Any bad row throws during type
 * initialization, so the first use of the catalog fails instead of running with partial tables.
 */
using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

public sealed record MissileDefinition(MissileType Type,string DataId,string Name,int ItemDefinitionId,MissileGroup Group,MissileCooldownSlot Slot,float Damage,int SalvoSize,float Accuracy,ulong CooldownTicks,float PvpDamageMultiplier,bool SiphonsShield,float SlowFraction,float AccuracyPenalty,bool BreaksTarget,ulong EffectTicks)
{
    /// <summary>
    /// An effect is any slow, accuracy penalty or target break; damage alone does not count.
    /// </summary>
    public bool HasEffect => SlowFraction>0f || AccuracyPenalty>0f || BreaksTarget;
}
/// <summary>Public facade over the torpedoesAndPods rows of the shared equipment data.</summary>
public static class MissileCatalog
{
    public const int CooldownSlotCount=4;
    private const double TickMilliseconds=50.0;
    private static readonly Dictionary<MissileType,MissileDefinition> ByType=new();
    private static readonly Dictionary<int,MissileDefinition> ByItem=new();
    public static IReadOnlyList<MissileDefinition> All{get;}
    static MissileCatalog()
    {
        var rows=new List<MissileDefinition>();
        foreach(var row in SharedDataCatalog.Current.Equipment.GetProperty("torpedoesAndPods").EnumerateArray())
        {
            var definition=Read(row);
            // A repeated type or a repeated item id both abort loading, so every item id maps to
            // exactly one definition.
            if(!ByType.TryAdd(definition.Type,definition)||!ByItem.TryAdd(definition.ItemDefinitionId,definition))throw new InvalidDataException("Duplicate missile: "+definition.DataId);
            rows.Add(definition);
        }
        // Keys are distinct types, so a count equal to the enum's value count means the data
        // covers every declared type.
        if(ByType.Count!=Enum.GetValues<MissileType>().Length)throw new InvalidDataException("torpedoesAndPods lacks a missile type");
        // Sorting by Type makes All follow enum order, whatever the row order in the data.
        rows.Sort((first,second)=>first.Type.CompareTo(second.Type));All=rows;
        var missile=ByType[MissileType.Rocket]; // Pinned to the legacy missile row.
        if(missile.ItemDefinitionId!=MissileRules.AmmunitionItemDefinitionId || missile.Damage!=MissileRules.Damage || missile.CooldownTicks!=MissileRules.CooldownTicks)throw new InvalidDataException("Rocket row differs from legacyEquipment.missile");
    }
    /// <summary>
    /// Unlike TryGet, this throws for a type with no row.
    /// </summary>
    public static MissileDefinition Get(MissileType type)=>ByType.TryGetValue(type,out var definition)?definition:throw new ArgumentOutOfRangeException(nameof(type));
    public static bool TryGet(MissileType type,out MissileDefinition definition)=>ByType.TryGetValue(type,out definition);
    public static bool TryGetByItem(int itemDefinitionId,out MissileDefinition definition)=>ByItem.TryGetValue(itemDefinitionId,out definition);
    public static bool IsKnown(MissileType type)=>ByType.ContainsKey(type);
    private static MissileDefinition Read(JsonElement row)
    {
        var id=row.GetProperty("id").GetString()??string.Empty;
        var type=id switch{"missile"=>MissileType.Rocket,"viper_1"=>MissileType.Viper,"cobra_2"=>MissileType.Cobra,"mamba_3"=>MissileType.Mamba,"emp_torpedo"=>MissileType.Emp,"cryo_torpedo"=>MissileType.Cryo,"swarm_1"=>MissileType.Swarm,"buster_x"=>MissileType.Buster,"leech_pod"=>MissileType.Leech,_=>throw new InvalidDataException("Unknown missile id: "+id)};
        var category=row.GetProperty("category").GetString()??throw new InvalidDataException("Missile "+id+" without category");
        var group=category switch{"SINGLE"=>MissileGroup.Single,"MULTIPOD_5"=>MissileGroup.Salvo,"TACTICAL"=>MissileGroup.Tactical,_=>throw new InvalidDataException("Unknown missile category: "+category)};
        // Single and salvo rows share their group's slot; a tactical row needs its own slot, which
        // exists only for Emp and Cryo.
        var slot=group==MissileGroup.Single?MissileCooldownSlot.Single:group==MissileGroup.Salvo?MissileCooldownSlot.Salvo:type==MissileType.Emp?MissileCooldownSlot.Emp:type==MissileType.Cryo?MissileCooldownSlot.Cryo:throw new InvalidDataException("Tactical missile without slot: "+id);
        string name=row.GetProperty("name").GetString()??string.Empty;
        int item=row.GetProperty("itemDefinitionId").GetInt32();
        // When shieldSiphonPerRocket is present, it supplies the salvo damage and sets
        // SiphonsShield.
        bool expandedSalvo=row.TryGetProperty("shieldSiphonPerRocket",out var expandedDamage);
        float damage=group==MissileGroup.Salvo?(expandedSalvo?expandedDamage:row.GetProperty("damagePerRocket")).GetSingle():row.GetProperty("damage").GetSingle();
        int size=group==MissileGroup.Salvo?row.GetProperty("salvoSize").GetInt32():1;
        float accuracy=row.GetProperty("accuracy").GetSingle();
        double cooldown=row.GetProperty("cooldownMs").GetDouble();
        float pvp=row.TryGetProperty("pvpDamagePenalty",out var penalty)?penalty.GetSingle():0f;
        float slow=0f,accuracyPenalty=0f; bool breaks=false; double duration=0;
        // Debuff modifiers are negative in the data and are negated, e.g. enemySpeedMod -0.4 gives
        // a slow of 0.4.
        if(row.TryGetProperty("debuff",out var debuff)){if(debuff.TryGetProperty("enemySpeedMod",out var speed))slow=-speed.GetSingle();if(debuff.TryGetProperty("enemyAccuracyMod",out var hit))accuracyPenalty=-hit.GetSingle();breaks=debuff.TryGetProperty("breaksTarget",out var disable)&&disable.GetBoolean();duration=debuff.GetProperty("durationSec").GetDouble();}
        // Each row must deal damage or carry an effect, and a duration above zero is allowed only
        // for tactical rows and required for them.
        if(string.IsNullOrWhiteSpace(name)||item<=0||!float.IsFinite(damage)||damage<0f||size<1||size>5||!float.IsFinite(accuracy)||accuracy<=0f||accuracy>1f||!double.IsFinite(cooldown)||cooldown<TickMilliseconds||pvp<0f||pvp>=1f||slow<0f||slow>=1f||accuracyPenalty<0f||accuracyPenalty>=1f||duration<0||(damage==0f&&slow==0f&&accuracyPenalty==0f&&!breaks)||(group==MissileGroup.Tactical!=(duration>0)))throw new InvalidDataException("Invalid missile row: "+id);
        // Milliseconds become rounded ticks, e.g. cooldownMs 1000 gives 20 ticks and durationSec 3
        // gives 60; a pvpDamagePenalty of 0.25 gives a multiplier of 0.75.
        return new MissileDefinition(type,id,name,item,group,slot,damage,size,accuracy,(ulong)Math.Round(cooldown/TickMilliseconds),1f-pvp,expandedSalvo,slow,accuracyPenalty,breaks,(ulong)Math.Round(duration*1000/TickMilliseconds));
    }
}
