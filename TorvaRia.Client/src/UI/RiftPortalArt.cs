/*
 * Loads rift portal artwork from packed resources or, failing that, from the shared asset folder
 * on disk, and keeps at most Resident rifts loaded in a most-recent-first list. For checks the
 * failure set and that list first, and moves any hit to the front. On a miss it calls Load, which
 * parses portal.json, checks the numbers and only then loads portal.png. Failed loads are
 * remembered so they are not retried. TryGetModelHole reads a separate normalised pivot and radius
 * from the same JSON, caching each result per rift id, including a missing one.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using Godot;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;

namespace TorvaRia.Client.UI;

// Rift portal artwork read from Rift/<Folder>/portal.json and portal.png.
// Textures are converted to RGBA8 and carry mipmaps.
internal sealed class RiftPortalArt
{
	public required Texture2D Texture { get; init; }
	public required float ImageSize { get; init; }
	public required Vector2 HoleCentre { get; init; }
	public required float HoleRadius { get; init; }
	public required float StartAngleDegrees { get; init; }
	/// <summary>
	/// Lets Release run only once, so the texture is disposed at most once.
	/// </summary>
	public bool Released { get; private set; }

	public void Release()
	{
		if (Released) return;
		Released = true;
		Texture.Dispose();
	}
}

internal static class RiftPieceCatalog
{
	public const int Resident = 2;

	// When set, no rift reports any portal art.
	internal static bool ArtMissingForProbes { get; set; }

	/// <summary>
	/// Index 0 is the most recently used rift and the last entry is the next to be evicted; the
	/// list never holds more than Resident entries after For returns.
	/// </summary>
	private static readonly List<(string Id, RiftPortalArt Art)> Loaded = new();
	/// <summary>
	/// Ids whose art failed to load; For answers null for them without reading any files again.
	/// </summary>
	private static readonly HashSet<string> Missing = new();
	/// <summary>
	/// Stores null results too, so a missing or invalid hole is parsed only once per id.
	/// </summary>
	private static readonly Dictionary<string, (Vector2 Centre, float Radius)?> ModelHoles = new();

	public static RiftPortalArt For(RiftDefinition rift)
	{
		if (ArtMissingForProbes || Missing.Contains(rift.Id)) return null;
		int found = Loaded.FindIndex(entry => entry.Id == rift.Id);
		if (found >= 0)
		{
			var entry = Loaded[found];
			Loaded.RemoveAt(found);
			// Moving a hit to the front keeps it from being the next eviction.
			Loaded.Insert(0, entry);
			return entry.Art;
		}
		long started = LoadTimings.Start();
		RiftPortalArt art = Load(rift);
		LoadTimings.RecordSince("ui", $"Rift/{FolderName(rift.Id)}/portal", started);
		if (art is null) { Missing.Add(rift.Id); return null; }
		Loaded.Insert(0, (rift.Id, art));
		// With Resident at 2 and list A,B, loading C gives C,A,B; B's texture is released and
		// removed, leaving C,A.
		while (Loaded.Count > Resident)
		{
			var old = Loaded[^1];
			old.Art.Release();
			Loaded.RemoveAt(Loaded.Count - 1);
		}
		return art;
	}

	public static bool TryGetModelHole(RiftDefinition rift, out Vector2 centre, out float radius)
	{
		if (!ModelHoles.TryGetValue(rift.Id, out var hole))
			ModelHoles[rift.Id] = hole = ReadModelHole(rift);
		centre = hole?.Centre ?? Vector2.Zero;
		radius = hole?.Radius ?? 0f;
		return hole.HasValue;
	}

	private static (Vector2 Centre, float Radius)? ReadModelHole(RiftDefinition rift)
	{
		string meta = $"Rift/{FolderName(rift.Id)}/portal.json";
		string json = ReadText(meta);
		if (json is null) return null;
		try
		{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			var pivot = root.GetProperty("pivotModel");
			var centre = new Vector2(pivot[0].GetSingle(), pivot[1].GetSingle());
			float radius = root.GetProperty("hole").GetProperty("innerRadius").GetSingle();
			// Model-space values: each centre axis must lie within ±0.5 and the radius in (0,
			// 0.5]; the negated radius comparison also rejects NaN.
			if (!float.IsFinite(centre.X) || !float.IsFinite(centre.Y) ||
				Mathf.Abs(centre.X) > 0.5f || Mathf.Abs(centre.Y) > 0.5f ||
				!(radius > 0f) || radius > 0.5f)
				return null;
			return (centre, radius);
		}
		catch (Exception exception) when (exception is JsonException or KeyNotFoundException or
			InvalidOperationException or FormatException or IndexOutOfRangeException)
		{
			GD.PushWarning($"[UI] {meta} illeggibile: {exception.Message}");
			return null;
		}
	}

	public static string FolderName(string id)
	{
		string name = string.Empty;
		// Example: "ember_gate" becomes "EmberGate"; doubled or edge underscores add no empty
		// part, and an id of only underscores yields an empty name.
		foreach (string part in id.Split('_', StringSplitOptions.RemoveEmptyEntries))
			name += char.ToUpperInvariant(part[0]) + part[1..];
		return name;
	}

	private static RiftPortalArt Load(RiftDefinition rift)
	{
		string dir = "Rift/" + FolderName(rift.Id) + "/";
		string json = ReadText(dir + "portal.json");
		if (json is null) return null;
		float size, inner, start;
		Vector2 pivot;
		try
		{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			size = root.GetProperty("size").GetSingle();
			inner = root.GetProperty("innerRadiusPx").GetSingle();
			// The start angle is optional and defaults to 0 degrees.
			start = root.TryGetProperty("startAngleDeg", out var angle)
				? angle.GetSingle()
				: 0f;
			var p = root.GetProperty("pivotPx");
			pivot = new Vector2(p[0].GetSingle(), p[1].GetSingle());
		}
		catch (Exception exception) when (exception is JsonException or KeyNotFoundException or
			InvalidOperationException or FormatException or IndexOutOfRangeException)
		{
			GD.PushWarning($"[UI] {dir}portal.json illeggibile: {exception.Message}");
			return null;
		}
		// The negated size test rejects NaN as well as zero or negative values; a negative inner
		// radius passes here and is clamped to 0 below.
		if (!(size > 0f) || !float.IsFinite(inner) || !float.IsFinite(start) ||
			!float.IsFinite(pivot.X) || !float.IsFinite(pivot.Y)) return null;
		var texture = LoadTexture(dir + "portal.png");
		if (texture is null) return null;
		return new RiftPortalArt {
			Texture = texture,
			ImageSize = size,
			HoleCentre = pivot,
			HoleRadius = Mathf.Max(0f, inner),
			StartAngleDegrees = start,
		};
	}

	// Paths are relative to the shared asset root.
	private static string SharedFile(string path)
	{
		string root = SharedAssets.Root;
		if (root is null) return null;
		string file = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, path));
		return System.IO.File.Exists(file) ? file : null;
	}

	private static string ReadText(string path)
	{
		string packed = "res://Assets/" + path;
		if (Godot.FileAccess.FileExists(packed)) return Godot.FileAccess.GetFileAsString(packed);
		string file = SharedFile(path);
		return file is null ? null : System.IO.File.ReadAllText(file);
	}

	private static Texture2D LoadTexture(string path)
	{
		string packed = "res://Assets/" + path;
		if (ResourceLoader.Exists(packed, ""))
			return ResourceLoader.Load<Texture2D>(packed, null,
				ResourceLoader.CacheMode.Reuse);
		string file = SharedFile(path);
		if (file is null) return null;
		using var image = Image.LoadFromFile(file);
		// An unreadable or empty image makes Load return null, so the rift is added to Missing.
		if (image is null || image.IsEmpty()) return null;
		// Decoded PNGs are converted to RGBA8 and given mipmaps.
		if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
		image.GenerateMipmaps();
		// ImageTexture stores the converted copy; disposing ours prevents a
		// second native image buffer from staying alive for every cached rift.
		return ImageTexture.CreateFromImage(image);
	}
}
