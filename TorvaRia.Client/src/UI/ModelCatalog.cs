using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Record delle navi, degli NPC e delle stazioni — uno per gusto, riconoscibile in lontananza — più le stazioni del tripo in arrivo e gli statici di mondo (rift, portale, monolite).
/// </summary>
internal static class ModelCatalog
{
    public const string Dart = "Ships/Dart/Dart.glb";
    public const string Raptor = "Ships/Stealther/Stealther.glb";
    public const string Titan = "Ships/Titan/Goliath.glb";
    public const string PassiveNpc = "Ships/Voyager/Voyager.glb";
    public const string AggressiveNpc = "Ships/WingFighter/WingFighter.glb";
    public const string JumpGate = "Jump Gate/Jump Gate.glb";
    public const string SpaceballGoal = "Spaceball/Goal/Goal.glb";
    public const string RedStation = "Station/RedStation.glb";

    /// <summary>
    /// Carrozzerie del tripo, sotto shared: i nomi eredano gli id e non si tornano indietro.
    /// </summary>
    private const string TripoOut = "_Tripo/out/";

    /// <summary>
    /// Gli alieni di tripo completano la rosa: scavenger e stalker escono con il muso dall'altra parte, e lo scavenger è scolpito puntando a -Z.
    /// </summary>
    public const float TripoAlienYawCorrection = Mathf.Pi;

    public const int WingPodMinLevel = 1;
    public const int WingPodMaxLevel = 6;

    private static readonly Dictionary<string, string> AlienFiles = new()
    {
        ["scavenger"] = "Scavenger",
        ["stalker"] = "Stalker",
        ["crusher"] = "Crusher",
        ["wasp"] = "Wasp",
        ["goliath_beetle"] = "GoliathBeetle",
        ["overlord"] = "Overlord",
        ["shardling"] = "Shardling",
        ["apex_shard"] = "ApexShard",
        ["hive_monolith"] = "HiveMonolith",
        ["hive_drone"] = "HiveDrone",
        ["hive_sovereign"] = "HiveSovereign",
        ["lord_scavenger"] = "Scavenger",
    };

    /// <summary>
    /// Le cartelle del tripo non vestono la specie: la corazzata idrostatica veste i trenta ferri dello scavenger, nel solo staging e nel fleet.
    /// </summary>
    private static readonly Dictionary<string, string> AlienFolders = new()
    {
        ["lord_scavenger"] = "scavenger",
    };

    private static readonly Dictionary<string, PackedScene> Cache = new();

    /// <summary>
    /// I mesh GLB estratti al lancio attendono il pack nella frontiera: ogni sospensione permette al ramo gatto di correre su GltfDocument e al join del ramo di pulire il proprio.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (GltfDocument Document, GltfState State)> Prefetched = new();

    private static readonly ConcurrentDictionary<string, byte> Prefetching = new();

    private static Task _prefetchTask = Task.CompletedTask;

    // Estensione per pack mirati (test Tripo): il percorso si compone sotto questa radice invece di passare da SharedAssets.Root.
    internal static string? SharedRootOverrideForLocalProbes { get; set; }

    /// <summary>
    /// Only the three fixed ships have hand-placed files. Any other type without an art id gets
    /// null.
    /// </summary>
    public static string? Ship(ShipType type) => type switch
    {
        ShipType.Dart => Dart,
        ShipType.Raptor => Raptor,
        ShipType.Titan => Titan,
        // Le altre navi escono dal tripo: mesh, UV e albedo sotto shared.
        _ => ShipArt.ArtId(type) is { Length: > 0 } artId ? $"{TripoOut}ships/{artId}/{ShipArt.Name(type)}.glb" : null,
    };

    /// <summary>
    /// A null or empty rift id gives null rather than a path.
    /// </summary>
    public static string? Rift(string? riftId) => string.IsNullOrEmpty(riftId) ? null : $"Rift/{RiftPieceCatalog.FolderName(riftId)}/{RiftPieceCatalog.FolderName(riftId)}.glb";

    /// <summary>Correzione di imbardata dei binder rimasti fuori dalla rosa staging (il Titan Goliath torna a Dart e Raptor con la batteria di rotte).</summary>
    public static float YawCorrection(string? relativePath) => relativePath switch
    {
        Dart => -Mathf.Pi / 2f,
        // Cartella del tripo: gli alieni ereditano l'orientamento della loro rotta.
        _ when relativePath is not null && relativePath.StartsWith("_Tripo/out/aliens/") => TripoAlienYawCorrection,
        _ => 0f,
    };

