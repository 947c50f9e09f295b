/*
 * Sets how one item piece looks at its upgrade level. The SetQuality postfix passes the game's
 * level to Apply, and Reapply repeats the last level shown. Apply clamps and records the level
 * first. It then swaps renderer materials, gates their visibility by look level, and scales lights
 * and particles from base values stored in arrays that match them by index. Errors are caught and
 * produce a single warning per session.
 */
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
	using PSMain = UnityEngine.ParticleSystem.MainModule;
	using PSEmission = UnityEngine.ParticleSystem.EmissionModule;

	/// <summary>Level-dependent looks of an item piece: materials, visibility gates, light
	/// intensities and particle size and rate follow the shown upgrade level.</summary>
	public sealed class OlyQualityLook : MonoBehaviour
	{
		/// <summary>The clamped upgrade level the piece was last shown at (0 until the first show).</summary>
		public int ShownQuality { get { return m_quality; } }

		/// <summary>
		/// The key for QualityLooks material sets, particle scales and log messages.
		/// </summary>
		public string m_key;
		/// <summary>The renderers repainted with the level's materials when a look is defined for m_key.</summary>
		public Renderer[] m_renderers;
		/// <summary>When set, the renderers show only for look levels m_showFrom..m_showTo.</summary>
		public int m_showFrom;
		/// <summary>Upper bound of the gate above; 0 leaves the gate open upward.</summary>
		public int m_showTo;
		/// <summary>Lights scaled by QualityLooks.K from their base intensities.</summary>
		public Light[] m_lights;
		/// <summary>
		/// Holds base intensities matched to m_lights by index. Scaling always starts from these,
		/// so repeated applies don't compound.
		/// </summary>
		public float[] m_lightBase;
		/// <summary>Particle systems whose start size and emission rate are scaled by
		/// QualityLooks.ParticleScale from their bases.</summary>
		public ParticleSystem[] m_systems;
		public float[] m_sizeBase;
		public float[] m_rateBase;
		private int m_quality;
		/// <summary>
		/// Whether the last apply scaled anything. This lets a neutral level after a scaled one
		/// restore the bases once.
		/// </summary>
		private bool m_scaled;
		private static bool s_warned;
		/// <summary>
		/// Static, so one warning covers every instance.
		/// </summary>
		private static bool s_warnedChildren;

		public void Apply(int quality)
		{
			try
			{
				int q = Quality.Clamp(quality);
				m_quality = q;
				if (transform.childCount > 0 && !s_warnedChildren)
				{
					s_warnedChildren = true;
					Jotunn.Logger.LogWarning("quality look '" + m_key + "': the OLY_quality leaf has children; they are dimmed by its scaler");
				}
				if (QualityLooks.Enabled)
				{
					Material[] set = QualityLooks.Get(m_key, q);
					if (set != null && m_renderers != null)
					{
						foreach (Renderer r in m_renderers)
						{
							QualityLooks.SetMaterials(r, set, m_key);
						}
					}
				}
				if (m_showFrom > 0 && m_renderers != null)
				{
					int t = QualityLooks.LookLevel(q);
					// For example, from 2 and to 0 shows look levels 2 and up, while from 2 and to
					// 3 shows only levels 2 and 3.
					bool show = t >= m_showFrom && (m_showTo <= 0 || t <= m_showTo);
					foreach (Renderer r in m_renderers)
					{
						if (r) r.enabled = show;
					}
				}
				float k = QualityLooks.K(q);
				float pScale = QualityLooks.ParticleScale(m_key, q);
				bool scaled = !Mathf.Approximately(k, 1f) || !Mathf.Approximately(pScale, 1f);
				if (!scaled && !m_scaled)
				{
					// Neutral scale and nothing scaled before: lights and particles keep their bases.
					return;
				}
				m_scaled = scaled;
				if (m_lights != null && m_lightBase != null)
				{
					// The loop stops at the shorter array, so a short base array leaves the extra
					// lights untouched.
					for (int i = 0; i < m_lights.Length && i < m_lightBase.Length; i++)
					{
						Light l = m_lights[i];
						if (!l) continue;
						LightFlicker lf = l.GetComponent<LightFlicker>();
						// A light with a LightFlicker gets the scaled value as the flicker's base,
						// not as its intensity.
						if (lf) FlickerBase(lf) = m_lightBase[i] * k;
						else l.intensity = m_lightBase[i] * k;
					}
				}
				if (m_systems != null && m_sizeBase != null && m_rateBase != null)
				{
					for (int i = 0; i < m_systems.Length && i < m_sizeBase.Length && i < m_rateBase.Length; i++)
					{
						ParticleSystem s = m_systems[i];
						if (!s) continue;
						PSMain main = s.main;
						// For example, a pScale of 1.5 turns a start size base of 0.2 into 0.3,
						// and a rate base of 10 into 15.
						main.startSizeMultiplier = m_sizeBase[i] * pScale;
						PSEmission em = s.emission;
						em.rateOverTimeMultiplier = m_rateBase[i] * pScale;
					}
				}
			}
			catch (System.Exception e)
			{
				// Warn once per session.
				if (s_warned) return;
				s_warned = true;
				Jotunn.Logger.LogWarning("quality look '" + m_key + "' failed: " + e.Message);
			}
		}

		/// <summary>Applies the last shown level again, if there is one.</summary>
		public void Reapply()
		{
			// A piece that has never been shown has nothing to reapply.
			if (m_quality > 0) Apply(m_quality);
		}

		/// <summary>The flicker's base intensity, which it flickers around.</summary>
		private static readonly AccessTools.FieldRef<LightFlicker, float> FlickerBase =
			AccessTools.FieldRefAccess<LightFlicker, float>("m_baseIntensity");
	}

	/// <summary>Applies the look whenever the game sets a ParticleIntensityScaler's level on
	/// an object that carries an OlyQualityLook.</summary>
	[HarmonyPatch(typeof(ParticleIntensityScaler), nameof(ParticleIntensityScaler.SetQuality))]
	internal static class QualityLookPatch
	{
		private static void Postfix(ParticleIntensityScaler __instance, int quality)
		{
			if (!__instance) return;
			OlyQualityLook look;
			// TryGetComponent searches only the scaler's own GameObject, so the look must sit
			// beside the scaler.
			if (__instance.TryGetComponent<OlyQualityLook>(out look)) look.Apply(quality);
		}
	}
}
