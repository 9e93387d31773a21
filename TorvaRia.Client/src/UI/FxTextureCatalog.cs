using System.Collections.Generic;
using System.IO;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// FX textures are loaded once, from the packed resources when present,
/// otherwise from the shared asset root.
/// </summary>
internal static class FxTextureCatalog
{
    internal static string SharedRootOverrideForLocalProbes { get; set; }

    private static readonly Dictionary<string, Texture2D> Cache = new();

    public static Texture2D Load(string relativePath)
    {
        if (Cache.TryGetValue(relativePath, out Texture2D texture)) return texture;
        Texture2D loaded = LoadUncached(relativePath);
        // A null result is cached as well, so a missing texture is looked up only once.
        Cache[relativePath] = loaded;
        return loaded;
    }

    private static Texture2D LoadUncached(string relativePath)
    {
        long start = Networking.LoadTimings.Start();
        Texture2D texture = LoadUncachedFile(relativePath);
        Networking.LoadTimings.RecordSince("fx", relativePath, start, 10.0);
        return texture;
    }

    private static Texture2D LoadUncachedFile(string relativePath)
    {
        string embedded = "res://Assets/FX/" + relativePath;
        if (ResourceLoader.Exists(embedded))
        {
            return ResourceLoader.Load<Texture2D>(embedded);
        }
        string sharedRoot = SharedRootOverrideForLocalProbes;
        // An empty override counts as unset. With no root available at all, the result is null.
        if (string.IsNullOrEmpty(sharedRoot)) sharedRoot = SharedAssets.Root;
        if (sharedRoot == null) return null;
        // GetFullPath normalises the combined path before the existence check.
        string path = Path.GetFullPath(Path.Combine(sharedRoot, "FX", relativePath));
        if (!File.Exists(path)) return null;
        Image image = Image.LoadFromFile(path);
        if (image == null) return null;

        // Mipmaps let the texture be drawn at smaller sizes with smooth filtering.
        if (!image.HasMipmaps()) image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }
}