    /// <summary>
    /// An unknown species gives null. The folder defaults to the species id, so only entries in
    /// AlienFolders, such as lord_scavenger, borrow another species' folder.
    /// </summary>
    public static string? Alien(string? speciesId) => speciesId is not null && AlienFiles.TryGetValue(speciesId, out string? file)
        ? $"{TripoOut}aliens/{AlienFolders.GetValueOrDefault(speciesId, speciesId)}/{file}.glb"
        : null;

    /// <summary>
    /// Chiave neutra di chi apre il modello: l'handoff dei dati vale per navi, basi e stazioni.
    /// </summary>
    public static string? Drop(string id, string file) => $"{TripoOut}drops/{id}/{file}.glb";

    public static string? Node(string id, string file) => $"{TripoOut}nodes/{id}/{file}.glb";

    /// <summary>
    /// Il crive veste quattro ferri, uno per bersaglio di causa — di progresso in progresso — e il pod li fissa su carrello e sella.
    /// </summary>
    public static string? WingPod(int definitionId, int level)
    {
        // Non-pod items have no pod model. Pod ids other than 5004, 5001 and 5002 all use the
        // reaper files.
        if (ItemCraftCatalog.GroupOf(definitionId) != ItemCraftCatalog.EquipmentGroup.WingPod)
        {
            return null;
        }

        (string File, string Iron) iron = definitionId switch
        {
            5004 => ("dagger", "Dagger"),
            5001 => ("valkyrie", "Valkyrie"),
            5002 => ("oracle", "Oracle"),
            _ => ("reaper", "Reaper"),
        };
        // Out-of-range levels use the nearest tier: level 0 gives lv1 and level 9 gives lv6.
        int tier = Mathf.Clamp(level, WingPodMinLevel, WingPodMaxLevel);
        return $"{TripoOut}pods/{iron.File}_lv{tier}/{iron.Iron}.glb";
    }

    /// <summary>
    /// Una chiamata amortizza l'handoff: gli scatti e il jump start delle culture alle soglie — i minuti di canale netta, le selezioni del Forgiatore e il salvataggio.
    /// </summary>
    public static int Prefetch(IEnumerable<string?> relativePaths)
    {
        List<(string Path, string Full)> jobs = [];
        foreach (string? relativePath in relativePaths)
        {
            if (string.IsNullOrEmpty(relativePath) || Cache.ContainsKey(relativePath)
                || Prefetched.ContainsKey(relativePath)
                || ResourceLoader.Exists("res://Assets/" + relativePath))
            {
                continue;
            }
            string? full = SharedAbsolutePath(relativePath);
            if (full is not null && File.Exists(full) && Prefetching.TryAdd(relativePath, 0))
            {
                jobs.Add((relativePath, full));
            }
        }
        if (jobs.Count == 0)
        {
            return 0;
        }
        // Each batch is chained onto the previous task, so batches run one after another on the
        // thread pool. A batch runs even if the earlier one faulted.
        _prefetchTask = _prefetchTask.ContinueWith(_ =>
        {
            foreach ((string path, string full) in jobs)
            {
                try
                {
                    var document = new GltfDocument();
                    var state = new GltfState();
                    // A failed read leaves no entry, and Template later loads the file
                    // synchronously instead.
                    if (document.AppendFromFile(full, state) == Error.Ok)
                    {
                        Prefetched[path] = (document, state);
                    }
                }
                catch (Exception)
                {
                    // Il prefetch è ottimistico: il percorso di gioco ha già il suo fallback e il segnale del loader.
                }
                finally
                {
                    // The marker is cleared only after the result is stored. A later Prefetch
                    // therefore either sees the result or may retry a failed path.
                    Prefetching.TryRemove(path, out byte _);
                }
            }
        }, TaskScheduler.Default);
        // Returns the number of files queued, not the number loaded.
        return jobs.Count;
    }

    public static Node3D? Instantiate(string relativePath) => Template(relativePath)?.Instantiate<Node3D>();

    /// <summary>
    /// La pellicola del giorno passa i mesh sul canvas 2D: tolti il Primo e Secondo Piano e le stazioni inutili, i mesh allingono il lignaggio di canale — il canale è lettura di velocità, non d'arte.
    /// </summary>
    public static Mesh? LoadMesh(string relativePath)
    {
        // Prefers a child named "Mesh" and otherwise takes the first MeshInstance3D that has a
        // mesh. The instance is freed and only the mesh resource is returned.
        Node3D? instance = Instantiate(relativePath);
        if (instance is null)
        {
            return null;
        }
        Mesh? mesh = instance.GetNodeOrNull<MeshInstance3D>("Mesh")?.Mesh;
        mesh ??= instance.FindChildren("*", "MeshInstance3D").OfType<MeshInstance3D>().FirstOrDefault(node => node.Mesh is not null)?.Mesh;
        instance.Free();
        return mesh;
    }

