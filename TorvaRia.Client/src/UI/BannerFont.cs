/*
 * Chooses which font a banner text uses: body, title or numbers.
 */
using Godot;

namespace TorvaRia.Client.UI;

internal enum BannerFont
{
    Body,
    Title,
    Numbers,
}
