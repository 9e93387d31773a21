/*
 * Chooses and persists a frame rate cap as an index into the parallel Choices and Labels arrays.
 * The default index comes from the current screen's refresh rate. Load reads the saved index from
 * the "graphics" section of a ConfigFile and falls back to that default. Save clamps and writes an
 * index, and Apply loads one. Both then set Engine.MaxFps to the matching Choices entry.
 */
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>A saved frame rate preset.</summary>
public static class FrameRateLimit
{
    public const int FallbackHz = 60;
    public static readonly int[] Choices = {30, 60, 120};
    public static readonly string[] Labels = {"Bassa · 30 FPS", "Media · 60 FPS", "Alta · 120 FPS"};

    private const string Section = "graphics";
    private const string Key = "frame_rate";

    /// <summary>The display refresh rate, clamped, or the fallback when it is unknown.</summary>
    public static int For(double refreshHz) =>
        !double.IsFinite(refreshHz) || refreshHz <= 0.0
            ? FallbackHz
            : System.Math.Clamp((int)System.Math.Round(refreshHz), 30, 360);

    /// <summary>Use a high preset on very smooth displays; keep 60 FPS below that.</summary>
    public static int DefaultChoice(double refreshHz) => For(refreshHz) >= 100 ? 2 : 1;

    /// <summary>
    /// Examples: a 143.9 Hz screen rounds to 144 and gives index 2 (120 FPS), while 59.94 Hz gives
    /// index 1. An unreadable file yields the default index.
    /// </summary>
    public static int Load(string settingsPath)
    {
        int fallback = DefaultChoice(DisplayServer.ScreenGetRefreshRate(DisplayServer.WindowGetCurrentScreen()));
        var config = new ConfigFile();
        if (config.Load(settingsPath) != Error.Ok) return fallback;
        Variant stored = config.GetValue(Section, Key, fallback);
        // A non-integer stored value falls back to the default, and an out-of-range integer is
        // clamped, so 5 becomes 2 and -1 becomes 0.
        return stored.VariantType == Variant.Type.Int
            ? System.Math.Clamp((int)stored, 0, Choices.Length - 1) : fallback;
    }

    public static int Save(string settingsPath, int choice)
    {
        choice = System.Math.Clamp(choice, 0, Choices.Length - 1);
        var config = new ConfigFile();
        // The load result is ignored so the other keys already in the file are kept, and a missing
        // file simply starts empty.
        config.Load(settingsPath);
        config.SetValue(Section, Key, choice);
        // A failed write only warns, and the cap below is still applied for this session.
        if (config.Save(settingsPath) != Error.Ok) GD.PushWarning("Impossibile salvare il limite dei fotogrammi.");
        Engine.MaxFps = Choices[choice];
        return Choices[choice];
    }

    public static int Apply(string settingsPath)
    {
        int maxFps = Choices[Load(settingsPath)];
        Engine.MaxFps = maxFps;
        return maxFps;
    }
}
