using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Forma dello schermo dove il gioco non è su PC: vale solo dove Godot dichiara la funzione
/// "mobile"; il PC resta fuori.
/// </summary>
public static class MobileDisplay
{
    /// <summary>
    /// La misura del lato corto cui la scala riporta ciò che l'utente vede. Regge su telefoni,
    /// tablet e pieghevoli, entrambi gli orientamenti e ogni densità; una finestra il cui lato
    /// corto non supera 540 viene lasciata a 1:1.
    /// </summary>
    public const float ShortSide = 540f;

    /// <summary>La scala data un insieme di pixel: il lato corto ridotto alla misura attesa, mai sotto 1.</summary>
    public static float ScaleFor(Vector2I pixels)
    {
        int shortSide = Mathf.Min(pixels.X, pixels.Y);
        // The scale is short side / 540, never below 1. For example, 1080×2400 gives 2, and
        // 480×800 stays at 1. A zero or negative size also gives 1.
        return shortSide > 0 ? Mathf.Max(1f, shortSide / ShortSide) : 1f;
    }

    /// <summary>Riporta <paramref name="window"/> alla scala adatta al suo schermo e restituisce quella posta.</summary>
    public static float Apply(Window? window)
    {
        // Outside the "mobile" feature, the window is left untouched and 1 is reported.
        if (window is null || !OS.HasFeature("mobile")) return 1f;
        float scale = ScaleFor(window.Size);
        window.ContentScaleFactor = scale;
        return scale;
    }

    /// <summary>
    /// Le fasce da lasciare ai margini perché nessuno dei pulsanti stia sotto quello fisico:
    /// il nocciolino che taglia gli angoli, la barra di gesture che fascia in basso. <paramref name="safe"/>
    /// è ciò che Godot dichiara praticabile, <paramref name="screen"/> lo schermo fisico e
    /// <paramref name="scale"/> il rapporto fra la misura fisica e quella in punti dell'applicazione.
    /// </summary>
    public static Insets InsetsFor(Rect2I safe, Vector2I screen, float scale)
    {
        // A degenerate safe area, screen or scale gives zero insets. The !(scale > 0f) test also
        // rejects NaN.
        if (safe.Size.X <= 0 || safe.Size.Y <= 0 || screen.X <= 0 || screen.Y <= 0 || !(scale > 0f))
            return default;
        // Each inset is the pixel gap between the safe rectangle and a screen edge, divided by the
        // scale to get app points. For example, a safe area starting at y = 96 with scale 2 gives
        // top 48. Negative gaps count as 0.
        return new Insets(
            Mathf.Max(0, safe.Position.X) / scale,
            Mathf.Max(0, safe.Position.Y) / scale,
            Mathf.Max(0, screen.X - safe.End.X) / scale,
            Mathf.Max(0, screen.Y - safe.End.Y) / scale);
    }

    /// <summary>La fascia praticabile del contenuto di <paramref name="window"/>, in punti dell'applicazione.</summary>
    public static Insets SafeInsets(Window? window)
    {
        if (window is null || !OS.HasFeature("mobile")) return default;
        // An unset or zero factor is treated as 1, so InsetsFor never rejects it.
        float scale = window.ContentScaleFactor > 0f ? window.ContentScaleFactor : 1f;
        return InsetsFor(DisplayServer.GetDisplaySafeArea(), window.Size, scale);
    }

    /// <summary>Le fasce da lasciare sui quattro lati.</summary>
    public readonly record struct Insets(float Left, float Top, float Right, float Bottom);
}
