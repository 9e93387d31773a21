using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Godot;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

// The sectors' maps, from `backgrounds.json`.
internal static class SectorBackgroundCatalog
{
    // THE FALLBACK — a map the file does not cover, or one whose art is
    // missing, fades INTO this tint (a flat sector is readable, the black
    // void is not).
    internal readonly record struct Theme(string Id, Color FallbackTint);

    /// <summary>
    /// The same tint and id as the S4_5 entry; any sector not listed in the switch gets it.
    /// </summary>
    private static readonly Theme Unknown = new(
        "Null_Space", new Color(0.078f, 0.051f, 0.169f));

    private static readonly Dictionary<string, Texture2D> Cache = new();
    private static readonly string[] Extensions = ["png", "webp", "jpg"];
    public const int MaximumGridSide = 16;
    private static bool _sharedFolderMissingReported;
    private static bool _dataFailureReported;

    internal static SectorBackgroundData? DataOverrideForLocalProbes { get; set; }

    public static SectorBackground? Background(SectorId sector)
    {
        // A local probe override replaces the embedded data entirely. An unusable embedded file
        // warns once, and every sector then takes its fallback theme.
        if (DataOverrideForLocalProbes is not { } data &&
            !SectorBackgroundData.TryGetEmbedded(
                out data, out string failure))
        {
            if (!_dataFailureReported)
            {
                _dataFailureReported = true;
                GD.PushWarning(
                    "Sfondi: backgrounds.json non usabile, uso le tinte di riserva. " +
                    failure);
            }
            return null;
        }
        return data.TryGet(sector, out var background) ? background : null;
    }

    public static SectorBackgroundCatalog.Theme ThemeOf(SectorId sector)
    {
        var background = Background(sector);
        return background is null
            ? FallbackThemeOf(sector)
            : new SectorBackgroundCatalog.Theme(background.ThemeId, ColorOf(background.Tint));
    }

    /// <summary>
    /// Reads 0xRRGGBB; bits above 24 are ignored. For example, 0xFF8000 gives (1, 0.502, 0).
    /// </summary>
    public static Color ColorOf(uint rgb, float alpha = 1f)
        => new(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f,
               (rgb & 0xFF) / 255f, alpha);

    // A sector with no background entry falls back to a flat tint per
    // faction region.
    private static SectorBackgroundCatalog.Theme FallbackThemeOf(SectorId sector) => sector switch
    {
        SectorId.S1_1 or SectorId.S1_2 or SectorId.S1_3
            or SectorId.S1_4 =>
            new("Syndicate_Soft", new Color(0.227f, 0.082f, 0.094f)),
        SectorId.S2_1 or SectorId.S2_2 or SectorId.S2_3
            or SectorId.S2_4 =>
            new("Directorate_Soft", new Color(0.071f, 0.137f, 0.220f)),
        SectorId.S3_1 or SectorId.S3_2 or SectorId.S3_3
            or SectorId.S3_4 =>
            new("Collective_Soft", new Color(0.067f, 0.188f, 0.165f)),
        SectorId.S4_1 or SectorId.S4_2 or SectorId.S4_3 =>
            new("Battle_Frontier", new Color(0.165f, 0.071f, 0.157f)),
        SectorId.S4_4 =>
            new("Eclipse_Core", new Color(0.102f, 0.031f, 0.149f)),
        SectorId.S1_5 or SectorId.S1_6 or SectorId.S1_7
            or SectorId.S2_5 or SectorId.S2_6 or SectorId.S2_7
            or SectorId.S3_5 or SectorId.S3_6 or SectorId.S3_7
            or SectorId.S5_1 or SectorId.S5_2 or SectorId.S5_3 =>
            new("Deep_Swarm", new Color(0.133f, 0.039f, 0.161f)),
        SectorId.S1_8 or SectorId.S2_8 or SectorId.S3_8 =>
            new("Corsair_Nebula", new Color(0.122f, 0.161f, 0.071f)),
        SectorId.S4_5 => new("Null_Space", new Color(0.078f, 0.051f, 0.169f)),
        _ => Unknown
    };

