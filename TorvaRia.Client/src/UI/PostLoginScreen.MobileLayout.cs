/*
 * Reads the mobile layout switch from the display detection.
 */
using Godot;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Progression;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen
{
    internal static bool IsMobileLayout => MobileDisplay.IsMobile;

}
