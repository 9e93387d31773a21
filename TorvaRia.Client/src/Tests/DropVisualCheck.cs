/*
 * A headless Godot check that runs as the main loop, tests how DropVisualPool and
 * LootTractorEffects classify, name and display drops, and exits with code 0 on success or 1 on
 * the first failure. Run starts from _Initialize and does all the work inside one try block. The
 * first part calls only static classification and text helpers. Then a pool is built on a fresh
 * Node3D under Root to check prewarming, shared meshes, animation, renting and returning, and the
 * rental bound. A second pool is built while ModelCatalog points at an empty folder, to check the
 * fallback shapes.
 */
using System;
using System.IO;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Verifica gli undici aspetti dei drop: scelta dall'identità e dal settore, modelli GLB e ripiego,
/// animazione, pool pre-riscaldato e limitato, testo della raccolta.
/// </summary>
public partial class DropVisualCheck : SceneTree
{
    /// <summary>
    /// The number of child nodes the pool constructor must create under its root; the check
    /// compares it with the root's child count right after construction.
    /// </summary>
    private const int Prewarmed = 84;

    /// <summary>
    /// The setting is cleared in the constructor, before _Initialize and Run, so the check can run
    /// without the network service.
    /// </summary>
    public DropVisualCheck()
    {
        // Il controllo gira senza il servizio di rete.
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
    }

    public override void _Initialize()
    {
        // CallDeferred runs Run later on the main loop rather than inside _Initialize, so the tree
        // and its Root are ready to take children.
        Callable.From(Run).CallDeferred();
    }

    /// <summary>
    /// Any failed condition throws with its message. The single catch in Run turns that into a FAIL
    /// line and exit code 1, so no later checks run after the first failure.
    /// </summary>
    private static void Check(bool c, string m)
    {
        if (!c)
        {
            throw new InvalidOperationException(m);
        }
    }

    /// <summary>
    /// Pooled visuals are shells: the displayed mesh, its overlay and its animated transform sit on
    /// the child named "Model", and every check on those goes through this helper.
    /// </summary>
    private static MeshInstance3D Model(MeshInstance3D visual)
    {
        return visual.GetNode<MeshInstance3D>("Model");
    }

