/*
 * Takes over the game's area attack for weapons registered with a matcher and a callback, then
 * finishes the attack with the game's own follow-up effects. A Harmony prefix on
 * Attack.DoAreaAttack looks up the weapon. When an entry matches and the attacker is a player, Run
 * stores the attack and player in static fields, computes a default centre, calls the entry's
 * callback, and then calls Finish if the callback did not. Callbacks can set the sphere through
 * Sphere or NoteSphere and can reuse the game's private origin, damage and spawn methods through
 * delegates bound on first use. The static fields hold one running attack at a time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Logger = Jotunn.Logger;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Replaces Attack.DoAreaAttack for registered weapons and finishes
    /// the real attack through the original non-public methods.
    /// </summary>
    internal static class AreaAttackOverride
    {
        /// <summary>
        /// One registration: a name used for replacing and logging, a predicate that claims a
        /// weapon, and the callback that performs the attack.
        /// </summary>
        private sealed class Entry
        {
            public string Name;
            public Func<ItemDrop.ItemData, bool> IsOurs;
            public Action<Attack, Player, ItemDrop.ItemData> Exec;
        }

        /// <summary>
        /// Find searches this list in order, so when several predicates accept a weapon the
        /// earliest registered entry wins.
        /// </summary>
        private static readonly List<Entry> s_entries = new List<Entry>();

        public static void Register(string name, Func<ItemDrop.ItemData, bool> isOurs, Action<Attack, Player, ItemDrop.ItemData> exec)
        {
            if (isOurs == null || exec == null) return;
            // Registering a name again replaces the old entry and moves it to the end of the
            // search order.
            s_entries.RemoveAll(e => e.Name == name);
            s_entries.Add(new Entry { Name = name, IsOurs = isOurs, Exec = exec });
        }

        /// <summary>
        /// Caches only a true result; a false result is checked again on every read, so it can turn
        /// true once the patch is applied.
        /// </summary>
        private static bool s_installed;
        public static bool Installed
        {
            get
            {
                if (s_installed) return true;
                try
                {
                    var orig = AccessTools.Method(typeof(Attack), "DoAreaAttack", null, null);
                    var info = orig != null ? Harmony.GetPatchInfo(orig) : null;
                    if (info == null) return false;
                    // Counts only a prefix with this mod's Harmony id that comes from
                    // DoAreaAttackPatch; other mods' prefixes on the same method do not count.
                    foreach (var pre in info.Prefixes)
                        if (pre.owner == "com.olympianarsenal.valheim" && pre.PatchMethod?.DeclaringType == typeof(DoAreaAttackPatch))
                            return s_installed = true;
                }
                catch (Exception e) { Logger.LogWarning($"Could not read the DoAreaAttack patches: {e.Message}"); }
                return false;
            }
        }

        internal static bool TryGet(ItemDrop.ItemData w, out Action<Attack, Player, ItemDrop.ItemData> exec)
        {
            var e = Find(w);
            exec = e?.Exec;
            return e != null;
        }

        internal static bool IsRegistered(ItemDrop.ItemData w) => Find(w) != null;

        private static Entry Find(ItemDrop.ItemData w)
        {
            // Weapons without shared data never match, so predicates can rely on m_shared being
            // set.
            if (w?.m_shared == null) return null;
            foreach (var e in s_entries)
                if (e.IsOurs(w)) return e;
            return null;
        }

        private static bool s_bound;
        private static Func<Attack, UnityEngine.Transform> s_origin;
        private static Action<Attack, HitData, float> s_modifyDamage;
        private static Action<Attack, GameObject> s_spawnOnHit;

        private static void Bind()
        {
            if (s_bound) return;
            // The flag is set before binding, so a method that fails to bind is logged once and
            // stays null instead of being retried on every call.
            s_bound = true;
            s_origin = Private<Func<Attack, UnityEngine.Transform>>("GetAttackOrigin");
            s_modifyDamage = Private<Action<Attack, HitData, float>>("ModifyDamage");
            s_spawnOnHit = Private<Action<Attack, GameObject>>("SpawnOnHit");
        }

        /// <summary>
        /// Looks up the non-public Attack method by name and wraps it in a delegate of type T;
        /// returns null with a warning when the method is missing or its signature does not fit T.
        /// </summary>
        private static T Private<T>(string method) where T : Delegate
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Attack), method, null, null);
                if (m != null) return AccessTools.MethodDelegate<T>(m);
            }
            catch (Exception e) { Logger.LogWarning($"Attack.{method} could not be bound: {e.Message}"); return null; }
            Logger.LogWarning($"Attack.{method} not found (game update?)");
            return null;
        }

        public static Vector3 Centre(Attack a, Character c)
        {
            Bind();
            var t = c.transform;
            var origin = s_origin?.Invoke(a);
            // Starts at the attack origin, or at the character when no origin is bound. Raises it
            // by m_attackHeight, then moves it m_attackRange along the character's forward and
            // m_attackOffset along its right. With range 2 and height 1 the centre lands 2 m ahead
            // and 1 m up.
            return (origin ? origin.position : t.position) + Vector3.up * a.m_attackHeight
                + t.forward * a.m_attackRange + t.right * a.m_attackOffset;
        }

        public static void PlayTrigger(Attack a, Character c, Vector3 centre)
        {
            Bind();
            var w = a.GetWeapon();
            // Falls back to the character's transform when GetAttackOrigin could not be bound.
            var origin = s_origin != null ? s_origin(a) : c.transform;
            var rot = c.transform.rotation;
            w?.m_shared?.m_triggerEffect?.Create(centre, rot, origin, 1f, -1, c.GetZDOID());
            a.m_triggerEffect?.Create(centre, rot, origin, 1f, -1, c.GetZDOID());
        }

        public static void ModifyDamage(Attack a, HitData hit, float skillFactor)
        {
            Bind();
            // Without the game's ModifyDamage, damage is scaled only by the attack's multiplier
            // and the skill factor, so 1.5 and 0.8 give 1.2 times the base.
            if (s_modifyDamage != null) s_modifyDamage(a, hit, skillFactor);
            else { hit.m_damage.Modify(a.m_damageMultiplier); hit.m_damage.Modify(skillFactor); }
        }

        public static void SpawnOnHit(Attack a, GameObject target)
        {
            Bind();
            if (target && s_spawnOnHit != null) s_spawnOnHit(a, target);
        }

        public static void Sphere(Attack a, Vector3 centre, float radius)
        {
            // Ignored unless a is the attack being run; each call overwrites the sphere used to
            // find touched world objects.
            if (a != s_attack) return;
            s_centre = centre;
            s_radius = radius;
            s_sphereSet = true;
        }

        internal static void NoteSphere(Player p, Vector3 centre, float radius)
        {
            // Records only the first sphere reported for the running player and never overrides
            // one already set.
            if (s_attack == null || s_sphereSet || p != s_player) return;
            s_centre = centre;
            s_radius = radius;
            s_sphereSet = true;
        }

        private static Attack s_attack;
        private static Player s_player;
        private static Vector3 s_centre;
        private static float s_radius;
        private static bool s_sphereSet;
        private static bool s_finished;
        /// <summary>
        /// Buffer for the overlap query; colliders beyond the first 128 in the sphere are not seen.
        /// </summary>
        private static readonly Collider[] s_cols = new Collider[128];
        private static readonly HashSet<GameObject> s_seen = new HashSet<GameObject>();
        private static int s_worldMask, s_worldMaskTerrain;

        private static void Run(Attack a, Player p, ItemDrop.ItemData w, Entry entry)
        {
            s_attack = a;
            s_player = p;
            s_sphereSet = false;
            s_finished = false;
            // Defaults kept if Centre throws: the player's position as centre and the attack's ray
            // width as radius.
            s_centre = p.transform.position;
            s_radius = a.m_attackRayWidth;
            try
            {
                s_centre = Centre(a, p);
                entry.Exec(a, p, w);
            }
            catch (Exception e) { Logger.LogWarning($"{entry.Name} area attack failed: {e}"); }
            try
            {
                // Runs even when the callback threw, unless the callback already finished. With
                // zero hits, only world objects inside the sphere can still trigger durability,
                // noise and effects.
                if (!s_finished) Finish(a, p, w, 0, Vector3.zero, 0f);
            }
            catch (Exception e) { Logger.LogWarning($"{entry.Name} area attack: finish failed: {e.Message}"); }
            finally { s_attack = null; s_player = null; }
        }

        /// <summary>
        /// Counts distinct non-character objects, other than the player, whose colliders overlap
        /// the current sphere, and sums each one's point closest to the centre. Returns 0 for any
        /// attack other than the running one, or when the radius is zero.
        /// </summary>
        private static int TouchedBesidesCharacters(Attack a, Player p, out Vector3 sum)
        {
            sum = Vector3.zero;
            if (a != s_attack || s_radius <= 0f) return 0;
            // The layer masks are built once; terrain is included only when the attack can hit
            // terrain.
            if (s_worldMask == 0)
            {
                s_worldMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
                s_worldMaskTerrain = s_worldMask | LayerMask.GetMask("terrain");
            }
            int n = Physics.OverlapSphereNonAlloc(s_centre, s_radius, s_cols,
                a.m_hitTerrain ? s_worldMaskTerrain : s_worldMask, QueryTriggerInteraction.UseGlobal);
            int count = 0;
            s_seen.Clear();
            for (int i = 0; i < n; i++)
            {
                Collider c = s_cols[i];
                if (!c || c.gameObject == p.gameObject) continue;
                // Several colliders can belong to one object; FindHitObject maps them to that
                // object, so s_seen counts it once.
                GameObject go = Projectile.FindHitObject(c);
                if (!go || go == p.gameObject || go.GetComponent<Character>()) continue;
                if (!s_seen.Add(go)) continue;
                // Unity's ClosestPoint supports only convex mesh colliders, so mesh colliders use
                // their bounds instead.
                sum += c is MeshCollider ? c.ClosestPointOnBounds(s_centre) : c.ClosestPoint(s_centre);
                count++;
            }
            s_seen.Clear();
            return count;
        }

        public static void Finish(Attack a, Player p, ItemDrop.ItemData w, int hits, Vector3 avgPoint,
            float maxAdrenalineMult, bool effects = true)
        {
            if (a == null || !p || w?.m_shared == null) return;
            // For the running attack, Finish acts at most once, whether it is called by the
            // callback or by Run.
            if (a == s_attack) { if (s_finished) return; s_finished = true; }
            hits = Mathf.Max(0, hits);
            int touched = TouchedBesidesCharacters(a, p, out Vector3 sum);
            int n = hits + touched;
            if (n <= 0) return;
            // Averages character hits and world contacts: 2 hits at avgPoint A plus one world
            // point S give (2A + S) / 3.
            Vector3 pos = (avgPoint * hits + sum) / n;
            var sh = w.m_shared;
            if (effects)
            {
                sh.m_hitEffect?.Create(pos, Quaternion.identity, null, 1f, -1, ((Character)p).GetZDOID());
                a.m_hitEffect?.Create(pos, Quaternion.identity, null, 1f, -1, ((Character)p).GetZDOID());
            }
            if (sh.m_useDurability) w.m_durability -= 1f * Game.m_durabilityRate;
            ((Character)p).AddNoise(a.m_attackHitNoise);
            if (maxAdrenalineMult > 0f) ((Character)p).AddAdrenaline(a.m_attackAdrenaline * maxAdrenalineMult);
            // Skill, healing and eitr need at least one character hit; healing and eitr scale with
            // the count, so 3 hits with a return of 2 heal 6.
            if (hits <= 0) return;
            if ((a.m_skillHitType & DestructibleType.Character) != 0)
                ((Character)p).RaiseSkill(sh.m_skillType, a.m_raiseSkillAmount);
            if (a.m_attackHealthReturnHit > 0f) ((Character)p).Heal(a.m_attackHealthReturnHit * hits, true);
            if (a.m_attackEitrAdd > 0f) ((Character)p).AddEitr(a.m_attackEitrAdd * hits);
        }

        [HarmonyPatch]
        private static class DoAreaAttackPatch
        {
            private static MethodBase s_target;
            private static AccessTools.FieldRef<Attack, Humanoid> s_character;
            private static bool s_warned;

            [HarmonyPrepare]
            private static bool Prepare()
            {
                // Harmony calls Prepare before patching; returning false skips this patch class,
                // so the game's own area attack stays in place.
                if (s_target != null && s_character != null) return true;
                try
                {
                    s_target = AccessTools.Method(typeof(Attack), "DoAreaAttack", null, null);
                    // FieldRefAccess throws when the field is missing, and the catch turns that
                    // into a skipped patch.
                    s_character = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
                }
                catch (Exception e)
                {
                    s_target = null;
                    if (!s_warned) Logger.LogWarning($"Attack.m_character not found: {e.Message}");
                    s_warned = true;
                    return false;
                }
                if (s_target == null && !s_warned)
                { s_warned = true; Logger.LogWarning("Attack.DoAreaAttack not found (game update?): Divine Reckoning and Mjolnir's Shockwave fall back to vanilla area attacks"); }
                return s_target != null;
            }

            [HarmonyTargetMethod]
            private static MethodBase Target() => s_target;

            [HarmonyPrefix, HarmonyPriority(Priority.Last)]
            private static bool Prefix(Attack __instance, bool __runOriginal)
            {
                // Runs after other prefixes. It leaves the call alone when nothing is registered
                // or when another prefix has already cancelled the original.
                if (s_entries.Count == 0 || !__runOriginal) return true;
                ItemDrop.ItemData w = __instance.GetWeapon();
                Entry e = Find(w);
                if (e == null) return true;
                // Attackers that are not players keep the game's attack.
                var p = s_character(__instance) as Player;
                if (p == null) return true;
                Run(__instance, p, w, e);
                // Returning false skips the game's DoAreaAttack, because Run has already performed
                // the attack.
                return false;
            }
        }
    }
}
