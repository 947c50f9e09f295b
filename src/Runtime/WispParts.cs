using HarmonyLib;
using System;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The parts the game's demister ball carries: the mist clearing field, its light and a repelling field. The game's
    // demister ball is the template.
    internal static class WispParts
    {
        public const string BallPrefab = "demister_ball";
        public const string BallField = "effects/Particle System Force Field";
        public const string BallLight = "effects/Point light";
        public static readonly Color WispBlue = new(0.4824f, 0.803f, 1f);

        private static readonly AccessTools.FieldRef<LightFlicker, float> FlickerBase =
         AccessTools.FieldRefAccess<LightFlicker, float>("m_baseIntensity");
        private static AccessTools.FieldRef<Demister, Vector3> s_demisterLast;
        private static bool s_resetFailed;

        /// <summary>The game's demister ball prefab: looked up by name, with the Demister item's status effect as the
        /// fallback.</summary>
        internal static GameObject Ball()
        {
            var ball = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(BallPrefab);
            if (ball) return ball;

            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Demister") : null;
            var drop = item ? item.GetComponent<ItemDrop>() : null;
            return (drop != null && drop.m_itemData.m_shared.m_equipStatusEffect is SE_Demister se) ? se.m_ballPrefab : null;
        }

        /// <summary>A deactivated copy of the ball's mist field. Null when the ball or the field is missing;
        /// incomplete=true when the copy lacked its components.</summary>
        internal static GameObject CopyField(GameObject ball, Transform parent, Vector3 local, string name, out bool incomplete)
        {
            incomplete = false;
            if (!ball) return null;

            var field = WeaponVisuals.CopyChild(ball, BallField, parent);
            if (!field) return null;

            if (!field.GetComponent<ParticleSystemForceField>() || !field.GetComponent<Demister>())
            {
                UnityEngine.Object.DestroyImmediate(field);
                incomplete = true;
                return null;
            }

            field.SetActive(false);
            field.name = name;
            field.transform.localPosition = local;
            field.transform.localRotation = Quaternion.identity;
            field.transform.localScale = Vector3.one;

            return field;
        }

        /// <summary>The game's demister ball light, or a wisp-blue point light built empty when the ball has none. The
        /// copy's LightLods and children are removed.</summary>
        internal static Light CopyLight(GameObject ball, Transform parent, Vector3 local, string name, float fallbackRange)
        {
            var copy = ball ? WeaponVisuals.CopyChild(ball, BallLight, parent) : null;
            Light light = copy ? copy.GetComponent<Light>() : null;

            if (!light)
            {
                if (copy) UnityEngine.Object.DestroyImmediate(copy); // a light-less copy
                copy = new GameObject(name);
                copy.transform.SetParent(parent, false);
                light = copy.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = WispBlue;
                light.range = fallbackRange;
            }

            foreach (var lod in copy.GetComponents<LightLod>()) UnityEngine.Object.DestroyImmediate(lod);

            for (int c = copy.transform.childCount - 1; c >= 0; c--)
            {
                UnityEngine.Object.DestroyImmediate(copy.transform.GetChild(c).gameObject);
            }

            copy.name = name;
            copy.transform.localPosition = local;
            copy.transform.localRotation = Quaternion.identity;

            return light;
        }

        /// <summary>A repelling field: shape Sphere at <paramref name="radius"/>, gravity -0.08, rotation attraction 1,
        /// on layer 8.</summary>
        internal static GameObject MakeRepel(Transform parent, string name, float radius, Vector3 local)
        {
            var repel = new GameObject(name) { layer = 8 };
            repel.transform.SetParent(parent, false);
            repel.transform.localPosition = local;

            var field = repel.AddComponent<ParticleSystemForceField>();
            field.shape = ParticleSystemForceFieldShape.Sphere;
            field.startRange = 0;
            field.endRange = radius;
            field.gravity = new ParticleSystem.MinMaxCurve(-0.08f);
            field.rotationAttraction = new ParticleSystem.MinMaxCurve(1);

            return repel;
        }

        /// <summary>Sets the light's range and intensity and enables it only when the intensity (clamped at 0) is above
        /// zero. The intensity is also written to the light's flicker base when it has one.</summary>
        internal static void SetLight(Light light, float range, float intensity)
        {
            if (!light) return;

            intensity = Mathf.Max(0f, intensity);

            light.range = Mathf.Max(0.1f, range);
            light.enabled = intensity > 0f;

            // An active flicker that is not among LightFlicker.Instances keeps the light's intensity as it is.
            var directIntensity = false;
            if (light.TryGetComponent<LightFlicker>(out var flicker))
            {
                FlickerBase.Invoke(flicker) = intensity;
                directIntensity = flicker.isActiveAndEnabled && !LightFlicker.Instances.Contains(flicker);
            }

            if (!directIntensity) light.intensity = intensity;
        }

        /// <summary>
        /// Sets the Demister's last update position to its current position, so a moved field starts from where it is.
        /// </summary>
        internal static void ResetDemister(GameObject field)
        {
            // One failed reset turns this off for good, so the warning is logged only once.
            if (s_resetFailed || !field) return;
            try
            {
                if (s_demisterLast == null)
                    s_demisterLast = AccessTools.FieldRefAccess<Demister, Vector3>("m_lastUpdatePosition");

                var demister = field.GetComponent<Demister>();
                if (demister) s_demisterLast.Invoke(demister) = demister.transform.position;
            }
            catch (Exception ex)
            {
                s_resetFailed = true;
                Jotunn.Logger.LogWarning($"wisp parts: the mist clearing's start point can't be reset ({ex.Message}); a first puff of mist may show");
            }
        }
    }
}
