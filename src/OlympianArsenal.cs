/*
 * Declares the constants and enums shared across the mod; nothing here holds state or runs logic,
 * so other code only reads these values.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using System;
using UnityEngine;

namespace OlympianArsenal {
    /// <summary>
    /// Because these are const fields, any code that uses them gets the values copied in when it is
    /// built.
    /// </summary>
    internal static class PluginInfo {
        public const string Guid = "com.olympianarsenal.valheim";
        public const string Name = "OlympianArsenal";
        public const string Version = "2.3.1";
    }
}

namespace OlympianArsenal.Runtime {
    /// <summary>
    /// Each enum starts at 0 in declared order, so Links, Side, Grappling and RockBurst are the
    /// values an unset field holds.
    /// </summary>
    public enum ChainGlowStyle { Links, Band, Off }
    public enum MjolnirRestPose { Side, Upright }
    public enum MjolnirPullPose { Grappling, Falling }
    public enum MjolnirImpactLook { RockBurst, ShockRing, LightningBurst }
    internal enum FlightEnd { Arrived, Cancelled, Interrupted, GaveUp }
    /// <summary>Which cap a planted Draupnir spear counts against: the weapon's own throws, or the specials' extra spears.</summary>
    internal enum DraupnirSpearKind { Melee, Extra }

    public enum ThrowPhase { InHand, Flying, Stuck, Returning, Falling, Lying }

    internal static class WeaponIds {
        /// <summary>
        /// The ids skip 16, so code must not treat them as a contiguous range.
        /// </summary>
        public const int Olympus = 1, Chaos = 2, Mjolnir = 3, Leviathan = 4, ValkyrieChest = 5, ValkyrieLegs = 6, ValkyrieHelmet = 7, HuldraPick = 8,
            GuardianShield = 9, RageChest = 10, RageLegs = 11, RageHelmet = 12, RageCloak = 13, Draupnir = 14, TalonBow = 15,
            RagePelt = 17, ThorChest = 18, ThorLegs = 19, ThorHood = 20, ThorCloak = 21, NemeanCestus = 22, RunicQuiver = 23;
    }
}