    // The backdrop as loaded textures, tile by tile; a backdrop without a
    // complete tile grid loads as one single image.
    public static bool TryLoadBackdrop(BackdropSpec backdrop, out Texture2D[] tiles, out Vector2I grid)
    {
        // A complete tile grid wins over the single image; only when no grid loads is the backdrop
        // treated as one picture.
        if (TryLoadTiles(backdrop.Image, out tiles, out grid))
        {
            return true;
        }

        grid = Vector2I.One;
        if (TryLoadImage(backdrop.Image, out var single))
        {
            tiles = [single];
            return true;
        }
        tiles = [];
        return false;
    }

    // The backdrop TILE SET, addressed exactly as the parallax cuts it:
    // a grid image is `<name>_r<ROW>c<COL>` (also accepted as
    // `<name>_<ROW>_<COL>`), row 0 at the TOP (image convention). A missing
    // tile 0,0 means this sector ships one image, and the caller falls back
    // to the single-image name.
    public static bool TryLoadTiles(string imagePath, out Texture2D[] tiles, out Vector2I grid)
    {
        tiles = [];
        grid = Vector2I.One;
        if (string.IsNullOrEmpty(imagePath)) return false;

        // Paths are relative to `Maps/` ('/' always).
        string directory = Path.GetDirectoryName(imagePath)?.Replace('\\', '/') ?? string.Empty;
        string baseName = Path.GetFileNameWithoutExtension(imagePath);
        if (!TryLoadTile(directory, baseName, 0, 0, out _))
        {
            return false;
        }

        int cols = 1;
        // The grid size is read only along row 0 and column 0, capped at MaximumGridSide per side
        // (at most 16x16 = 256 tiles). Tiles beyond the first gap on either edge are never looked
        // at.
        while (cols < MaximumGridSide
               && TryLoadTile(directory, baseName, 0, cols, out _))
        {
            cols++;
        }
        int rows = 1;
        while (rows < MaximumGridSide
               && TryLoadTile(directory, baseName, rows, 0, out _))
        {
            rows++;
        }

        // A MISSING middle tile must not leave a black seam: the whole
        // sector then rides the single image until its tiles are all in.
        var loaded = new Texture2D[rows * cols];
        // Every cell inside the measured rectangle must exist; one hole rejects the whole grid.
        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                if (!TryLoadTile(directory, baseName, row, col, out var texture))
                {
                    GD.Print(
                        $"Sfondi: {imagePath} ha una griglia {cols}x{rows} " +
                        $"incompleta (manca r{row}c{col}); uso l'immagine unica.");
                    return false;
                }
                loaded[row * cols + col] = texture;
            }
        }
        tiles = loaded;
        grid = new Vector2I(cols, rows);
        return true;
    }

    private static bool TryLoadTile(string directory, string baseName,
        int row, int column, out Texture2D texture)
    {
        // An empty directory yields no leading '/', so a bare name stays `name_r0c0.png`.
        string folder = string.IsNullOrEmpty(directory) ? string.Empty : directory + "/";
        foreach (string file in new[]
                 {
                     $"{baseName}_r{row}c{column}",
                     $"{baseName}_{row}_{column}"
                 })
        {
            foreach (string extension in Extensions)
            {
                if (TryLoadImage(folder + file + "." + extension, out texture))
                {
                    return true;
                }
            }
        }
        // Only meaningful when this returns true; callers must check the result before using the
        // texture.
        texture = null!;
        return false;
    }

    // Whatever a map declares (the data's `image` field and its overlays):
    // paths relative to `Maps/`, looked up in the build's assets first and
    // then in the shared folder.
    // A missing map image shows the sector's fallback tint instead.
    public static bool TryLoadImage(string mapsRelativePath, out Texture2D texture)
    {
        texture = null!;
        return !string.IsNullOrEmpty(mapsRelativePath) && TryLoad("Maps/" + mapsRelativePath, out texture);
    }

    // The graded minimap as assembled pixels — built once per sector and
    // cached. Null when the backdrop has no grade to show.
    public static bool TryLoadGradedMinimap(SectorBackground background, out Texture2D texture)
    {
        // A null entry means "already tried, nothing to show", so a sector without grade or art is
        // never rebuilt.
        if (GradedMinimaps.TryGetValue(background.Sector, out texture!))
        {
            return texture is not null;
        }

        // Lazy and memoized; the build time is recorded.
        long started = LoadTimings.Start();
        GradeSpec? grade = background.Backdrop.Grade;
        texture = grade is null ? null : BuildGradedMinimap(background.Backdrop, grade);
        LoadTimings.RecordSince(
            "minimap", background.Sector.ToString(), started, threshold: 10);
        GradedMinimaps[background.Sector] = texture;
        return texture is not null;
    }

    public const int GradedMinimapWidth = 420;

    private static readonly Dictionary<SectorId, Texture2D> GradedMinimaps = new();

    private static Texture2D? BuildGradedMinimap(BackdropSpec backdrop, GradeSpec grade)
    {
        if (!TryLoadBackdrop(backdrop, out var tiles, out var grid))
        {
            return null;
        }

        const int width = GradedMinimapWidth;
        // Aspect 17000:9000 at 420 wide: 420 * 9000 / 17000 = 222.35, so the minimap is 420x222.
        int height = Mathf.Max(1, Mathf.RoundToInt(
            width * 9000f / 17000f));
        var mosaic = Image.CreateEmpty(width, height, false, Image.Format.Rgb8);
        // Tiles and the panel share normalised image space (0..1 across the whole backdrop); the
        // minimap shows only the part inside the panel.
        Rect2 panel = SectorParallaxBackground.SafeImageRect(backdrop);
        for (int row = 0; row < grid.Y; row++)
        {
            for (int column = 0; column < grid.X; column++)
            {
                var tile = new Rect2(
                    new Vector2((float)column / grid.X, (float)row / grid.Y),
                    new Vector2(1f / grid.X, 1f / grid.Y));
                var overlap = tile.Intersection(panel);
                if (overlap.Size.X <= 0f || overlap.Size.Y <= 0f) continue;

                // Overlap edges are scaled from panel space to minimap pixels. With a full 0..1
                // panel and a 2x1 grid, column 1 covers 0.5..1, giving x = 210 and right = 420.
                int x = Mathf.RoundToInt(
                    (overlap.Position.X - panel.Position.X) / panel.Size.X * width);
                int right = Mathf.RoundToInt(
                    (overlap.End.X - panel.Position.X) / panel.Size.X * width);
                int y = Mathf.RoundToInt(
                    (overlap.Position.Y - panel.Position.Y) / panel.Size.Y * height);
                int bottom = Mathf.RoundToInt(
                    (overlap.End.Y - panel.Position.Y) / panel.Size.Y * height);
                // Rounding can collapse a thin sliver to zero pixels; such a tile adds nothing and
                // is skipped.
                if (right <= x || bottom <= y) continue;

                Image? source = tiles[row * grid.X + column].GetImage();
                // One tile without readable pixels abandons the whole minimap, and that null is
                // cached for the sector.
                if (source is null) return null;
                // GetRegion and Convert need uncompressed pixels, and BlitRect needs the slice in
                // the mosaic's Rgb8 format.
                if (source.IsCompressed())
                {
                    source.Decompress();
                }
                source.ClearMipmaps();
                source.Convert(Image.Format.Rgb8);
                var size = new Vector2(source.GetWidth(), source.GetHeight());
                var start = (overlap.Position - tile.Position) / tile.Size * size;
                var end = (overlap.End - tile.Position) / tile.Size * size;
                // At least one source pixel, so a tiny overlap still gives Resize something to
                // stretch.
                var area = new Rect2I((int)start.X, (int)start.Y,
                    Mathf.Max(1, (int)end.X - (int)start.X),
                    Mathf.Max(1, (int)end.Y - (int)start.Y));
                var slice = source.GetRegion(area);
                slice.Resize(right - x, bottom - y, Image.Interpolation.Bilinear);
                mosaic.BlitRect(slice, new Rect2I(0, 0, right - x, bottom - y), new Vector2I(x, y));
            }
        }

        // Apply the sector's colour grade to the baked pixels.
        byte[] bytes = mosaic.GetData();
        // Rgb8 is three bytes per pixel; the `index + 2` bound never reads past a partial triple.
        for (int index = 0; index + 2 < bytes.Length; index += 3)
        {
            (float nr, float ng, float nb) = grade.Apply(
                bytes[index] / 255f, bytes[index + 1] / 255f, bytes[index + 2] / 255f);
            // The grade may leave 0..1; clamping first keeps the byte cast from wrapping.
            bytes[index] = (byte)Mathf.RoundToInt(Mathf.Clamp(nr, 0f, 1f) * 255f);
            bytes[index + 1] = (byte)Mathf.RoundToInt(Mathf.Clamp(ng, 0f, 1f) * 255f);
            bytes[index + 2] = (byte)Mathf.RoundToInt(Mathf.Clamp(nb, 0f, 1f) * 255f);
        }
        var graded = Image.CreateFromData(width, height, false, Image.Format.Rgb8, bytes);
        graded.GenerateMipmaps();
        return ImageTexture.CreateFromImage(graded);
    }

    public static Texture2D FallbackTexture(Color tint)
    {
        // The flat fallback, tinted per sector so even without art a faction
        // palette is legible — never a black void over a missing background.
        var gradient = new Gradient
        {
            Offsets = [0f, 1f],
            Colors = [tint * 1.45f, tint * 0.35f]
        };
        // A 256x256 diagonal ramp from a brightened tint (x1.45) at the top to a darkened one
        // (x0.35) at the bottom.
        return new GradientTexture2D
        {
            Gradient = gradient,
            Width = 256,
            Height = 256,
            FillFrom = new Vector2(0.25f, 0f),
            FillTo = new Vector2(0.75f, 1f)
        };
    }

    public static void ClearCache()
    {
        Cache.Clear();
        GradedMinimaps.Clear();
        Prefetched.Clear();
        // Forgetting the prefetched sector lets the next PrefetchSector for the same sector stream
        // again.
        _prefetchedSector = 0;
    }

    // The warm map stream: the images of the sector most likely to open next
    // are decoded on a worker in the BACKGROUND, then collected on the MAIN
    // thread one per call (`WarmOne`) — collecting means
    // `ImageTexture.CreateFromImage`, which may not run on a worker.
    public static bool IsPrefetchIdle { get { return _prefetchTask.IsCompleted; } }
    public static int PrefetchedCount { get { return Prefetched.Count; } }

    // One prepared map per call, into the cache (false when nothing is
    // ready).
    public static bool WarmOne()
    {
        // Keys may be removed concurrently by LoadFromSharedFolder. Losing the TryRemove race just
        // moves on to the next key.
        foreach (string path in Prefetched.Keys)
        {
            if (!Prefetched.TryRemove(path, out var image))
            {
                continue;
            }
            long started = LoadTimings.Start();
            Cache[path] = ImageTexture.CreateFromImage(image);
            LoadTimings.RecordSince("prepared map", LoadTimings.ShortPath(path), started, threshold: 10);
            return true;
        }
        return false;
    }

    // Call where the destination is known; re-aiming at the same sector
    // does nothing.
    public static int PrefetchSector(SectorId sector)
    {
        // The zero SectorId is treated as no destination.
        if (sector == 0 || sector == _prefetchedSector)
        {
            return 0;
        }
        _prefetchedSector = sector;
        Prefetched.Clear(); // a new sector's stream; the old one is moot

        SectorBackground? background = Background(sector);
        if (background is null)
        {
            return 0;
        }

        var jobs = new List<(string Path, string Absolute)>();
        foreach (string image in ImagePathsOf(background))
        {
            string cachePath = "Maps/" + image;
            // Only shared-folder art is streamed; cached or build-shipped images load through the
            // normal path.
            if (Cache.ContainsKey(cachePath) || ResourceLoader.Exists("res://Assets/" + cachePath))
            {
                continue; // already cached or shipped with the build; nothing to stream
            }
            string? absolute = SharedAbsolutePath(cachePath);
            // TryAdd keeps a path already in flight from being queued a second time.
            if (absolute is not null && File.Exists(absolute) && Prefetching.TryAdd(cachePath, 0))
            {
                jobs.Add((cachePath, absolute));
            }
        }
        if (jobs.Count == 0)
        {
            return 0;
        }

        // Each batch is chained after the previous one, so decoding stays on one worker at a time.
        // The default continuation runs whether the earlier batch finished or faulted.
        _prefetchTask = _prefetchTask.ContinueWith(_ =>
        {
            foreach (var (path, absolute) in jobs)
            {
                try
                {
                    var image = Image.LoadFromFile(absolute);
                    if (image is null)
                    {
                        continue;
                    }
                    if (!image.HasMipmaps())
                    {
                        image.GenerateMipmaps();
                    }
                    // Picked up on the main thread by WarmOne or by LoadFromSharedFolder,
                    // whichever comes first.
                    Prefetched[path] = image;
                }
                catch (Exception)
                {
                    // best effort: the main-thread load replays the failure
                    // when the sector is actually shown.
                }
                finally
                {
                    // Cleared even on failure, so a later prefetch can queue the path again.
                    Prefetching.TryRemove(path, out byte _);
                }
            }
        }, TaskScheduler.Default);
        return jobs.Count;
    }

    // Every image one sector's background draws: the starfield, the base art
    // (tile by tile), each overlay, each landmark and the minimap.
    private static IEnumerable<string> ImagePathsOf(SectorBackground background)
    {
        if (!string.IsNullOrEmpty(background.Starfield?.Image))
        {
            yield return background.Starfield.Image;
        }

        if (background.Backdrop is not null && !string.IsNullOrEmpty(background.Backdrop.Image))
        {
            bool tiled = false;
            // Tiles are found only by File.Exists under the shared folder. A grid that ships only
            // in the build yields the single image name instead, which the prefetcher then skips.
            foreach (string tile in TilePathsOf(background.Backdrop.Image))
            {
                tiled = true;
                yield return tile;
            }
            if (!tiled)
            {
                yield return background.Backdrop.Image; // single named fallback
            }
        }

        foreach (OverlaySpec overlay in background.Overlays ?? [])
        {
            if (!string.IsNullOrEmpty(overlay.Image))
            {
                yield return overlay.Image;
            }
        }

        foreach (LandmarkSpec landmark in background.Landmarks ?? [])
        {
            if (!string.IsNullOrEmpty(landmark.Image))
            {
                yield return landmark.Image;
            }
        }

        if (!string.IsNullOrEmpty(background.Minimap?.Image))
        {
            yield return background.Minimap.Image;
        }
    }

    // The grid tile paths of `imagePath` (the same naming as `TryLoadTile`,
    // row 0 at the top), or an empty list when the art is one single image
    // or its grid is incomplete. Files are checked with `File.Exists` under
    // the shared folder.
    private static List<string> TilePathsOf(string imagePath)
    {
        var paths = new List<string>();
        string directory = Path.GetDirectoryName(imagePath)?.Replace('\\', '/') ?? string.Empty;
        string folder = string.IsNullOrEmpty(directory) ? string.Empty : directory + "/";
        string baseName = Path.GetFileNameWithoutExtension(imagePath);

        string? FileFor(int row, int column)
        {
            foreach (string name in new[] { $"{baseName}_r{row}c{column}", $"{baseName}_{row}_{column}" })
            {
                foreach (string extension in Extensions)
                {
                    string candidate = folder + name + "." + extension;
                    string? absolute = SharedAbsolutePath("Maps/" + candidate);
                    if (absolute is not null && File.Exists(absolute))
                    {
                        return candidate;
                    }
                }
            }
            return null;
        }

        if (FileFor(0, 0) is null)
        {
            return paths; // single-image sector
        }

        int cols = 1;
        while (cols < MaximumGridSide && FileFor(0, cols) is not null)
        {
            cols++;
        }
        int rows = 1;
        while (rows < MaximumGridSide && FileFor(rows, 0) is not null)
        {
            rows++;
        }

        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < cols; column++)
            {
                if (FileFor(row, column) is not { } path)
                {
                    // This mirrors TryLoadTiles: an incomplete grid streams the single image
                    // instead.
                    return new List<string>(); // incomplete grid -> single-image fallback
                }
                paths.Add(path);
            }
        }
        return paths;
    }

    // The absolute path of a `Maps/...` relative path under the shared
    // folder (or under the test override when one is set).
    private static string? SharedAbsolutePath(string relativePath)
    {
        if (!string.IsNullOrEmpty(SharedRootOverrideForLocalProbes))
        {
            return Path.GetFullPath(Path.Combine(SharedRootOverrideForLocalProbes, relativePath));
        }

        string? root = SharedAssets.Root;
        return root is null ? null : Path.GetFullPath(Path.Combine(root, relativePath));
    }

    // TEST seam: redirect every shared-art lookup at a fixture (null =
    // production).
    internal static string? SharedRootOverrideForLocalProbes { get; set; }

    // The shared-folder loader: a map that did not ship with the build is
    // read from the shared art folder; a prefetched image is used first.
    private static Texture2D? LoadFromSharedFolder(string relativePath)
    {
        // A prefetched image is consumed here even under the test override, before any disk
        // access.
        if (Prefetched.TryRemove(relativePath, out var image))
        {
            long hitStarted = LoadTimings.Start();
            var cached = ImageTexture.CreateFromImage(image);
            LoadTimings.RecordSince("map ready", LoadTimings.ShortPath(relativePath), hitStarted, threshold: 10);
            return cached;
        }
        if (!string.IsNullOrEmpty(SharedRootOverrideForLocalProbes))
        {
            return LoadFile(Path.GetFullPath(Path.Combine(
                SharedRootOverrideForLocalProbes, relativePath)));
        }
        string? root = SharedAssets.Root;
        if (root is null)
        {
            return null;
        }
        string absolute = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!File.Exists(absolute))
        {
            // Only the first missing path is reported per session; later misses stay silent.
            ReportSharedFolderOnce(absolute);
            return null;
        }
        return LoadFile(absolute);
    }

    private static Texture2D? LoadFile(string absolute)
    {
        // The override branch reaches here without an existence check, so this one still guards
        // it.
        if (!File.Exists(absolute))
        {
            return null;
        }

        // Runtime file load: no import step exists for a file the artist
        // drops into the folder.
        long started = LoadTimings.Start();
        var image = Image.LoadFromFile(absolute);
        if (image is null)
        {
            return null;
        }
        // Files loaded at runtime skip the import step, so mipmaps are built here when the file
        // has none.
        if (!image.HasMipmaps())
        {
            image.GenerateMipmaps();
        }
        var texture = ImageTexture.CreateFromImage(image);
        LoadTimings.RecordSince("map", LoadTimings.ShortPath(absolute), started, threshold: 10);
        return texture;
    }

    private static void ReportSharedFolderOnce(string absolute)
    {
        if (_sharedFolderMissingReported)
        {
            return;
        }
        _sharedFolderMissingReported = true;
        GD.Print("Sfondi: nessuna arte in " + Path.GetDirectoryName(absolute) + "; uso la tinta del tema.");
    }

    private static bool TryLoad(string relativePath, out Texture2D texture)
    {
        // A hit may be a cached null, which still answers false without touching the disk.
        if (Cache.TryGetValue(relativePath, out texture!))
        {
            return texture is not null;
        }

        string resPath = "res://Assets/" + relativePath;
        texture = ResourceLoader.Exists(resPath)
            ? GD.Load<Texture2D>(resPath)
            : LoadFromSharedFolder(relativePath);

        // Misses are cached as null too, so a missing file is probed once and then answered from
        // the cache until ClearCache. The tile probes in TryLoadTiles rely on this: the grid pass
        // re-asks for tiles the size probes already loaded.
        Cache[relativePath] = texture;
        return texture is not null;
    }

    // Prefetch state: `Prefetched` holds images decoded on the worker and
    // waiting for the main thread; `Prefetching` holds the paths in flight.
    private static readonly ConcurrentDictionary<string, Image> Prefetched = new();
    private static readonly ConcurrentDictionary<string, byte> Prefetching = new();
    private static SectorId _prefetchedSector = 0;
    private static Task _prefetchTask = Task.CompletedTask;
}
