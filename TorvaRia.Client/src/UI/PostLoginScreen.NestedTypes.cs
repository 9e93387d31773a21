/*
 * Declares the private nested types that PostLoginScreen uses: string keys for its screen
 * sections, and two small enums for clan steps and world tap targets.
 */
using Godot;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen : Control
{
    private enum ClanPath { Choice, Join, Create }
    /// <summary>
    /// The keys are plain lowercase strings, so any string compared against them must match
    /// exactly, including case.
    /// </summary>
    private static class Section
    {
        public const string Info = "info";
        public const string Equipment = "equipment";
        public const string TechLab = "techlab";
        public const string Shop = "shop";
        public const string Auction = "auction";
        public const string Missions = "missions";
        public const string Rift = "rift";
        public const string Clan = "clan";
        public const string Group = "group";
        public const string Chat = "chat";
        public const string Cargo = "cargo";
        public const string Statistics = "statistics";
        public const string Honor = "honor";
        public const string SpaceMap = "spacemap";
        public const string Settings = "settings";
        public const string Exit = "exit";
    }
    /// <summary>
    /// None is the first member, so it is the default value of a field of this type that has not
    /// been set.
    /// </summary>
    private enum WorldTapTarget { None, Drop, Resource, Npc }
}
