namespace TorvaRia.Shared.Data;

/// <summary>
/// Il fondale visuale di una mappa; il rettangolo della mappa lega
/// l'immagine alla mappa.
/// </summary>
/// <param name="Grade">Il velo a due colori del fondale; null se non ce n'è uno.</param>
public sealed record BackdropSpec(
    string Image,
    float Parallax,
    int ImageWidth,
    int ImageHeight,
    float MapRectX,
    float MapRectY,
    float MapRectWidth,
    float MapRectHeight,
    float Brightness,
    GradeSpec? Grade = null);

/// <summary>
/// Un velo a due colori: ombra e luce di un colore. La luminosità
/// 0,2126 R + 0,7152 G + 0,0722 B, diviso per il punto bianco 0,45 e
/// fermata a 1, sceglie il colore del velo. I canali rosso, verde e
/// blu stanno nei bit 16, 8 e 0. Amount dice quanto il velo si
/// mescola all'immagine.
/// </summary>
public sealed record GradeSpec(uint Shadow, uint Highlight, float Amount)
{
    /// <summary>Il punto bianco della luminosità.</summary>
    public const float WhitePoint = 0.45f;

    /// <summary>Il colore (r, g, b) con il velo applicato.</summary>
    public (float R, float G, float B) Apply(float r, float g, float b)
    {
        float luma = 0.2126f * r + 0.7152f * g + 0.0722f * b;
        // The ramp goes from black at t 0 to shadow at t 0.5 and highlight at t 1. For example, a
        // grey of 0.225 gives luma 0.225 and t 0.5, so the result is the shadow colour.
        float t = Math.Clamp(luma / WhitePoint, 0.0f, 1.0f);

        return (
            Channel(r, 16, t),
            Channel(g, 8, t),
            Channel(b, 0, t));
    }

    private float Channel(float original, int shift, float t)
    {
        // The 8-bit channel is scaled to the range 0 to 1.
        float shadow = ((Shadow >> shift) & 0xFF) / 255.0f;
        float highlight = ((Highlight >> shift) & 0xFF) / 255.0f;

        // due segmenti: dal nero all'ombra fino a 0,5,
        // poi dall'ombra alla luce.
        float value = t < 0.5f
            ? shadow * t * 2.0f
            : shadow + (highlight - shadow) * (t * 2.0f - 1.0f);

        // An Amount of 0 keeps the original and 1 gives the tinted value. Amount is not clamped.
        return original + (value - original) * Amount;
    }
}
