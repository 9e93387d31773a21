/*
 * Headless SceneTree probe that, on construction, sets the autoload/NetworkService project setting
 * to a nil value before any scene loads.
 */
#nullable enable

#pragma warning disable 1591

using System;
using Godot;
using TorvaRia.Client.UI;

namespace TorvaRia.Client.Tests
{
    public partial class HudStyleCheck : SceneTree
    {
        public HudStyleCheck()
        {
            ProjectSettings.SetSetting("autoload/NetworkService", default);
        }

        /// <summary>
        /// Throws when a condition fails, carrying the message.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }
    }
}
