/*
 * Stores the chosen minimap scale as an index under the "hud" section of a Godot config file. Load
 * falls back to 0 when the file won't load and clamps the stored value into range.
 */
using Godot;

namespace TorvaRia.Client.UI;

/// Tap-to-cycle sizes for the two minimaps, persisted in a config file.
internal static class MinimapSizes
{
    public static readonly float[] Scales = { 1.0f, 1.3f, 1.6f };
    public static readonly string[] Letters = { "S", "M", "L" };

    const string Section = "hud";
    const string Key = "minimap_size";

    /// <summary>
    /// Wraps around, so from index 2 ("L") it returns 0 ("S").
    /// </summary>
    public static int Next(int index) => (index + 1) % Scales.Length;

    public static int Load(string path)
    {
        var file = new ConfigFile();
        return file.Load(path) == Error.Ok
            ? Mathf.Clamp((int)file.GetValue(Section, Key, 0), 0, Scales.Length - 1)
            : 0;
    }

    public static void Save(string path, int index)
    {
        var file = new ConfigFile();
        // Loading first keeps any other settings already in the file when it is rewritten.
        file.Load(path);
        file.SetValue(Section, Key, index);
        file.Save(path);
    }
}
