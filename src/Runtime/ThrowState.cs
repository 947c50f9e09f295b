/*
 * Shared constants for the throw code: ZDO keys for the throw state, hashed from fixed strings,
 * and Harmony field refs to private fields of game types. Both sets are built once, when each
 * class is first used.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>Throw-flow ZDO keys, one set for every throwable.</summary>
internal static class ThrowKeys
{
    // The ThrowPhase as an int; 0 = InHand.
    public static readonly int Phase = "oly_throw_phase".GetStableHashCode();

    // The thrower's ZDOID, read via GetZDOID.
    public static readonly KeyValuePair<int, int> Thrower = ZDO.GetHashZDOID("oly_throw_thrower");
    /// <summary>
    /// 0 until the thrower stamps the item's quality. Update treats 0 as no look to show yet.
    /// </summary>
    public static readonly int Quality = "oly_throw_q".GetStableHashCode();

    // 1 while a pull runs on the weapon.
    public static readonly int Pull = "oly_throw_pull".GetStableHashCode();

    public static readonly int Storm = "oly_throw_storm".GetStableHashCode();
}

/// <summary>Cached field refs the throw components share.</summary>
internal static class ThrowAcc
{
    // Humanoid's right-hand item backing field.
    public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

    // VisEquipment's right-hand item hash and quality.
    public static readonly AccessTools.FieldRef<VisEquipment, int> VisRightHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_rightItem");
    /// <summary>
    /// Both refs point at VisEquipment's private int fields, so a right-hand hash or quality can be
    /// read or written by reference.
    /// </summary>
    public static readonly AccessTools.FieldRef<VisEquipment, int> VisRightQuality =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_rightItemQuality");

    // Projectile's hit flag.
    public static readonly AccessTools.FieldRef<Projectile, bool> ProjDidHit =
        AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
    // Projectile velocity backing field.
    public static readonly AccessTools.FieldRef<Projectile, Vector3> ProjVel =
        AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");
    /// <summary>
    /// Read and written by reference on a Projectile, like ProjVel, which NetVel uses to set the
    /// velocity.
    /// </summary>
    public static readonly AccessTools.FieldRef<Projectile, GameObject> ProjAttachParent =
        AccessTools.FieldRefAccess<Projectile, GameObject>("m_attachParent");
}
