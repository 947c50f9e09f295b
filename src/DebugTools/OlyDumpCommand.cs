/*
 * A console command that writes plain-text diagnostic dumps to an olympus-dumps folder under the
 * BepInEx root. Run first writes an environment report from DumpEnv. Then, for each prefab name
 * given as an argument, or the Defaults list when none is given, it walks the prefab's transform
 * tree with DumpTree and appends the ItemDrop shared data as JSON. When a local player exists, it
 * also dumps the held weapon, the hand joints, the right-hand item instance tree and the Animator
 * parameters. DumpTree recurses depth-first, using DumpMat for renderer materials and V and Q for
 * compact vector text.
 */
using System;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.DebugTools;

// `oly_dump` -> BepInEx/olympus-dumps: static hierarchy/mesh/material/SharedData per prefab plus the
// equipped instance's hand bones and Animator.
internal class OlyDumpCommand : ConsoleCommand
{
    public override string Name => "oly_dump";
    public override string Help => "Dump prefab hierarchy/materials/SharedData + runtime env to BepInEx/olympus-dumps";

    /// <summary>
    /// Prefab names dumped when the command gets no arguments; a name that does not resolve is
    /// reported to the console and skipped, and the run continues.
    /// </summary>
    private static readonly string[] Defaults =
    {
        "THSwordKrom", "KnifeSkollAndHati", "SwordDyrnwyn", "SwordIronFire", "AtgeirIron",
        "ChainLightning", "MaceNeedle", "SpearFlint", "lightningAOE", "PickaxeIron", "ShieldIronBuckler",
        "OLY_BladeOfOlympus", "OLY_BladesOfChaos", "OLY_LeviathanAxe", "OLY_Mjolnir", "OLY_HuldraPick",
        "OLY_GuardianShield", "OLY_SkyBolt_A", "OLY_SkyBolt_B", "OLY_SkyBolt_Ground",
    };
    /// <summary>
    /// Harmony field accessor for the private m_rightItemInstance field of VisEquipment, built once
    /// so each later call is a direct field read.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInst =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
    /// <summary>
    /// The same pattern for the private _material field of MeleeWeaponTrail, which is read only by
    /// TrailMatName.
    /// </summary>
    private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Material> TrailMat =
        AccessTools.FieldRefAccess<MeleeWeaponTrail, Material>("_material");

    public override void Run(string[] args, Terminal context)
    {
        var outDir = System.IO.Path.Combine(Paths.BepInExRootPath, "olympus-dumps");
        // Local helper that writes one dump as name.txt, overwriting any earlier file of that
        // name, and reports the path and character count to the log and, when a terminal is
        // present, to the console.
        void Emit(string name, string text)
        {
            var path = System.IO.Path.Combine(outDir, name + ".txt");
            System.IO.File.WriteAllText(path, text);
            var msg = $"oly_dump: {name} -> {path} ({text.Length} chars)";
            Jotunn.Logger.LogInfo(msg);
            context?.AddString(msg);
        }
        // The folder must exist before the first Emit below, because WriteAllText does not create
        // directories; CreateDirectory does nothing when it already exists.
        System.IO.Directory.CreateDirectory(outDir);

        // ---- environment ----
        Emit("_env", DumpEnv());

        // ---- prefab dumps ----
        foreach (var name in args.Length > 0 ? args : Defaults)
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            // Unity's overloaded truth test treats a destroyed object as missing, not only a null
            // reference.
            if (!prefab) { context?.AddString("oly_dump: prefab not found: " + name); continue; }
            var sb = new StringBuilder();
            DumpTree(prefab.transform, 0, sb);
            var item = prefab.GetComponent<ItemDrop>();
            // Only item prefabs carry ItemDrop; other prefabs, such as effects, get the tree dump
            // alone.
            if (item)
                sb.AppendLine("\n==== SharedData (JsonUtility; object refs are instanceIDs) ====\n")
                    .AppendLine(JsonUtility.ToJson(item.m_itemData.m_shared, true));
            Emit(name, sb.ToString());
        }

