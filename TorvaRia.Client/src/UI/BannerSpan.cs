using Godot;

namespace TorvaRia.Client.UI;

/// <summary>Один фрагмент баннера — слово, короткое сообщение или значок с рамкой.
/// Каждый фрагмент может иметь свой шрифт и размер.</summary>
internal readonly record struct BannerSpan(
    string Text,
    Color Color,
    BannerFont Font = BannerFont.Body,
    bool Badge = false,
    float After = 4f,
    int Size = 0);