    private void Run()
    {
        // Exceptions from Godot calls or casts land in the same catch as failed checks, so they
        // also end the run with code 1.
        try
        {
            // 1. qualunque nuovo id di drop è ancora riconosciuto e casse/cache sono famiglie diverse.
            Check(DropVisualPool.KindOf(1101, SectorId.S1_1) == DropVisualKind.FerriteCrate
                && DropVisualPool.KindOf(1102, SectorId.S4_1) == DropVisualKind.SiliciumCrate
                && DropVisualPool.KindOf(1103, SectorId.S1_5) == DropVisualKind.CobaltCrate
                && DropVisualPool.KindOf(1104, SectorId.S4_1) == DropVisualKind.PyroniteCrate
                && DropVisualPool.KindOf(1105, SectorId.S1_1) == DropVisualKind.CryoniteCrate
                && DropVisualPool.KindOf(1002, SectorId.S4_1) == DropVisualKind.VoidShards
                && DropVisualPool.KindOf(1001, SectorId.S1_1) == DropVisualKind.LootCrate
                && DropVisualPool.KindOf(1003, SectorId.S1_1) == DropVisualKind.LootCrate
                && DropVisualPool.KindOf(9001, SectorId.S1_1) == DropVisualKind.CacheLow
                && DropVisualPool.KindOf(9002, SectorId.S1_5) == DropVisualKind.CacheMedium
                && DropVisualPool.KindOf(2003, SectorId.S1_1) == DropVisualKind.CacheLow
                && DropVisualPool.KindOf(1004, SectorId.S4_1) == DropVisualKind.CacheHigh
                // Anche nel settore 0 una cache è classificata per identità.
                && DropVisualPool.KindOf(9001, SectorId.None) == DropVisualKind.CacheLow,
                "aspetto scelto dall'id o dal settore errato");

            // 1b. il minerale della cassa si legge subito anche nel reticolo, nel rapporto e nel feedback.
            Check(DropVisualPool.Describe(1103, 10) == "10 cobalt"
                && DropVisualPool.Describe(1101, 5) == "5 ferrite"
                && DropVisualPool.Describe(1104, 2) == "2 pyronite"
                && DropVisualPool.Describe(1105, 3) == "3 cryonite"
                && LootTractorEffects.RewardText(1104, 2) == "+2 Pyronite"
                && LootTractorEffects.RewardText(1105, 3) == "+3 Cryonite",
                "nome del minerale della cassa errato");

            // 1c. una cassa sola anche dai relitti: aspetto, luce e nome sono quelli della cassa.
            Check(DropVisualPool.KindOf(1100, SectorId.S1_1) == DropVisualKind.LootCrate
                && DropVisualPool.KindOf(1100, SectorId.S4_1) == DropVisualKind.LootCrate
                && DropVisualPool.HasGlow(DropVisualKind.LootCrate)
                && DropVisualPool.Describe(1100, 9) == "9 minerali"
                && LootTractorEffects.RewardText(1100, 9) == "+9 minerali",
                "cassa unica dei relitti non riconosciuta");

            // 1d. il fascio largo nomina la cassa e le sue quantità.
            var full = new DropPickupResultPacket(1, 2, true, DropPickupRejectReason.None,
                3, 3, 3, 1, 0);
            // In the packets below, the quantities after the reject reason line up with ferrite,
            // silicium, cobalt, pyronite and cryonite in the expected strings, and zero entries
            // are left out. Full has 3+3+3+1 = 10, partial has 3+1+1 = 5, and cache has none.
            var partial = new DropPickupResultPacket(1, 2, true, DropPickupRejectReason.None,
                3, 1, 0, 1, 0);
            var cache = new DropPickupResultPacket(1, 2, true, DropPickupRejectReason.None,
                0, 0, 0, 0, 0);
            // With the stated total of 10, full is a complete pickup and partial (5 of 10) reads
            // as a full hold. The all-zero cache packet has no ore list and falls back to the
            // total, "10 minerali", while its reward text is null.
            Check(DropVisualPool.DescribeOres(in full) == "3 ferrite, 3 silicium, 3 cobalt, 1 pyronite"
                && DropVisualPool.DescribeOres(in cache) == null
                && DropVisualPool.DescribeCratePickup(in full, 10) == "Raccolto 3 ferrite, 3 silicium, 3 cobalt, 1 pyronite: nella stiva della nave"
                && DropVisualPool.DescribeCratePickup(in partial, 10) == "Stiva piena: raccolto 3 ferrite, 1 silicium, 1 pyronite, il resto è rimasto nella cassa"
                && DropVisualPool.DescribeCratePickup(in cache, 10) == "Raccolto 10 minerali: nella stiva della nave"
                && !DropVisualPool.IsPartialCratePickup(in full, 10)
                && DropVisualPool.IsPartialCratePickup(in partial, 10)
                && LootTractorEffects.RewardText(in partial) == "+3 Ferrite\n+1 Silicium\n+1 Pyronite"
                && LootTractorEffects.RewardText(in cache) == null,
                "testo della cassa unica errato");

            // 1e. ogni premio di cache è disegnato con la fascia del settore in cui cade.
            foreach (SectorId sector in SectorTopology.All)
            {
                // The sector's own tier decides which cache look is expected; a tier id outside
                // low/medium/high throws and fails the run.
                WorldCacheTier tier = WorldCacheCatalog.TierFor(sector);
                DropVisualKind expected = tier.Id switch
                {
                    "low" => DropVisualKind.CacheLow,
                    "medium" => DropVisualKind.CacheMedium,
                    "high" => DropVisualKind.CacheHigh,
                    _ => throw new InvalidOperationException("fascia sconosciuta " + tier.Id),
                };
                // Every reward of every tier is checked, not just the sector's own tier, so a
                // cache reward's look must depend only on the sector it falls in.
                foreach (WorldCacheTier anyTier in WorldCacheCatalog.Tiers)
                {
                    foreach (WorldCacheReward reward in anyTier.Rewards)
                    {
                        Check(DropVisualPool.KindOf(reward.DefinitionId, sector) == expected,
                            $"premio cache {reward.DefinitionId} in {sector} non disegnato come {expected}");
                    }
                }
            }

            // 2. pool pre-riscaldato: tutti i famigliari esistono prima del primo drop reale.
            var root = new Node3D();
            // The pool root is attached to the tree before the pool is built, so the prewarmed
            // visuals are created inside the live scene.
            Root.AddChild(root);
            var pool = new DropVisualPool(root);
            // The count is read immediately after construction, before any rent, so it measures
            // prewarming alone.
            int created = root.GetChildCount();
            Check(created == Prewarmed, "pool non pre-riscaldato: " + created);
            // 2b. undici sagome distinte dai GLB importati, ognuna con la sua mesh.
            for (int i = 0; i < 11; i++)
            {
                // Casting 0 to 10 assumes the first eleven enum values are the eleven drop kinds.
                var kind = (DropVisualKind)i;
                Check(pool.UsesModelFile(kind) && pool.ModelMeshOf(kind) is ArrayMesh,
                    $"{kind}: GLB Tripo non caricato");
                ArrayMesh arrayMesh = (ArrayMesh)pool.ModelMeshOf(kind);
                int triangles = 0;
                // Indexed surfaces count index length / 3; non-indexed ones count vertex count /
                // 3. For example, 2400 indices give 800 triangles, which passes. A non-indexed
                // surface with 1500 vertices gives exactly 500, which fails the strict bound.
                for (int s = 0; s < arrayMesh.GetSurfaceCount(); s++)
                {
                    int contiguous = arrayMesh.SurfaceGetArrayIndexLen(s);
                    triangles += (contiguous > 0 ? contiguous : arrayMesh.SurfaceGetArrayLen(s)) / 3;
                }
                // La mesh è normalizzata a 1 m e poggiata a terra.
                Aabb box = arrayMesh.GetAabb();
                // The longest edge of the bounding box must be within 0.02 of 1 m, and the box
                // bottom must be within 0.02 of y = 0.
                float size = Mathf.Max(box.Size.X, Mathf.Max(box.Size.Y, box.Size.Z));
                Check(triangles > 500 && triangles < 2000,
                    $"{kind}: {triangles} triangoli");
                Check(Mathf.Abs(size - 1.0f) < 0.02f && Mathf.Abs(box.Position.Y) < 0.02f,
                    $"{kind}: riquadro {box}");
                // Comparing each mesh by reference with every earlier kind's mesh proves the
                // eleven kinds use eleven distinct mesh objects.
                for (int j = 0; j < i; j++)
                {
                    Check(arrayMesh != pool.ModelMeshOf((DropVisualKind)j), $"{kind} e {(DropVisualKind)j} con la stessa mesh");
                }
            }

            // The foreach casts every child to MeshInstance3D, so any other node type under the
            // pool root throws and fails the check.
            foreach (MeshInstance3D visual in root.GetChildren())
            {
                DropVisualKind kind = pool.KindOf(visual);
                // The shell holds no mesh or material of its own. It has only the Model child,
                // plus Glow for glowing kinds, and Glow uses the shared GlowMaterial. The Model
                // mesh is the kind's shared mesh without a per-node material override.
                bool poolOwnsShellAndNoModelOverride = visual.Mesh == null
                    && visual.MaterialOverride == null
                    && visual.GetChildCount() == (DropVisualPool.HasGlow(kind) ? 2 : 1)
                    && (!DropVisualPool.HasGlow(kind)
                        || visual.GetNode<MeshInstance3D>("Glow").MaterialOverride == pool.GlowMaterial)
                    && Model(visual).Mesh == pool.ModelMeshOf(kind)
                    && Model(visual).MaterialOverride == null;
                Check(poolOwnsShellAndNoModelOverride, $"visual {visual.Name} con mesh propria");
                // Per-kind tinting is carried by the Model's MaterialOverlay, which must be the
                // pool's overlay for that kind; it is null for kinds without one.
                Check(Model(visual).MaterialOverlay == pool.OverlayOf(kind), "velo fuori posto su " + visual.Name);
            }

            // 2c. la cassa cifrata ha il suo modello acceso e nessun velo.
            Mesh encrypted = pool.ModelMeshOf(DropVisualKind.EncryptedCache);
            // Il modello arriva dal catalogo condiviso: è lo stesso oggetto caricato da ModelCatalog.
            Check(encrypted == ModelCatalog.LoadMesh(ModelCatalog.Drop("encrypted_cache", "EncryptedCache"))
                && encrypted != pool.ModelMeshOf(DropVisualKind.CacheHigh)
                // Il materiale del modello porta l'emissione.
                && encrypted.SurfaceGetMaterial(0) is BaseMaterial3D material
                && material.EmissionEnabled && material.EmissionTexture != null
                && pool.OverlayOf(DropVisualKind.EncryptedCache) == null,
                "cassa cifrata senza il suo modello acceso o col velo");

            // 2d. casse minerali: con la loro luce e senza falsa aria da cache.
            Check(DropVisualPool.HasGlow(DropVisualKind.PyroniteCrate)
                && DropVisualPool.HasGlow(DropVisualKind.CryoniteCrate)
                    && !DropVisualPool.IsCache(DropVisualKind.PyroniteCrate)
                    && !DropVisualPool.IsCache(DropVisualKind.CryoniteCrate),
                "pyronite e cryonite devono sembrare casse, non cache");
            // Each crate is returned right after its check, so these rentals do not use up
            // capacity needed by the later steps.
            Check(pool.TryRent(1104, SectorId.S4_1, out MeshInstance3D pyroniteCrate, out DropVisualKind pyroniteKind, encrypted: false)
                && pyroniteKind == DropVisualKind.PyroniteCrate && Model(pyroniteCrate).MaterialOverlay == pool.PyroniteOverlay,
                "cassa di pyronite senza il suo velo");
            pool.Return(pyroniteCrate);
            Check(pool.TryRent(1105, SectorId.S1_1, out MeshInstance3D cryoCrate, out DropVisualKind cryoKind, encrypted: false)
                && cryoKind == DropVisualKind.CryoniteCrate && Model(cryoCrate).MaterialOverlay == pool.CryoniteOverlay,
                "cassa di cryonite senza il suo velo");
            pool.Return(cryoCrate);

            // 3. animazione reale nel processo: il modello si muove, la radice resta ferma
            // e il modello resta vicino alla base.
            Check(pool.TryRent(1102, SectorId.S1_1, out MeshInstance3D crystal, out DropVisualKind crystalKind, encrypted: false)
                && crystalKind == DropVisualKind.SiliciumCrate, "cassa non disponibile");
            // The same id 9001 gives CacheHigh here in S4_1, whereas the static checks gave
            // CacheLow in S1_1, because the sector sets the tier.
            Check(pool.TryRent(9001, SectorId.S4_1, out MeshInstance3D dome, out DropVisualKind domeKind, encrypted: false)
                && domeKind == DropVisualKind.CacheHigh, "cache non disponibile");
            ((Node3D)crystal).Position = new Vector3(3.0f, 1.0f, -2.0f);
            // Animate is called directly at times 0 and 0.7. The Model transform must differ
            // between them, the shell's position must stay where it was set, and the Model origin
            // must stay within 0.051 of y = -0.45.
            pool.Animate(crystal, 0.0f);
            Transform3D first = ((Node3D)Model(crystal)).Transform;
            pool.Animate(crystal, 0.7f);
            Transform3D later = ((Node3D)Model(crystal)).Transform;
            Check(!first.IsEqualApprox(later)
                && ((Node3D)crystal).Position == new Vector3(3.0f, 1.0f, -2.0f)
                && Mathf.Abs(later.Origin.Y + 0.45f) <= 0.051f, "cassa ferma o fuori dalla base");

            // 4. ritorno al pool: nessun residuo, mesh della stessa famiglia.
            ((Node3D)dome).Rotation = new Vector3(0.0f, 1.3f, 0.0f);
            pool.Return(dome);
            Check(!((Node3D)dome).Visible, "visual reso ancora visibile");
            Check(pool.TryRent(9002, SectorId.S4_1, out MeshInstance3D reused,
                    out DropVisualKind reusedKind, encrypted: false)
                && reused == dome && reused.Rotation == Vector3.Zero, "il pool non riusa il nodo reso");

            // 5. pressione massima: esaurito il pool, nessun nodo nuovo e il noleggio fallisce.
            int rented = 1;
            while (pool.TryRent(9001, SectorId.S4_1, out MeshInstance3D _, out DropVisualKind _, encrypted: false))
            {
                rented++;
            }

            Check(rented == 4 && root.GetChildCount() == created, "pool cache non limitato o con nodi creati: " + rented);

            // 5b. ripiego famigliare: se il GLB non è importabile resta uno stato visivo distinguibile.
            string missingRoot = Path.Combine(Path.GetTempPath(), "dgw-drop-fallback-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(missingRoot);
            // The catalog cache is cleared after setting the override so meshes loaded earlier are
            // not reused. It is cleared again after resetting the override so later users reload
            // the real files. The folder is still empty, so Directory.Delete succeeds.
            ModelCatalog.SharedRootOverrideForLocalProbes = missingRoot;
            ModelCatalog.ClearCache();
            var fallbackRoot = new Node3D();
            Root.AddChild(fallbackRoot);
            var fallbackPool = new DropVisualPool(fallbackRoot);
            ModelCatalog.SharedRootOverrideForLocalProbes = null;
            ModelCatalog.ClearCache();
            Directory.Delete(missingRoot);
            for (int i = 0; i < 11; i++)
            {
                var kind = (DropVisualKind)i;
                // Without model files, every kind must report no model file and use a generated
                // mesh whose first surface has a ShaderMaterial.
                Check(!fallbackPool.UsesModelFile(kind)
                    && fallbackPool.ModelMeshOf(kind).SurfaceGetMaterial(0) is ShaderMaterial,
                    $"{kind}: ripiego senza la sagoma di DropModels");
            }

            // Distinct fallback mesh objects for a shard, a cache and a crate show the fallback
            // still tells these kinds apart.
            Check(fallbackPool.ModelMeshOf(DropVisualKind.VoidShards) != fallbackPool.ModelMeshOf(DropVisualKind.CacheLow)
                && fallbackPool.ModelMeshOf(DropVisualKind.FerriteCrate) != fallbackPool.ModelMeshOf(DropVisualKind.VoidShards),
                "ripiego con una sola sagoma");
            // 6. il feedback nomina cosa è stato raccolto e quanto, anche per le quantità piccole.
            Check(DropVisualPool.Describe(1002, 20) == "20 void_shards"
                   && DropVisualPool.Describe(9001, 750) == "750 crediti"
                   && DropVisualPool.Describe(9002, 3) == "3 Aetherium"
                   && DropVisualPool.Describe(2003, 150) == "150 munizioni x1"
                   && DropVisualPool.Describe(1004, 2) == "2 synth_coolant",
                "feedback della raccolta senza nome o quantità");

            // Reached only if every check above passed; exit code 0 marks success to the caller.
            GD.Print("PASS DropVisualCheck: eleven drop looks (pyronite and cryonite crates tinted) by id, "
                + "sector tier and encrypted flag, DropModels fallback, CPU bob/spin, shared meshes, bounded "
                + "prewarmed pool, named pickup feedback");
            Quit(0);
        }
        catch (Exception e)
        {
            // The exception message names the failed check, and exit code 1 marks failure to the
            // caller.
            GD.PrintErr("FAIL DropVisualCheck: " + e.Message);
            Quit(1);
        }
    }
}