        // ---- equipped instance (holds the local player's weapon) ----
        var player = Player.m_localPlayer;
        // No local player means only the environment and prefab files are written, for example
        // when no world is loaded.
        if (player)
        {
            var sb = new StringBuilder();
            var weapon = player.GetCurrentWeapon();
            // The null-conditional reads print empty fields instead of throwing when no weapon is
            // returned.
            sb.AppendLine($"weapon={weapon?.m_shared.m_name} dropPrefab={weapon?.m_dropPrefab?.name} q={weapon?.m_quality}");
            if (weapon != null && weapon.m_dropPrefab)
            {
                var prefabShared = weapon.m_dropPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                // True means the inventory item and its drop prefab share one SharedData object,
                // so a change to one shows in the other.
                sb.AppendLine($"inventory SharedData is prefab SharedData (same reference): {ReferenceEquals(prefabShared, weapon.m_shared)}");
                sb.AppendLine($"GetDamage()={weapon.GetDamage()}");
            }
            var visEq = player.GetComponent<VisEquipment>();
            sb.AppendLine($"RightHand joint={visEq.m_rightHand.name} world={visEq.m_rightHand.position} rot={visEq.m_rightHand.rotation.eulerAngles}");
            sb.AppendLine($"LeftHand joint={visEq.m_leftHand.name} world={visEq.m_leftHand.position} rot={visEq.m_leftHand.rotation.eulerAngles}");
            // Reads the instantiated right-hand object through the field accessor; the tree is
            // added only when that field holds a live object.
            var inst = RightInst(visEq);
            if (inst) DumpTree(inst.transform, 0, sb);
            // GetComponentInChildren checks the player object itself before its children, so the
            // first Animator found in that order is the one dumped.
            var animator = player.GetComponentInChildren<Animator>();
            if (animator)
            {
                sb.AppendLine($"\nAnimator controller={animator.runtimeAnimatorController?.name}");
                foreach (var p in animator.parameters) sb.AppendLine($"  param {p.type} {p.name}");
            }
            Emit("_equipped", sb.ToString());
        }
    }

    /// <summary>
    /// Builds the environment report: versions, color space and light count, main-camera rendering
    /// path, whether key shaders resolve by name or from the Jotunn cache, a render probe of one
    /// prefab, and each loaded BepInEx plugin with its version.
    /// </summary>
    private static string DumpEnv()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Game {Version.CurrentVersion} net={42u} Unity={Application.unityVersion}");
        sb.AppendLine($"colorSpace={QualitySettings.activeColorSpace} pixelLightCount={QualitySettings.pixelLightCount}");
        var cam = Camera.main;
        if (cam) sb.AppendLine($"mainCamera path={cam.actualRenderingPath} hdr={cam.allowHDR}");
        // The bool casts use Unity's object truth test, so each entry prints True or False for
        // whether Shader.Find located that shader.
        sb.AppendLine($"Shader.Find(Custom/Creature)={(bool)Shader.Find("Custom/Creature")} Shader.Find(Unlit/WeaponGlow)={(bool)Shader.Find("Unlit/WeaponGlow")} Shader.Find(Standard)={(bool)Shader.Find("Standard")}");
        sb.AppendLine("Cache<Shader>(Creature)=" + PrefabManager.Cache.GetPrefab<Shader>("Creature")?.name
            + " Cache<Shader>(Custom/Creature)=" + PrefabManager.Cache.GetPrefab<Shader>("Custom/Creature")?.name);
        sb.AppendLine("Cache<Material>(Niedhogg_LightningGlow_Mat)=" + PrefabManager.Cache.GetPrefab<Material>("Niedhogg_LightningGlow_Mat")?.shader?.name);
        var ours = PrefabManager.Instance.GetPrefab("OLY_BladeOfOlympus");
        if (ours)
        {
            sb.AppendLine($"ours activeInHierarchy={ours.activeInHierarchy} parent={ours.transform.parent?.name}");
            // The render call is wrapped so that a failure is recorded as a line of the report;
            // otherwise an exception here would stop Run before any file is written.
            try { sb.AppendLine($"RenderManager.Render(ours) null? {RenderManager.Instance.Render(ours, RenderManager.IsometricRotation) == null}"); }
            catch (Exception e) { sb.AppendLine("Render threw " + e.GetType().Name); }
        }
        foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
            sb.AppendLine($"plugin {kv.Key} {kv.Value.Metadata.Version}");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one line per transform, indented two spaces per depth level, with its local position,
    /// rotation and scale. It then writes one line for each component other than the Transform,
    /// adding type-specific details, and recurses into the children in index order. For example, a
    /// grandchild at depth 2 gets four spaces of padding.
    /// </summary>
    private static void DumpTree(Transform t, int depth, StringBuilder sb)
    {
        var pad = new string(' ', depth * 2);
        sb.AppendLine($"{pad}+ '{t.name}' activeSelf={t.gameObject.activeSelf} layer={t.gameObject.layer} lp={V(t.localPosition)} lr={Q(t.localRotation)} ls={V(t.localScale)}");
        foreach (var c in t.GetComponents<Component>())
        {
            // The Transform's own data is already on the header line above.
            if (c is Transform) continue;
            sb.Append(pad + "  - " + c.GetType().Name);
            switch (c)
            {
                // The when guard lets a MeshFilter with no mesh match no case, so only its type
                // name is printed.
                case MeshFilter mf when mf.sharedMesh:
                    var m = mf.sharedMesh;
                    sb.Append($" mesh='{m.name}' v={m.vertexCount} sub={m.subMeshCount} readable={m.isReadable} idx={m.indexFormat} tangents={m.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Tangent)} bounds c={V(m.bounds.center)} s={V(m.bounds.size)}");
                    break;
                case Renderer r:
                    sb.Append($" enabled={r.enabled} shadows={r.shadowCastingMode}");
                    // Each shared material goes on its own line below the renderer, indented six
                    // spaces past the component's pad.
                    foreach (var mat in r.sharedMaterials)
                        sb.AppendLine().Append(DumpMat(mat, pad + "      "));
                    break;
                case BoxCollider bc: sb.Append($" c={V(bc.center)} s={V(bc.size)} enabled={bc.enabled}"); break;
                case Light l: sb.Append($" type={l.type} col={l.color} i={l.intensity} r={l.range} sh={l.shadows}"); break;
                case LODGroup lod:
                    foreach (var lodLvl in lod.GetLODs())
                        sb.Append($" [h={lodLvl.screenRelativeTransitionHeight} r={string.Join(",", lodLvl.renderers.Select(x => x ? x.name : "null"))}]");
                    break;
                case MeleeWeaponTrail tr:
                    sb.Append(" mat=" + TrailMatName(tr));
                    break;
                case ParticleSystem ps:
                    sb.Append($" dur={ps.main.duration} loop={ps.main.loop} sim={ps.main.simulationSpace}");
                    break;
                case ZNetView zn: sb.Append($" persistent={zn.m_persistent}"); break;
                case Aoe aoe:
                    sb.Append($" chainObj={aoe.m_chainObj?.name} chainIsSelf={ReferenceEquals(aoe.m_chainObj, aoe.gameObject)} dmg={aoe.m_damage} r={aoe.m_radius} useAttack={aoe.m_useAttackSettings} hitFriendly={aoe.m_hitFriendly} variant={aoe.m_hitVariant}");
                    break;
                case TimedDestruction td: sb.Append($" timeout={td.m_timeout} onAwake={td.m_triggerOnAwake}"); break;
                case CamShaker cs: sb.Append($" strength={cs.m_strength} range={cs.m_range}"); break;
                case LightFlicker lf: sb.Append($" ttl={lf.m_ttl} flicker={lf.m_flickerIntensity}"); break;
                case ParticleIntensityScaler pis: sb.Append($" maxQuality={pis.maxQuality} intensity={pis.intensity} children={pis.transform.childCount}"); break;
                case OlympianArsenal.Runtime.OlyQualityLook look:
                    sb.Append($" key={look.m_key} shown={look.ShownQuality} children={look.transform.childCount}");
                    // Null arrays print as empty brackets, and destroyed or empty entries print as
                    // null.
                    sb.Append(" renderers=[" + string.Join(",", (look.m_renderers ?? Array.Empty<Renderer>()).Select(x => x ? x.name : "null")) + "]");
                    sb.Append(" lights=[" + string.Join(",", (look.m_lights ?? Array.Empty<Light>()).Select(x => x ? x.name : "null")) + "]");
                    sb.Append(" systems=[" + string.Join(",", (look.m_systems ?? Array.Empty<ParticleSystem>()).Select(x => x ? x.name : "null")) + "]");
                    break;
            }
            // Ends the component's line; for a renderer this ends its last material line instead.
            sb.AppendLine();
        }
        for (var i = 0; i < t.childCount; i++)
            DumpTree(t.GetChild(i), depth + 1, sb);
    }

    /// <summary>
    /// Returns the trail material name and its shader name joined by a slash, or "null" when the
    /// private field holds no material.
    /// </summary>
    private static string TrailMatName(MeleeWeaponTrail tr)
    {
        var m = TrailMat(tr);
        return m ? m.name + "/" + m.shader.name : "null";
    }

    /// <summary>
    /// Prints the material header, then walks every property its shader declares and prints the
    /// current value by type. Float and range values are rounded to three decimals, and textures
    /// show size, filter mode and format. Any other property type prints nothing.
    /// </summary>
    private static string DumpMat(Material mat, string ind)
    {
        if (!mat) return ind + "mat=null";
        var sb = new StringBuilder();
        var sh = mat.shader;
        sb.Append($"{ind}mat='{mat.name}' shader='{sh.name}' queue={mat.renderQueue} kw=[{string.Join(" ", mat.shaderKeywords)}]");
        for (var i = 0; i < sh.GetPropertyCount(); i++)
        {
            var name = sh.GetPropertyName(i);
            switch (sh.GetPropertyType(i))
            {
                case UnityEngine.Rendering.ShaderPropertyType.Color: sb.Append($" {name}={mat.GetColor(name)}"); break;
                case UnityEngine.Rendering.ShaderPropertyType.Vector: sb.Append($" {name}={mat.GetVector(name)}"); break;
                case UnityEngine.Rendering.ShaderPropertyType.Float:
                case UnityEngine.Rendering.ShaderPropertyType.Range: sb.Append($" {name}={mat.GetFloat(name):0.###}"); break;
                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                    var tex = mat.GetTexture(name);
                    sb.Append(tex ? $" {name}={tex.name}({tex.width}x{tex.height} {tex.filterMode} {tex.graphicsFormat})" : $" {name}=null");
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Formats to at most three decimals and drops trailing zeros, so (1.5, 0, 0.12345) prints as
    /// (1.5,0,0.123).
    /// </summary>
    private static string V(Vector3 v) => $"({v.x:0.###},{v.y:0.###},{v.z:0.###})";
    private static string Q(Quaternion q) => $"({q.x:0.###},{q.y:0.###},{q.z:0.###},{q.w:0.###})";
}
