/*
 * Keeps a fixed set of hidden Godot nodes for dropped items, one free stack per drop kind, and
 * also builds the pickup text shown for drops. The constructor loads or generates one mesh per
 * kind and creates every node up front, with a model child and, for some kinds, a glow quad.
 * Callers map an item to a kind with KindOf, rent a node with TryRent, show and animate it with
 * Animate, then hand it back with Return. The Specs table, the _free stacks and the _kinds map
 * share the int value of DropVisualKind as their index. The static Describe methods only format
 * text and use none of the pool state.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>
/// Rendering dei drop: aspetto per categoria e serbatoio per spec.
/// Nodi preistanziati all'avvio, poi get/release.
/// Client-only e a puro rendering: nessuna gameplay, nessun impatto simulazione/DB.
/// </summary>
internal sealed class DropVisualPool
{
    public DropVisualPool(Node3D parent, Mesh crystalMesh)
        : this(parent)
    {
    }

    public DropVisualPool(Node3D parent)
    {
        // A single shader material serves every glow quad; drops still look different because the
        // shader seeds its pulse and sparks from each node's world position.
        GlowMaterial = new ShaderMaterial { Shader = new Shader { Code = GlowShaderCode } };
        var glowMesh = new QuadMesh { Size = Vector2.One * GlowSize };
        // The fallback shader is created at most once, only when a kind has no model file, and all
        // generated meshes share it.
        Shader? fallback = null;
        for (var kindIndex = 0; kindIndex < KindCount; kindIndex++)
        {
            _models[kindIndex] = ModelCatalog.LoadMesh(Specs[kindIndex].ModelPath);
            _fromFile[kindIndex] = _models[kindIndex] != null;
            // This range test relies on the DropVisualKind order: every kind whose value lies
            // between PyroniteCrate and CryoniteCrate gets its own Duplicate of the loaded mesh,
            // not the object LoadMesh returned.
            if (_fromFile[kindIndex] && kindIndex is >= (int)DropVisualKind.PyroniteCrate and <= (int)DropVisualKind.CryoniteCrate)
            {
                _models[kindIndex] = (Mesh)_models[kindIndex]!.Duplicate();
            }
            if (!_fromFile[kindIndex])
            {
                fallback ??= DropModels.CreateShader();
                _models[kindIndex] = DropModels.CreateModelMesh((DropVisualKind)kindIndex, fallback);
            }
        }
        // No more nodes are ever created after this loop, so each kind's pool is capped at Specs'
        // InitialCapacity. With the current table that is 24 + 4 + 4 + 4 + 24 + 6 × 4 = 84 nodes
        // in total.
        for (var kindIndex = 0; kindIndex < KindCount; kindIndex++)
        {
            var capacity = Specs[kindIndex].InitialCapacity;
            var stack = new Stack<MeshInstance3D>(capacity);
            _free[kindIndex] = stack;
            for (var i = 0; i < capacity; i++)
            {
                var visual = new MeshInstance3D
                {
                    Name = $"PooledDrop_{kindIndex}_{i}",
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Visible = false,
                };

                var model = new MeshInstance3D
                {
                    Name = ModelNodeName,
                    Mesh = _models[kindIndex],
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                };
                // Only file models get the lowered base height and the per-kind Spec scale;
                // generated meshes keep the origin and unit scale.
                if (_fromFile[kindIndex])
                {
                    model.Position = new Vector3(0f, ModelBaseHeight, 0f);
                    model.Scale = Vector3.One * Specs[kindIndex].Scale;
                }
                // The model is added as the first child, and Animate depends on this when it reads
                // GetChild(0).
                visual.AddChild(model);
                if (HasGlow((DropVisualKind)kindIndex))
                {
                    var glow = new MeshInstance3D
                    {
                        Name = GlowNodeName,
                        Mesh = glowMesh,
                        MaterialOverride = GlowMaterial,
                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    };
                    visual.AddChild(glow);
                }
                // This runs for every kind; OverlayOf gives null for anything other than the two
                // ore crates, so those models get no overlay.
                model.MaterialOverlay = OverlayOf((DropVisualKind)kindIndex);
                parent.AddChild(visual);
                stack.Push(visual);
                // Each pooled node is recorded here and only here, so Return, Animate and
                // KindOf(visual) work only on nodes this constructor created.
                _kinds.Add(visual, (DropVisualKind)kindIndex);
            }
        }
    }

    /// <summary>Riempimento colorato sulla forma della cassa di minerale.</summary>
    public StandardMaterial3D PyroniteOverlay { get; } = OreOverlay(new Color(1f, 0.32f, 0.12f, 0.45f));

    public StandardMaterial3D CryoniteOverlay { get; } = OreOverlay(new Color(0.35f, 0.82f, 1f, 0.45f));

    private static StandardMaterial3D OreOverlay(Color color) => new()
    {
        AlbedoColor = color,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
    };

    /// <summary>Overlay del modello per minerale; null per gli altri tipi.</summary>
    public StandardMaterial3D? OverlayOf(DropVisualKind kind) => kind switch
    {
        DropVisualKind.PyroniteCrate => PyroniteOverlay,
        DropVisualKind.CryoniteCrate => CryoniteOverlay,
        _ => null,
    };

    public ShaderMaterial GlowMaterial { get; }

    /// <summary>
    /// Glows go to every kind whose enum value is at or below VoidShards, plus the two ore crates.
    /// </summary>
    public static bool HasGlow(DropVisualKind kind) => kind is <= DropVisualKind.VoidShards or DropVisualKind.PyroniteCrate or DropVisualKind.CryoniteCrate;

    /// <summary>
    /// Mesh del modello di un kind (da file o generata).
    /// </summary>
    public Mesh? ModelMeshOf(DropVisualKind kind) => _models[(int)kind];

    /// <summary>Vero se il modello viene da un file (non generato).</summary>
    public bool UsesModelFile(DropVisualKind kind) => _fromFile[(int)kind];

    /// <summary>Solo i modelli da file: rotazione e fluttuazione con fase deterministica dalla posizione.</summary>
    public void Animate(MeshInstance3D visual, float seconds)
    {
        // Generated models are left still; only meshes loaded from a file spin and hover.
        var kind = _kinds[visual];
        if (!_fromFile[(int)kind])
        {
            return;
        }
        var model = (Node3D)visual.GetChild(0);
        var origin = visual.Position;
        // The phase comes from the node's X and Z through a sine hash, is wrapped into [0, 1) and
        // then scaled to a full turn. The same position always gives the same phase, so the node
        // must already be placed before it is animated.
        var phase = Mathf.PosMod(Mathf.Sin(origin.X * 12.9898f + origin.Z * 78.233f) * 43758.5453f, 1f) * Mathf.Tau;
        model.Rotation = new Vector3(0f, (seconds * Specs[(int)kind].RotationSpeed) + phase, 0f);
        // The model bobs around ModelBaseHeight. For example, with HoverAmount 0.05 its Y moves
        // between -0.50 and -0.40 at 1.8 radians per second. Kinds with RotationSpeed 0 keep a
        // fixed yaw equal to their phase.
        model.Position = new Vector3(0f, ModelBaseHeight + (Mathf.Sin(seconds * 1.8f + phase) * Specs[(int)kind].HoverAmount), 0f);
    }

    public static bool IsCache(DropVisualKind kind) => kind is >= DropVisualKind.CacheLow and <= DropVisualKind.EncryptedCache;

    /// <summary>
    /// Known crate, shard and material ids map straight to a kind; BasicMaterial and ChronoAlloy
    /// share the loot crate. Any other id is shown as a cache whose tier depends on the sector.
    /// </summary>
    public static DropVisualKind KindOf(int itemDefinitionId, SectorId sector)
    {
        switch (itemDefinitionId)
        {
            case AlienOreDrops.CrateId: return DropVisualKind.LootCrate;
            case AlienOreDrops.FerriteCrateId: return DropVisualKind.FerriteCrate;
            case AlienOreDrops.SiliciumCrateId: return DropVisualKind.SiliciumCrate;
            case AlienOreDrops.CobaltCrateId: return DropVisualKind.CobaltCrate;
            case AlienOreDrops.PyroniteCrateId: return DropVisualKind.PyroniteCrate;
            case AlienOreDrops.CryoniteCrateId: return DropVisualKind.CryoniteCrate;
            case ItemCraftCatalog.VoidShardsId: return DropVisualKind.VoidShards;
            case ItemCraftCatalog.BasicMaterialId or ItemCraftCatalog.ChronoAlloyId: return DropVisualKind.LootCrate;
            default: return CacheKindOf(sector);
        }
    }

    /// <summary>Tier dal settore del drop: un settore fuori catalogo
    /// non fa crollare il rendering.</summary>
    private static DropVisualKind CacheKindOf(SectorId sector)
    {
        WorldCacheTier tier;
        try
        {
            // A sector outside the catalog throws ArgumentOutOfRangeException, and that case falls
            // back to the low cache. The tier is matched by its string Id, and any Id other than
            // "high" or "medium" also gives CacheLow.
            tier = WorldCacheCatalog.TierFor(sector);
        }
        catch (ArgumentOutOfRangeException)
        {
            return DropVisualKind.CacheLow;
        }
        return tier.Id switch
        {
            "high" => DropVisualKind.CacheHigh,
            "medium" => DropVisualKind.CacheMedium,
            _ => DropVisualKind.CacheLow,
        };
    }

    /// <summary>
    /// The encrypted flag takes precedence over the item id. When the kind's stack is empty the
    /// method returns false with a null visual, because the pool never grows.
    /// </summary>
    public bool TryRent(int itemDefinitionId, SectorId sector, out MeshInstance3D? visual, out DropVisualKind kind, bool encrypted = false)
    {
        kind = encrypted ? DropVisualKind.EncryptedCache : KindOf(itemDefinitionId, sector);
        var stack = _free[(int)kind];
        if (stack.Count == 0)
        {
            visual = null;
            return false;
        }
        visual = stack.Pop();
        // Ogni noleggio riparte da orientamento e scala piene: le rotazioni
        // accumulate da altri drop precedenti non devono contare.
        visual.Rotation = Vector3.Zero;
        // The node stays hidden after rental (Return set Visible to false), so the caller has to
        // position it and make it visible.
        visual.Scale = Vector3.One;
        return true;
    }

    public void Return(MeshInstance3D visual)
    {
        visual.Visible = false;
        // The node is pushed back on the stack for the kind it was created with, whatever kind the
        // caller last used it for.
        _free[(int)_kinds[visual]].Push(visual);
    }

    /// <summary>
    /// The Dictionary indexer throws KeyNotFoundException for a node that did not come from this
    /// pool.
    /// </summary>
    public DropVisualKind KindOf(MeshInstance3D visual) => _kinds[visual];

    /// <summary>Ordine dei minerali nel dettaglio della cassa, ferrite per prima.</summary>
    internal static readonly ResourceType[] CrateOreOrder =
    {
        ResourceType.Ferrite,
        ResourceType.Silicium,
        ResourceType.Cobalt,
        ResourceType.Pyronite,
        ResourceType.Cryonite,
    };

    /// <summary>Dettaglio dei minerali raccolti dalla cassa, null se non
    /// ce ne sono.</summary>
    public static string? DescribeOres(in DropPickupResultPacket result)
    {
        // Ores with a count of zero or less are skipped, and the rest are joined in CrateOreOrder.
        // For example, 3 ferrite and 2 cobalt give "3 ferrite, 2 cobalt"; no positive ore gives
        // null.
        string? detail = null;
        foreach (var ore in CrateOreOrder)
        {
            if (result.Collected(ore) <= 0)
            {
                continue;
            }
            detail = $"{(detail is null ? string.Empty : detail + ", ")}{result.Collected(ore)} {ore.ToString().ToLowerInvariant()}";
        }
        return detail;
    }

    /// <summary>Riga storico di raccolta di una cassa, nei due casi reali:
    /// raccolto per intero, oppure raccolto a metà perché
    /// la stiva di carico piena ha tenuto il resto.</summary>
    public static string DescribeCratePickup(in DropPickupResultPacket result, int crateQuantity)
    {
        // When the packet lists no ores, the crate's own quantity is used as a generic mineral
        // count.
        var detail = DescribeOres(result) ?? $"{crateQuantity} minerali";
        // Collecting zero ore, or at least the crate quantity, uses the full-pickup line. With a
        // crate of 10 and 4 collected, the result is the cargo-hold-full line.
        if (result.CollectedOre <= 0 || result.CollectedOre >= crateQuantity)
        {
            return $"Raccolto {detail}: nella stiva della nave";
        }
        return $"Stiva piena: raccolto {detail}, il resto è rimasto nella cassa";
    }

    /// <summary>Esito parziale: la cassa va tenuta in scena per il resto.</summary>
    public static bool IsPartialCratePickup(in DropPickupResultPacket result, int crateQuantity)
        => result.Accepted && result.CollectedOre > 0 && result.CollectedOre < crateQuantity;

    /// <summary>
    /// The first switch handles named rewards: crates, credits, Aetherium, boosters and ore ids.
    /// Any id not matched there falls through to the second switch.
    /// </summary>
    public static string Describe(int itemDefinitionId, int quantity)
    {
        switch (itemDefinitionId)
        {
            case AlienOreDrops.CrateId: return $"{quantity} minerali";
            case WorldCacheCatalog.CreditsRewardId: return $"{quantity} crediti";
            case WorldCacheCatalog.AetheriumRewardId: return $"{quantity} Aetherium";
            // Booster nella cassa: nome e durata, non "oggetto #" fuori catalogo.
            default:
                if (BoosterCatalog.TryGetByRewardId(itemDefinitionId, out var booster))
                {
                    // The booster quantity is multiplied by 60 before BoosterText.Duration formats
                    // it.
                    return $"{booster.Name} ({BoosterText.Duration(quantity * 60)})";
                }
                if (AlienOreDrops.TryGetOre(itemDefinitionId, out var oreType))
                {
                    return $"{quantity} {oreType.ToString().ToLowerInvariant()}";
                }
                break;
        }
        switch (itemDefinitionId)
        {
            case 2003: case 2004: case 2005: case 2006:
                // Subtracting 2002 turns ids 2003 to 2006 into multipliers x1 to x4; id 2007 is
                // labelled x6 directly.
                return $"{quantity} munizioni x{itemDefinitionId - 2002}";
            case 2007: return $"{quantity} munizioni x6";
            case ItemCraftCatalog.RiftTicketId: return $"{quantity} Ticket Rift";
            default:
                if (ItemCraftCatalog.TryGetMaterialDataId(itemDefinitionId, out var material))
                {
                    return $"{quantity} {material}";
                }
                // The last fallback shows the raw definition id, so unknown items still get a
                // line.
                return $"{quantity} × oggetto #{itemDefinitionId}";
        }
    }

    /// <summary>
    /// Rows are indexed by (int)DropVisualKind, so their order must follow the enum and their count
    /// must equal KindCount. Each row gives the model path, model scale, rotation speed in radians
    /// per second, hover amplitude and the fixed pool size.
    /// </summary>
    private static readonly (string ModelPath, float Scale, float RotationSpeed, float HoverAmount, int InitialCapacity)[] Specs = new[]
    {
        (ModelCatalog.Drop("loot_crate", "LootCrate"), 1f, 0.35f, 0.05f, 24),
        (ModelCatalog.Drop("crate_ferrite", "CrateFerrite"), 0.9f, 0.35f, 0.05f, 4),
        (ModelCatalog.Drop("crate_silicium", "CrateSilicium"), 0.9f, 0.35f, 0.05f, 4),
        (ModelCatalog.Drop("crate_cobalt", "CrateCobalt"), 0.9f, 0.35f, 0.05f, 4),
        (ModelCatalog.Drop("void_shards", "VoidShards"), 1.2f, 0.6f, 0.09f, 24),
        (ModelCatalog.Drop("cache_low", "CacheLow"), 1f, 0f, 0.06f, 4),
        (ModelCatalog.Drop("cache_medium", "CacheMedium"), 1.15f, 0f, 0.06f, 4),
        (ModelCatalog.Drop("cache_high", "CacheHigh"), 1.3f, 0f, 0.06f, 4),
        (ModelCatalog.Drop("encrypted_cache", "EncryptedCache"), 1.6f, 0.45f, 0.10f, 4),
        (ModelCatalog.Drop("crate_ferrite", "CrateFerrite"), 0.9f, 0.35f, 0.05f, 4),
        (ModelCatalog.Drop("crate_ferrite", "CrateFerrite"), 0.9f, 0.35f, 0.05f, 4),
    };

    /// <summary>
    /// Holds one stack of free, hidden nodes per kind; rented nodes are in no stack until Return
    /// pushes them back.
    /// </summary>
    private readonly Stack<MeshInstance3D>[] _free = new Stack<MeshInstance3D>[KindCount];
    private readonly Dictionary<MeshInstance3D, DropVisualKind> _kinds = new();
    private readonly Mesh?[] _models = new Mesh?[KindCount];
    private readonly bool[] _fromFile = new bool[KindCount];

    public const string ModelNodeName = "Model";
    public const string GlowNodeName = "Glow";
    private const float GlowSize = 3.4f;
    public const int KindCount = 11;
    /// <summary>
    /// File models rest this far below the pooled node's origin, and Animate bobs them around this
    /// height.
    /// </summary>
    private const float ModelBaseHeight = -0.45f;

    /// <summary>
    /// The vertex stage turns the quad to face the camera while keeping the node's scale, then
    /// pushes it 0.8 back in view space. The fragment stage draws a pulsing radial glow with eight
    /// rising sparks, both seeded from the node's world XZ, and blends them additively.
    /// </summary>
    private const string GlowShaderCode = @"
shader_type spatial;
render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;

uniform vec4 glow_color : source_color = vec4(1.0, 0.62, 0.16, 1.0);
uniform vec4 spark_color : source_color = vec4(1.0, 0.86, 0.42, 1.0);

void vertex() {
    // Rivolto alla camera come i billboard dei materiali standard, con la scala del nodo.
    MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0], INV_VIEW_MATRIX[1], INV_VIEW_MATRIX[2], MODEL_MATRIX[3]);
    MODELVIEW_MATRIX = MODELVIEW_MATRIX * mat4(
        vec4(length(MODEL_MATRIX[0].xyz), 0.0, 0.0, 0.0),
        vec4(0.0, length(MODEL_MATRIX[1].xyz), 0.0, 0.0),
        vec4(0.0, 0.0, length(MODEL_MATRIX[2].xyz), 0.0),
        vec4(0.0, 0.0, 0.0, 1.0));
    // Un po' dietro la cassa: l'alone le sta intorno e non la sbianca.
    MODELVIEW_MATRIX[3].z -= 0.8;
}

float hash(float n) {
    return fract(sin(n) * 43758.5453);
}

void fragment() {
    vec2 p = UV * 2.0 - 1.0;
    float d = length(p);
    float seed = fract(sin(dot(NODE_POSITION_WORLD.xz, vec2(12.9898, 78.233))) * 43758.5453) * 61.0;
    float pulse = 0.82 + 0.18 * sin(TIME * 2.6 + seed);
    float glow = pow(clamp(1.0 - d, 0.0, 1.0), 1.5) * 1.3 * pulse;
    float sparks = 0.0;
    for (int i = 0; i < 8; i++) {
        float fi = float(i);
        float life = fract(TIME * (0.32 + 0.18 * hash(fi * 3.1 + seed)) + hash(fi * 7.7 + seed));
        float angle = hash(fi * 1.9 + seed) * 6.2832 + TIME * (0.5 + 0.4 * hash(fi + seed));
        float radius = 0.3 + 0.42 * hash(fi * 5.3 + seed);
        // Sullo schermo salgono: la v della texture cresce verso il basso.
        vec2 centre = vec2(cos(angle), sin(angle) * 0.55) * radius + vec2(0.0, 0.25 - life * 0.6);
        float size = mix(0.085, 0.03, life);
        float spark = smoothstep(size, 0.0, length(p - centre));
        sparks += spark * sin(life * 3.14159);
    }
    ALBEDO = glow_color.rgb * glow + spark_color.rgb * sparks * 2.0;
    ALPHA = clamp(glow + sparks, 0.0, 1.0);
}
";
}
