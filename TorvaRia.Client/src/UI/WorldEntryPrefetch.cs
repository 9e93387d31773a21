using Godot;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>
/// Remembers the sector an account is docked at, then warms it while
/// Login → MainMenu → Lobby carry that traffic.
///
/// Why: the restored sector is known to the client by the end of the
/// login round-trip — seconds before the first game packet lands — so
/// every asset it owns (station mesh, jump gates, jumppoint textures)
/// can be uploaded through the GPU while the player is still reading
/// menus instead of peeling the universe in as they approach it.
///
/// This is orthogonal to the frame-time loading screen (Interlude): that
/// only masks *initial* placement, so restored planet textures and
/// connections still streamed in after the "ready" hand-off — the
/// visible pop-in. Pre-warming serves the data before placement runs,
/// which is what retires the masking hack. Parented to the tree root so
/// it survives the scene change it rides to the World.
/// </summary>
public sealed class WorldEntryPrefetch
{
    public const string DefaultPath = "user://torvaria_entry.cfg";
    private readonly string _path;
    private string _rememberedUser;
    private SectorId _rememberedSector;
    private int _rememberedShip = -1;
    private string _rememberedOwned;
    private string _prefetchedFor;

    /// <summary>
    /// The models every world load can touch regardless of account —
    /// ship hulls, jump gate, station — whose first use is WORSE than a
    /// few megabytes resident all session: GLB import is CPU-heavy on
    /// web, so an un-prefetched asset first used mid-play shows as a
    /// hitch. Queued once per session.
    /// </summary>
    private static readonly string[] CommonModels =
    {
        "Ships/Titan/Goliath.glb", "Ships/Dart/Dart.glb",
        "Ships/Stealther/Stealther.glb",
        "Ships/Voyager/Voyager.glb",
        "Ships/WingFighter/WingFighter.glb",
        "Jump Gate/Jump Gate.glb", "Station/RedStation.glb"
    };
    /// <summary>
    /// Static, so common models are queued once per process across every instance. Reset does not
    /// clear it.
    /// </summary>
    private static bool _commonQueued;

    public static int PrefetchCommon()
    {
        // Later calls add 0, so the count summed in Prefetch covers only newly queued models.
        if (_commonQueued)
            return 0;
        _commonQueued = true;
        return ModelCatalog.Prefetch(CommonModels);
    }

    public SectorId LastPrefetchedSector { get; private set; }
    public int LastPrefetchedShip { get; private set; } = -1;

    public WorldEntryPrefetch(string path = DefaultPath) => _path = path;

    /// <summary>
    /// Persist the current login BEFORE connecting. If the server is
    /// unreachable the user still relaunches straight into their sector
    /// with the right ship and its assets warm.
    /// </summary>
    public void Remember(string username, SectorId sector, ShipType? shipType)
    {
        // An empty name or SectorId.None is never saved, because TryRead treats None as nothing
        // remembered.
        if (string.IsNullOrEmpty(username) || sector == SectorId.None)
            return;
        int ship = shipType is ShipType typed ? (int)typed : -1;
        // Skips the load and save when this exact triple was the last one written, since each save
        // rewrites the whole file. The first call after launch always writes.
        if (username == _rememberedUser && sector == _rememberedSector &&
            ship == _rememberedShip)
            return;
        _rememberedUser = username;
        _rememberedSector = sector;
        _rememberedShip = ship;
        // Load before saving so other accounts' sections and this account's "owned" key survive
        // the rewrite.
        var config = new ConfigFile();
        config.Load(_path); // missing file → empty config; save() creates it
        string section = Section(username);
        config.SetValue(section, "sector", (int)sector);
        config.SetValue(section, "ship", ship);
        config.Save(_path);
    }

    /// <summary>
    /// The hulls the player owns for their last-played account. Saved on
    /// account login so the Lobby's ship cards are up from the FIRST
    /// paint — before the server's authoritative ShipCatalog lands — and
    /// so the warm-up below can queue their models while the connection
    /// is still in flight. Written only on CHANGE: the shipyard rebuilds
    /// its cards every few frames, and an ini savefile is a full file
    /// rewrite per call.
    /// </summary>
    public void RememberOwned(
        string username, IEnumerable<ShipType> owned)
    {
        if (string.IsNullOrEmpty(username))
            return;
        // SortedSet removes duplicates and fixes the order, so the same hulls given in any order
        // give the same string, e.g. {3,1,3} → "1,3".
        var ordered = new SortedSet<int>();
        foreach (var type in owned)
            ordered.Add((int)type);
        string joined = string.Join(",", ordered);
        if (joined == _rememberedOwned)
            return;
        _rememberedOwned = joined;
        var config = new ConfigFile();
        config.Load(_path);
        config.SetValue(Section(username), "owned", joined);
        config.Save(_path);
    }

