using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>Measurements of Valheim's Armor stand, in its own space.</summary>
internal static class ArmorStandData
{
    public const string Prefab = "ArmorStand";
    public const float BaseTop = 0.106f;
    public const float FrontFootX = 0.077f;
    public const float RightFootZ = -0.078f;
    public const float PostRadius = 0.066f;
    public const float PostTop = 1.972f;
    public const float StrutEndZ = -0.217f;
    public const float StrutBottom = 1.434f;
    public const float StrutTop = 1.548f;
    public const float HipBarY = 1.007f;
    public const float ShoulderBarY = 1.607f;

    public static readonly Vector4 FootFront = new(0.046f, 0.108f, 0.047f, 0.565f);
    public static readonly Vector4 FootRight = new(0.046f, 0.566f, -0.109f, -0.047f);
    public static readonly Vector4 FootBack = new(-0.108f, -0.046f, -0.565f, -0.047f);
    public static readonly Vector4 FootLeft = new(-0.567f, -0.046f, 0.047f, 0.109f);
}

/// <summary>
///     How one of our items is placed on an Armor stand: its design frame, its spot and depth, the
///     hash of the item it stands for, and its configurable offset and rotation.
/// </summary>
internal sealed class StandPose
{
    public string Code = null!;
    public string Name = null!;
    public string Prefab = null!;
    public string Key = null!;
    public string Rest = null!;
    public string[] Meshes = null!;
    public Vector3 Along, Side, Turn;
    public bool OnBase;
    public Vector2 Spot;
    public float Depth;
    public int Hash;
    public ConfigEntry<Vector3> Offset = null!, Rotation = null!;
    public bool Logged, Warned;
    private Quaternion _design;
    private bool _designed;

    /// <summary>The pose's design rotation: Along up, Side across, then turned by Turn. Worked out once.</summary>
    public Quaternion Design
    {
        get
        {
            if (!_designed)
            {
                _designed = true;
                _design = Quaternion.Euler(Turn) * Quaternion.LookRotation(Vector3.Cross(Side, Along), Along);
            }

            return _design;
        }
    }
}

/// <summary>
///     Keeps one of our items on an Armor stand in its pose; every live one of a pose is placed again
///     when that pose changes (ApplyAll).
/// </summary>
public class OlyStandPose : MonoBehaviour
{
    private static bool s_warned;
    private StandPose _pose = null!;
    private Transform _stand = null!, _model = null!;

    internal void Init(StandPose pose, Transform stand, Transform model)
    {
        _pose = pose;
        _stand = stand;
        _model = model;
        if (!s_live.Contains(this))
        {
            s_live.Add(this);
        }
    }

    internal void Apply()
    {
        if (_pose == null || !_stand || !_model)
        {
            return;
        }

        StandPoses.Place(transform, _stand, _model, _pose);
    }

    private void OnDestroy()
    {
        s_live.Remove(this);
    }

    /// <summary>One pose changed value: place every Armor stand item on it again.</summary>
    internal static void ApplyAll(StandPose pose)
    {
        for (int i = s_live.Count - 1; i >= 0; i--)
        {
            OlyStandPose? p = s_live[i];
            if (!p)
            {
                s_live.RemoveAt(i);
            }
            else if (p._pose == pose)
            {
                // A failed re-placing is warned about once and does not stop the rest.
                try
                {
                    p.Apply();
                }
                catch (Exception e)
                {
                    if (s_warned)
                    {
                        continue;
                    }

                    s_warned = true;
                    Jotunn.Logger.LogWarning($"Armor stand display: re-placing the {pose.Name} failed: {e.Message}");
                }
            }
        }
    }

    private static readonly List<OlyStandPose> s_live = new();
}

/// <summary>
///     After the game attaches a back item to an Armor stand, hands it to StandPoses to be placed.
/// </summary>
[HarmonyPatch]
internal static class StandPosePatch
{
    private static System.Reflection.MethodBase? s_target;

    // Patched only where the game has the method: otherwise the items show as the game shows them.
    private static bool Prepare()
    {
        s_target = AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.AttachBackItem));
        if (s_target == null)
        {
            Jotunn.Logger.LogWarning("Armor stand display: VisEquipment.AttachBackItem not found; our items "
                + "show on Armor stands as the game shows them.");
        }

        return s_target != null;
    }

    private static System.Reflection.MethodBase? TargetMethod() => s_target
        ?? AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.AttachBackItem));

    [HarmonyPriority(Priority.Low)]
    private static void Postfix(VisEquipment __instance, int hash, GameObject __result)
    {
        if (__result && __instance && __instance.m_isArmorStand)
        {
            StandPoses.OnBackItem(__instance, hash, __result);
        }
    }
}
