/*
 * Computes local rotations and positions for items shown on the character's back, and forces the
 * local player's back item to be attached again. Fixed chains of quaternions give the rotation of
 * two back slots relative to the body, and Pose turns such a joint rotation plus a designed
 * rotation into a pivot's local transform. Static initialisers run in textual order, so
 * SpineInBody must stay declared above the two joints built on it. RefreshLocalBack binds a field
 * accessor on first use and then zeroes the cached hash.
 */
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The backsheath joints: the spine's rotation in the body and the back shield and back
    /// one-handed slots built on it, plus the pose of a pivot under a joint and a live refresh of
    /// the local player's back item.
    /// </summary>
    internal static class SheathPose
    {
        /// <summary>Access to VisEquipment's right-back item hash.</summary>
        static AccessTools.FieldRef<VisEquipment, int> s_rightBackHash;
        /// <summary>
        /// Set on the first RefreshLocalBack call, before the bind is attempted, so a failed bind
        /// is tried and logged only once.
        /// </summary>
        static bool s_bound;

        static Quaternion Normalised(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // Divides by the length; a quaternion of near-zero length becomes identity instead of
            // being divided by almost nothing.
            return m > 1e-6f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }

        static Quaternion Chain(params Quaternion[] chain)
        {
            Quaternion c = Quaternion.identity;
            // Normalises each quaternion and multiplies them left to right, so the first argument
            // is the outermost rotation.
            foreach (Quaternion q in chain) c = c * Normalised(q);
            return c;
        }

        /// <summary>
        /// Places a pivot under a joint: its rotation is the joint's inverse, then the euler, then the
        /// designed rotation, and it is moved so that <paramref name="anchor"/> lands on
        /// <paramref name="offset"/> in the joint's frame.
        /// </summary>
        public static void Pose(Transform pivot, Quaternion joint, Quaternion designed,
            Vector3 anchor, Vector3 offset, Vector3 euler)
        {
            if (!pivot) return;
            Quaternion frame = Quaternion.Inverse(joint), rot = frame * Quaternion.Euler(euler) * designed;
            pivot.localRotation = rot;
            // The anchor's position in the parent is localPosition + rot * anchor, which this
            // makes equal to frame * offset.
            pivot.localPosition = frame * offset - rot * anchor;
        }

        /// <summary>
        /// Clears the local player's cached right-back item hash, so VisEquipment attaches the back
        /// item anew.
        /// </summary>
        public static void RefreshLocalBack()
        {
            if (!s_bound)
            {
                s_bound = true;
                try { s_rightBackHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightBackItemHash"); }
                catch (System.Exception e)
                {
                    Jotunn.Logger.LogWarning("sheathed pose: live refresh not available (re-equip to see changes): " + e.Message);
                }
            }
            var ve = Player.m_localPlayer ? Player.m_localPlayer.GetComponent<VisEquipment>() : null;
            // Does nothing when there is no local player or the accessor failed to bind.
            if (ve && s_rightBackHash != null) s_rightBackHash(ve) = 0;
        }

        // -------------------------------------------------------------- the two back poses

        // the spine's rotation in the body, as a chain of joint rotations
        static readonly Quaternion SpineInBody = Chain(
            new Quaternion(-0.707f, 0, 0, 0.707f),
            new Quaternion(0.707f, 0, 0, 0.707f),
            new Quaternion(-0.039f, 0, 0, 0.999f),
            new Quaternion(-0.010f, 0, 0, 1f));

        /// <summary>The back shield's slot.</summary>
        public static readonly Quaternion BackShieldJoint =
            SpineInBody * Normalised(new Quaternion(0.101f, -0.68f, -0.695f, -0.212f));

        /// <summary>The back one-handed's slot.</summary>
        public static readonly Quaternion BackOneHandedJoint =
            SpineInBody * Normalised(new Quaternion(0.696f, -0.228f, -0.179f, 0.657f));
    }
}