    /// <summary>
    /// Cached hull ids, defined ShipTypes only. Malformed entries drop;
    /// a missing file or section is an empty list (cold start → the
    /// server's catalog is the only source, as before this existed).
    /// </summary>
    public System.Collections.Generic.List<ShipType> ReadOwned(
        string username)
    {
        var result = new System.Collections.Generic.List<ShipType>();
        if (string.IsNullOrEmpty(username))
            return result;
        var config = new ConfigFile();
        // A missing or unreadable file gives an empty list rather than an error.
        if (config.Load(_path) != Error.Ok)
            return result;
        string joined = (string)config.GetValue(
            Section(username), "owned", "");
        // An absent key reads as "", which splits into one empty part that fails TryParse, so the
        // result is empty.
        foreach (var part in joined.Split(','))
        {
            // The range check runs before the byte cast so out-of-range ids are rejected rather
            // than wrapped into a defined value.
            if (int.TryParse(part, out int id)
                && id >= 0 && id <= (int)byte.MaxValue
                && System.Enum.IsDefined(typeof(ShipType), (byte)id))
            {
                result.Add((ShipType)id);
            }
        }
        return result;
    }

    /// <summary>
    /// Queue the owned hulls' models. Cheap resident-wise (≈1.5 MB/ship,
    /// the ship select asks for exactly this), and in the owned set are
    /// the hulls whose first FIRST use is worst: Goliath is the spawn
    /// ship, and Voyager/WingFighter are the mining ships players reach
    /// for most. A hull prefetched is a hitch the controlled-ship swap
    /// doesn't have.
    /// </summary>
    public static int PrefetchHulls(System.Collections.Generic.IEnumerable<ShipType> hulls)
    {
        var paths = new System.Collections.Generic.List<string>();
        string path;
        foreach (var hull in hulls)
            if ((path = ModelCatalog.Ship(hull)) != null)
                paths.Add(path);
        return ModelCatalog.Prefetch(paths);
    }

    /// <summary>
    /// The remembered sector, or false if there's nothing usable (no
    /// file, different account, sector None). Gate/star/asteroid PATHS
    /// are not stored — they're seed-deterministic and live in
    /// SectorBackgroundCatalog, so the sector number alone recreates
    /// them exactly.
    /// </summary>
    public bool TryRead(string username, out SectorId sector, out int shipType)
    {
        sector = SectorId.None;
        shipType = -1;
        var config = new ConfigFile();
        if (string.IsNullOrEmpty(username) || config.Load(_path) != Error.Ok)
            return false;
        string section = Section(username);
        // A missing section or key reads as the defaults given here, 0 for the sector and -1 for
        // the ship.
        sector = (SectorId)(int)config.GetValue(section, "sector", 0);
        shipType = (int)config.GetValue(section, "ship", -1);
        // A usable sector can still come back with ship -1, meaning no ship was remembered.
        return sector != SectorId.None;
    }

    /// <summary>
    /// Queue assets for the remembered sector's docking cell. Falls back
    /// to <paramref name="fallbackSector"/> (the un-patched baked UI
    /// sector) when there's no remembered account. Idempotent per
    /// account, so repeated Login.SetupMain() stages are free.
    /// </summary>
    public int Prefetch(
        string username, SectorId fallbackSector,
        AlienMeshCache aliens)
    {
        // Once per account name. A different name, or a call after Reset, queues again.
        if (string.IsNullOrEmpty(username) || username == _prefetchedFor)
            return 0;
        // On fallback TryRead has left ship at -1, so no single ship model is queued.
        if (!TryRead(username, out var sector, out int ship))
            sector = fallbackSector;
        if (sector == SectorId.None)
            return 0;
        // The account is marked only once a usable sector exists, so an attempt that returned 0
        // here can be retried.
        _prefetchedFor = username;
        LastPrefetchedSector = sector;
        LastPrefetchedShip = ship;
        int queued = PrefetchCommon()
            + SectorBackgroundCatalog.PrefetchSector(sector)
            + (aliens?.PrefetchSector(sector) ?? 0);
        if (ship >= 0)
        {
            string shipPath = ModelCatalog.Ship((ShipType)(byte)ship);
            if (shipPath != null)
                queued += ModelCatalog.Prefetch(new[] { shipPath });
        }
        // The owned hulls can include the remembered ship, so the same path may be requested
        // twice.
        queued += PrefetchHulls(ReadOwned(username));
        return queued;
    }

    /// <summary>
    /// One idle-time GPU-upload batch while the world is live (see the
    /// node wiring). Meshes first: they're the hitch-shaped assets;
    /// textures behind them are small but still worth banking.
    /// </summary>
    public bool WarmStep() =>
        ModelCatalog.WarmOne() || SectorBackgroundCatalog.WarmOne();

    /// <summary>Called when the server session ends, so the next login
    /// from the lobby can pre-warm again.</summary>
    public void Reset() => _prefetchedFor = null;

    /// <summary>
    /// Lower-cased so "Pilot" and "pilot" share one section.
    /// </summary>
    private static string Section(string username) =>
        "account " + username.ToLowerInvariant();
}
