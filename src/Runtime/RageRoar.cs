using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>
/// The roar when it goes off: the iron sledge's ground-hit effect in ember, a taunt sound,
/// and a stagger for everything within reach.
/// </summary>
internal static class RageRoar
{
    public const string RingPrefab = "OLY_RageRoar_Ring";
    public const string BigRingPrefab = "OLY_RageRoar_Ring_Big";   // the wider ring for the bigger roars

    public const string DefaultSound = "sfx_goblinbrute_taunt";

    private const string SledgeHit = "vfx_sledge_iron_hit";
    private const string SledgeRocks = "vfx_troll_rock_destroyed";
    private const string SledgeRing = "waves";
    private static readonly Color Ember = new(1f, 0.42f, 0.12f, 1f);
    private static readonly Color EmberGlow = new(2.2f, 0.75f, 0.18f, 1f);

    private static readonly List<Character> s_hits = new();   // per-Roar hot path: reused, not reallocated
    public static void RegisterEffects()
    {
        Effects.BuildEffect(RingPrefab, SledgeHit, go => BuildRing(go, 1.5f), 0f, true);
        // The wider, taller one.
        Effects.BuildEffect(BigRingPrefab, SledgeHit, go => BuildRing(go, 2f), 0f, true);
        Effects.SelfCleaning(DefaultSound);
        string sound = RageSettings.RoarSound != null ? RageSettings.RoarSound.Value : null;
        if (!string.IsNullOrEmpty(sound) && !Effects.SelfCleaning(sound.Trim()))
            Jotunn.Logger.LogWarning($"Rage armor: roar sound \"{sound}\" not found; the roar is silent");
    }

    /// <summary>Play the sound at a spot.</summary>
    private static void PlaySound(string sound, Vector3 at)
    {
        var prefab = Effects.SelfCleaning(sound);
        if (!prefab) return;
        // A networked self-cleaning copy is spawned without network init and destroyed after a while.
        if (!prefab.GetComponent<ZNetView>() || !Effects.IsSelfCleaningCopy(prefab.name) || sound == DefaultSound)
        {
            UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            return;
        }
        ZNetView.m_forceDisableInit = true;
        try { UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity), 6f); }
        finally { ZNetView.m_forceDisableInit = false; }
    }

    private static void BuildRing(GameObject go, float scale)
    {
        Effects.RemoveChildren(go, new[] { SledgeRocks });
        Effects.Crisp(go, scale, 6f, 1f);
        foreach (var l in go.GetComponentsInChildren<Light>(true)) l.color = Ember;
        // The ring, in the same fire.
        var ring = go.transform.Find(SledgeRing);
        if (!ring) return;
        var main = ring.GetComponent<ParticleSystem>();
        if (!main) return;
        var settings = main.main;
        settings.startColor = Ember;
        var prs = ring.GetComponent<ParticleSystemRenderer>();
        var mats = prs ? prs.sharedMaterials : null;
        if (mats == null || mats.Length == 0 || !mats[0]) return;
        var own = new Material(mats[0]) { name = "OLY_" + mats[0].name + "_rageroar" };
        own.EnableKeyword("_EMISSION");
        own.SetFloat("_EmissionEnabled", 1f);
        own.SetColor("_EmissionColor", EmberGlow);
        mats[0] = own;
        prs.sharedMaterials = mats;
    }

    /// <summary>The roar: a ring, the sound, and a stagger for anyone standing close.</summary>
    public static void Roar(Player p, float radius)
    {
        if (!p || radius <= 0f) return;
        var at = p.transform.position;

        // Players, tamed creatures, bosses and the dead are left alone.
        try
        {
            s_hits.Clear();
            Character.GetCharactersInRange(at, radius, s_hits);
            foreach (var c in s_hits)
            {
                if (!c || c is Player || c.IsPlayer() || c.IsTamed() || c.IsBoss() || c.IsDead()) continue;
                var away = c.transform.position - at; away.y = 0f;
                if (away.sqrMagnitude < 0.0001f) away = p.transform.forward;   // standing on the wearer: push it away all the same
                c.Stagger(away.normalized);
            }
            s_hits.Clear();   // don't keep characters alive between roars
        }
        catch (System.Exception e) { SE_OLY_RageSet.WarnOnce("the roar's stagger", e); }

        try
        {
            var ring = Jotunn.Managers.PrefabManager.Instance.GetPrefab(radius > 7f ? BigRingPrefab : RingPrefab);
            if (ring) UnityEngine.Object.Instantiate(ring, at, Quaternion.identity);
            var sound = RageSettings.RoarSound != null ? RageSettings.RoarSound.Value : null;
            if (!string.IsNullOrEmpty(sound)) PlaySound(sound.Trim(), at);
        }
        catch (System.Exception e) { SE_OLY_RageSet.WarnOnce("the roar's look", e); }
    }
}