    public static void ClearCache()
    {
        // Only the packed scenes are dropped, so the next Template call reloads them.
        Cache.Clear();
        // I GltfDocument prefetchati restano: gli asset di progetto del prossimo login sono i medesimi, e i join del prefetch li trovano sospesi.
    }

    /// <summary>
    /// Null results are cached too, so a missing model is loaded and warned about once until
    /// ClearCache runs.
    /// </summary>
    private static PackedScene? Template(string? relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
        {
            return null;
        }
        if (Cache.TryGetValue(relativePath, out PackedScene? cached))
        {
            return cached;
        }
        long started = LoadTimings.Start();
        PackedScene? scene = LoadImported(relativePath) ?? LoadFromSharedFolder(relativePath);
        LoadTimings.RecordSince("model", LoadTimings.ShortPath(relativePath), started);
        if (scene is null)
        {
            GD.PushWarning("Modello non disponibile: " + relativePath);
        }
        Cache[relativePath] = scene;
        return scene;
    }

    private static PackedScene? LoadImported(string relativePath)
    {
        string resPath = "res://Assets/" + relativePath;
        return ResourceLoader.Exists(resPath) ? GD.Load<PackedScene>(resPath) : null;
    }

    public static bool IsPrefetchIdle => _prefetchTask.IsCompleted;

    public static int PrefetchedCount => Prefetched.Count;

    /// <summary>
    /// Packs at most one prefetched document per call, so the main-thread cost can be spread over
    /// frames. Returns false once none are left.
    /// </summary>
    public static bool WarmOne()
    {
        foreach (string path in Prefetched.Keys)
        {
            // TryRemove means a document that LoadFromSharedFolder has already taken is skipped
            // rather than packed twice.
            if (Prefetched.TryRemove(path, out (GltfDocument Document, GltfState State) prefetched))
            {
                long started = LoadTimings.Start();
                Cache[path] = PackScene(prefetched.Document, prefetched.State);
                LoadTimings.RecordSince("prepared model", LoadTimings.ShortPath(path), started);
                return true;
            }
        }
        return false;
    }

    private static string? SharedAbsolutePath(string relativePath)
    {
        // A non-empty override replaces SharedAssets.Root. With no root at all, every shared path
        // is null.
        string? root = string.IsNullOrEmpty(SharedRootOverrideForLocalProbes) ? SharedAssets.Root : SharedRootOverrideForLocalProbes;
        return root is null ? null : Path.GetFullPath(Path.Combine(root, relativePath));
    }

    private static bool _sharedFolderMissingReported;

    private static PackedScene? LoadFromSharedFolder(string relativePath)
    {
        // A prefetched document is consumed once, and later loads come from Cache.
        if (Prefetched.TryRemove(relativePath, out (GltfDocument Document, GltfState State) prefetched))
        {
            return PackScene(prefetched.Document, prefetched.State);
        }
        string? full = SharedAbsolutePath(relativePath);
        if (full is null)
        {
            return null;
        }
        if (!File.Exists(full))
        {
            // Only the first missing file is printed, so a missing shared folder does not flood
            // the log.
            if (!_sharedFolderMissingReported)
            {
                _sharedFolderMissingReported = true;
                GD.Print("Modelli: file non trovato in " + full);
            }
            return null;
        }
        var document = new GltfDocument();
        var state = new GltfState();
        Error failure = document.AppendFromFile(full, state);
        if (failure != Error.Ok)
        {
            GD.PushWarning($"Modelli: {full} non si legge ({failure}).");
            return null;
        }
        return PackScene(document, state);
    }

    private static PackedScene? PackScene(GltfDocument document, GltfState state)
    {
        // GenerateScene instanzia la scena e i mesh nella risorsa GltfState: il PackedScene li isola in pool e restituisce copie indipendenti.
        if (document.GenerateScene(state, 30.0f, false, true) is not Node3D root)
        {
            return null;
        }
        // I materiali stampati autolume non raccolgono l'albedo della Lanterna: opaco fuori scena come dentro.
        foreach (MeshInstance3D instance in root.FindChildren("*", "MeshInstance3D").OfType<MeshInstance3D>())
        {
            if (instance.Mesh is null)
            {
                continue;
            }
            for (int surface = 0; surface < instance.Mesh.GetSurfaceCount(); surface++)
            {
                WorldLighting.MakeMatte(instance.Mesh.SurfaceGetMaterial(surface));
            }
        }
        // Owner assegnati prima del pack: i nodi generati non hanno proprietario di serie e il PackedScene li scarterebbe.
        foreach (Node node in root.FindChildren("*"))
        {
            node.Owner = root;
        }
        var scene = new PackedScene();
        Error error = scene.Pack(root);
        // The generated tree is freed once packed. A pack failure returns null, and Template
        // caches that null.
        root.Free();
        return error == Error.Ok ? scene : null;
    }
}
