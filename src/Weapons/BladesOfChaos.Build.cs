/*
 * Builds the Blades of Chaos item at startup. Register clones the base knife prefab through
 * Jotunn, adds the recipe, overwrites damage and swing geometry from config, borrows the iron
 * atgeir's secondary attack as the spin, and then rebuilds the prefab's visuals. BuildVisuals
 * replaces the drawn pose under attach_skin with two hand blades, a fire child and two chain
 * lines. It also hides the base knives under attach and builds two crossed pairs: one for the
 * ground and one on a new attach_back. Both crosses are kept in static fields so the back settings
 * can re-lay them later. Register reads config entries directly, so BindConfig has to run first.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using OlympianArsenal.Runtime;
using UnityEngine;

namespace OlympianArsenal.Weapons {
  internal static partial class BladesOfChaos {
    // bigger flames once the hotter-flames unlock is reached
    private static float FlameScale(int quality) {
      // Hands 1 to QualityLooks (which gets this method at the skin Attach call) unless upgrade
      // looks are on and this quality has reached the Hotter unlock; only then does the configured
      // hot-flame size apply.
      if (!QualityLooks.Enabled || !ChaosUnlocks.Hotter.At(quality)) return 1f;
      return ChaosUnlocks.HotFlameSize.Value;
    }

    /// <summary>
    /// Each failure returns early, leaving the rest unset. The order matters: recipe rows go into
    /// the config before the CustomItem is built from it, costs are applied after AddItem succeeds,
    /// and the visuals and status effects are set up only on a registered item.
    /// </summary>
    public static void Register() {
      var config = new Jotunn.Configs.ItemConfig {
        Name = Token,
        Description = "$item_oly_bladesofchaos_description",
        CraftingStation = Jotunn.Configs.CraftingStations.Forge,
        // needs a forge upgraded to level 2
        MinStationLevel = 2,
      };
      // Must come before the CustomItem constructor, which builds the recipe from this config.
      UpgradeCosts.AddClassicRows(config, Costs);

      var custom = new CustomItem(Prefab, BasePrefab, config);
      // A null clone means the base prefab could not be found; nothing else can be set up without
      // it.
      if (custom.ItemPrefab == null) { Jotunn.Logger.LogError("could not clone " + BasePrefab); return; }
      // DontUnloadUnusedAsset keeps Unity's unused-asset cleanup from unloading the recipe object
      // while nothing references it.
      if (custom.Recipe?.Recipe) custom.Recipe.Recipe.hideFlags |= HideFlags.DontUnloadUnusedAsset;
      if (!ItemManager.Instance.AddItem(custom)) {
        Jotunn.Logger.LogError("could not register " + Prefab);
        return;
      }
      // costs applied after registration
      UpgradeCosts.Apply(custom, Costs);

      // All the stat edits below go into the cloned prefab's shared item data. Fields that are not
      // set here keep the base knife's values.
      var shared = custom.ItemDrop.m_itemData.m_shared;
      // damage from the config
      shared.m_damages.m_slash = _slash.Value;
      // The base knife's pierce would otherwise stay in the clone, both as base damage and per
      // level.
      shared.m_damages.m_pierce = 0f;
      shared.m_damages.m_fire = _fire.Value;
      shared.m_damagesPerLevel.m_slash = _slashPerLevel.Value;
      shared.m_damagesPerLevel.m_pierce = 0f;
      shared.m_damagesPerLevel.m_fire = _firePerLevel.Value;
      shared.m_hitVariant = 0;
      // four quality levels
      shared.m_maxQuality = 4;
      shared.m_attachOverride = ItemDrop.ItemData.ItemType.Shield;
      shared.m_weight = 2f;
      // the swing: a whip-like strike, reach from the config, specific angle and height
      var a = shared.m_attack;
      // The reach defaults to 4.5 m. The angle and ray values widen and raise the sweep so the
      // long primary strike can catch targets around the player.
      a.m_attackRange = _reach.Value;
      a.m_attackAngle = 100f;
      a.m_attackRayWidth = 0.35f;
      a.m_attackHeight = 0.8f;
      a.m_attackRayWidthCharExtra = 0.2f;
      a.m_attackHeightChar1 = -0.55f;
      a.m_attackHeightChar2 = 1f;
      a.m_maxYAngle = 20f;

      // Every step of this lookup tolerates a missing prefab or component and then yields null, so
      // the else branch keeps the base item's own secondary attack.
      var atgeir = PrefabManager.Cache.GetPrefab<GameObject>("AtgeirIron");
      var spinAttack = atgeir ? atgeir.GetComponent<ItemDrop>()?.m_itemData?
          .m_shared?.m_secondaryAttack : null;
      if (spinAttack != null) {
        var spin = Effects.CloneAttack(spinAttack);
        // The spin stamina cost is only set here, from config; nothing else in this class
        // re-applies it.
        spin.m_attackRange = _spinRangeLow.Value;           // low level / switched off; the Cyclone unlock raises it
        spin.m_attackStamina = _spinStamina.Value;
        shared.m_secondaryAttack = spin;
      } else {
        Jotunn.Logger.LogWarning("AtgeirIron not found; Blades of Chaos keep Skoll and Hati's secondary");
      }

      // Runs before the icon code, so a failed model load still leaves a registered item with the
      // base knife's looks.
      BuildVisuals(custom.ItemPrefab);

      // Without the icon file, sprite stays null and the base knife's icons remain; the warmth
      // effect then borrows the first of them.
      var inv = WeaponVisuals.FindAsset("Icons", "icon_blades_of_chaos_r.png");
      var sprite = inv != null ? AssetUtils.LoadSpriteFromFile(inv) : null;
      if (sprite) shared.m_icons = new[] { sprite };
      // the warmth status effect, with the blades' icon
      ChaosWarmth.Register(sprite ? sprite : shared.m_icons[0]);
      // the Chaos unlock upgrade: the Powers status effect shows the unlocked abilities and what the next one gives
      var power = UnlockTooltips.CreateInfoSE<SE_OLY_Power>(PowerSE, 2, "$se_oly_chaospower");
      shared.m_equipStatusEffect = power;
      // IsOurs filters the hook to this weapon, so OnHit only runs for hits made with it.
      SE_OLY_Power.RegisterHitHook(2, IsOurs, OnHit);
      UnlockTooltips.Register(2, ChaosUnlocks.TooltipLines);
      UpgradeCosts.RegisterTooltip(Costs);
      ChaosUnlocks.Register();
    }

    /// <summary>
    /// The unlock effects are applied to the hit first. The flare-up follows only when there is a
    /// live target, because the Unity bool test also rejects a destroyed Character.
    /// </summary>
    private static void OnHit(SE_OLY_Power se, Player p, ItemDrop.ItemData weapon, Character target, ref HitData hit) {
      ChaosUnlocks.OnHit(se, p, weapon, target, ref hit);
      // the flames flare while you are hitting something
      if (target) ChaosBladesRig.MarkHot(p);
    }

    /// <summary>
    /// Returns with the base visuals untouched if the model fails to load or the base material
    /// under attach/skoll is missing. Only the first material set from QualityLooks.Build is used,
    /// and the same set goes on the hand, ground and back meshes.
    /// </summary>
    private static void BuildVisuals(GameObject prefab) {
      Mesh mesh;
      List<string> names;
      if (!WeaponVisuals.LoadModel(Obj, out mesh, out names)) return;
      var iron = prefab.transform.Find("attach/skoll")?.GetComponent<MeshRenderer>()?.sharedMaterial;
      if (!iron) { Jotunn.Logger.LogError("Skoll and Hati material not found"); return; }
      var looks = QualityLooks.Build(LookKey, iron, names, SurfacesFor)[0];

      var dyrnwyn = PrefabManager.Cache.GetPrefab<GameObject>("SwordDyrnwyn");
      var fireSword = PrefabManager.Cache.GetPrefab<GameObject>("SwordIronFire");

      var skin = prefab.transform.Find("attach_skin");
      if (skin) {
        // Counts down because DestroyImmediate removes the child from the list at once; counting
        // up would skip every other child.
        for (int i = skin.childCount - 1; i >= 0; i--)
          Object.DestroyImmediate(skin.GetChild(i).gameObject);
        var anim = skin.GetComponent<Animator>();
        if (anim) Object.DestroyImmediate(anim);

        var renderers = new List<Renderer>();
        var lights = new List<Light>();
        var flames = new List<ParticleSystem>();
        // Both hands pass true, so each blade gets its own light. The three lists collect every
        // renderer, light and flame so the quality looks can drive them together.
        MakeHandBlade(skin, "blade_R", mesh, looks, dyrnwyn, fireSword, true, renderers, lights, flames);
        MakeHandBlade(skin, "blade_L", mesh, looks, dyrnwyn, fireSword, true, renderers, lights, flames);
        // the torch fire that keeps fire-fearing creatures away
        MakeEquipped(skin);
        // Only the right chain's material is handed to the heat setup. Both chains are built by
        // the same code, so they start with the same material.
        var chainR = MakeChain(skin, "chain_R");
        MakeChain(skin, "chain_L");
        // the chains' glow material: the red trail, or the club trail as fallback
        ChaosChainHeat.Setup(
            PrefabManager.Cache.GetPrefab<Material>("red_trail")
            ?? PrefabManager.Cache.GetPrefab<Material>("club_trail"),
            chainR ? chainR.sharedMaterial : null);
        // Added after the blades and chains exist under skin.
        skin.gameObject.AddComponent<ChaosBladesRig>();
        QualityLooks.Attach(skin, LookKey, renderers.ToArray(), lights.ToArray(),
            flames.ToArray(), FlameScale, 0);
      }

      var attach = prefab.transform.Find("attach");
      if (attach) {
        // The true argument also reaches inactive children, so no part of the base knives can show
        // or collide in the ground pose.
        foreach (var r in attach.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var c in attach.GetComponentsInChildren<Collider>(true)) c.enabled = false;

        // the inventory/ground pose: the same X-cross as the back.
        var groundRenderers = new List<Renderer>();
        // Only the ground cross gets a collider, so it is the one that can be picked up. It takes
        // the same in-hand rotation as the held blades.
        s_groundCross = BuildCross(attach, mesh, looks, true, groundRenderers);
        s_groundCross.localRotation = MeshInHand;
        QualityLooks.Attach(attach, LookKey, groundRenderers.ToArray(), null, null, null, 0);

        // the sheathed pose: a fresh attach_back under the item's root, first among its children.
        var oldBack = prefab.transform.Find("attach_back");
        // The old back anchor is destroyed before the new one is made, so a name lookup for
        // attach_back finds only the new pivot.
        if (oldBack) Object.DestroyImmediate(oldBack.gameObject);
        // Copies the attach layer and starts inactive, so the back cross stays hidden on the
        // prefab.
        var pivot = new GameObject("attach_back") { layer = attach.gameObject.layer };
        pivot.SetActive(false);
        pivot.transform.SetParent(prefab.transform, false);
        pivot.transform.SetAsFirstSibling();
        var backRenderers = new List<Renderer>();
        s_backCross = BuildCross(pivot.transform, mesh, looks, false, backRenderers);
        QualityLooks.Attach(pivot.transform, LookKey, backRenderers.ToArray(), null, null, null, 0);
        ApplyBackPose();
      }
    }

    /// <summary>
    /// Both blades share the mesh and the materials array, and their renderers are appended to the
    /// caller's list. The box collider uses the mesh bounds with each axis at least 0.03 m, so a
    /// flat blade still gets a box that can be hit: bounds of (0.01, 0.9, 0.2) give a box of (0.03,
    /// 0.9, 0.2).
    /// </summary>
    private static Transform BuildCross(Transform parent, Mesh mesh, Material[] mats,
        bool withCollider, List<Renderer> renderers) {
        int layer = parent.gameObject.layer;
        GameObject cross = new GameObject("OLY_cross") { layer = layer };
        cross.transform.SetParent(parent, false);
        // the blades are laid out by LayoutCross
        for (int i = 0; i < 2; i++) {
            GameObject s = new GameObject(i == 0 ? "OLY_static_R" : "OLY_static_L") { layer = layer };
            s.transform.SetParent(cross.transform, false);
            s.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = s.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            renderers.Add(mr);
            if (i == 0 && withCollider) {                // the ground pickup: right blade only
                var col = s.AddComponent<BoxCollider>();
                col.center = mesh.bounds.center;
                col.size = Vector3.Max(mesh.bounds.size, Vector3.one * 0.03f);
            }
        }
        LayoutCross(cross.transform, BackSpread != null ? BackSpread.Value : DefaultSpread);
        return cross.transform;
    }

    // the grips sit GripApart to either side of the centre; the blades cross at the spread angle.
    private static void LayoutCross(Transform pivot, float spread) {
        if (!pivot) return;
        float half = Mathf.Clamp(spread, 1f, 179f) * 0.5f;
        float dist = GripApart / Mathf.Tan(half * Mathf.Deg2Rad);
        var right = pivot.Find("OLY_static_R");
        var left = pivot.Find("OLY_static_L");
        if (right) {
            right.localPosition = new Vector3(-GripApart, -dist, -CrossDepth);
            right.localRotation = Quaternion.Euler(0f, 0f, -half);
        }
        if (left) {
            left.localPosition = new Vector3(GripApart, -dist, CrossDepth);
            // The extra 180° about y mirrors the left blade so it faces the same way as the right
            // one.
            left.localRotation = Quaternion.Euler(0f, 0f, half) * Quaternion.Euler(0f, 180f, 0f);
        }
    }

    // The sheathed X on the back, the grounded item's X, and the item-stand display.
    private static void ApplyBackPose() {
        float spread = BackSpread != null ? BackSpread.Value : DefaultSpread;
        LayoutCross(s_groundCross, spread);
        LayoutCross(s_backCross, spread);
        if (!s_backCross) return;
        SheathPose.Pose(s_backCross, SheathPose.BackShieldJoint,
            Quaternion.identity, Vector3.zero,
            BackOffset != null ? BackOffset.Value : new Vector3(0f, 0.10f, 0f),
            BackEuler != null ? BackEuler.Value : Vector3.zero);
    }

    // the local player's back in player space: the back settings, every
    // "Spine2"/"Spine1"/"Neck" bone and back-slot anchor with its directions, and the sheathed cross.
    internal static string MeasureBack() {
      var p = Player.m_localPlayer;
      if (!p) return "chaosback: no player";
      var root = p.transform;
      string At(Vector3 w) { var l = root.InverseTransformPoint(w); return $"({l.x:0.000}, {l.y:0.000}, {l.z:0.000})"; }
      string Dir(Vector3 w) { var l = root.InverseTransformDirection(w); return $"({l.x:0.00}, {l.y:0.00}, {l.z:0.00})"; }
      var sb = new System.Text.StringBuilder();
      sb.Append($"chaosback: offset={BackOffset?.Value} rot={BackEuler?.Value} spread={BackSpread?.Value}");
      foreach (var t in p.GetComponentsInChildren<Transform>(false)) {
        if (t.name == "BackShield_attach" || t.name == "Spine2" || t.name == "Spine1" || t.name == "Neck")
          sb.Append("\n  " + t.name + " at " + At(t.position) + " up " + Dir(t.up)
              + " fwd " + Dir(t.forward) + " right " + Dir(t.right));
        // the sheathed cross and each blade on it
        if (t.name == "OLY_cross" && t.parent && t.parent.name.StartsWith("attach_back")) {
          sb.Append("\n  cross at " + At(t.position) + " (under " + t.parent.parent?.name + ")");
          foreach (Transform witness in t) {
            var mf = witness.GetComponent<MeshFilter>();
            if (!mf || !mf.sharedMesh) continue;
            var wb = mf.sharedMesh.bounds;
            // The tip and pommel are the mesh bounds' highest and lowest y, taken along the
            // blade's own axis and converted to player space.
            sb.Append("\n  " + witness.name + ": grip " + At(witness.position) + " tip " + At(witness.TransformPoint(new Vector3(0f, wb.max.y, 0f)))
              + " pommel " + At(witness.TransformPoint(new Vector3(0f, wb.min.y, 0f)))
              + " flat-normal " + Dir(witness.forward) + " edge " + Dir(witness.right));
          }
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Re-lays the prefab's crosses first, then hands off to SheathPose.RefreshLocalBack.
    /// </summary>
    private static void RefreshBack() {
      ApplyBackPose();
      SheathPose.RefreshLocalBack();
    }

    /// <summary>
    /// Each hand gets an empty pivot carrying the mesh child (layer 12, turned by MeshInHand), a
    /// hilt marker and the effects copied from the two fire swords. Every piece is optional apart
    /// from the mesh: a missing source child is simply skipped.
    /// </summary>
    private static void MakeHandBlade(Transform skin, string name, Mesh mesh, Material[] mats,
        GameObject dyrnwyn, GameObject fireSword, bool withLight,
        List<Renderer> renderers, List<Light> lights, List<ParticleSystem> flames) {
      var pivot = new GameObject(name).transform;
      pivot.SetParent(skin, false);

      var model = new GameObject("model");
      model.layer = 12;
      model.transform.SetParent(pivot, false);
      model.transform.localRotation = MeshInHand;
      model.AddComponent<MeshFilter>().sharedMesh = mesh;
      var mr = model.AddComponent<MeshRenderer>();
      mr.sharedMaterials = mats;
      renderers.Add(mr);

      var hilt = new GameObject("hilt").transform;
      hilt.SetParent(model.transform, false);
      hilt.localPosition = HiltLocal;

      var emberGo = WeaponVisuals.CopyChild(dyrnwyn, "attach/Burny vfx", pivot);
      if (emberGo) {
        emberGo.transform.localPosition = new Vector3(0f, 0f, 0.37f); // just behind the pommel
        foreach (var p in emberGo.GetComponentsInChildren<ParticleSystem>(true)) {
          var shape = p.shape;
          if (shape.shapeType == ParticleSystemShapeType.Box) {
            // box emitters: 20% narrower, stretched along the blade
            shape.scale = new Vector3(shape.scale.x * 0.8f, shape.scale.y * 0.8f, 0.48f);
          }
          // the flames 20% smaller
          var main = p.main; main.scalingMode = ParticleSystemScalingMode.Hierarchy; main.startSizeMultiplier *= 0.8f;
          flames.Add(p);
        }
        emberGo.name = "OLY_deferred_fx";
        // The flames are stored renamed and inactive. They still go into the flames list, so the
        // quality looks reach them.
        emberGo.SetActive(false);
      }
      if (withLight) {
        // Dyrnwyn's point light, at the hilt
        var lightGo = WeaponVisuals.CopyChild(dyrnwyn, "attach/Point Light", pivot);
        if (lightGo) {
          lightGo.transform.localPosition = new Vector3(0f, 0f, 0.36f);
          var lightComp = lightGo.GetComponent<Light>();
          if (lightComp) {
            lightComp.intensity = _lightIntensity.Value;
            lightComp.range = 8f;
            // At intensity 0 the light is disabled, not removed, and it stays in the list.
            lightComp.enabled = _lightIntensity.Value > 0f; // 0 = off
            lights.Add(lightComp);
          }
        }
      }
      // Only the base and tip markers are moved; the rest of the copied trail is left as it is.
      var trail = WeaponVisuals.CopyChild(fireSword, "attach/equiped/trail", pivot);
      if (trail) {
        var baseT = trail.transform.Find("base");
        var tipT = trail.transform.Find("tip");
        if (baseT) baseT.localPosition = new Vector3(0f, 0f, 0.13f);  // the fire sword's trail,
        if (tipT) tipT.localPosition = new Vector3(0f, 0f, 0.6f);     // stretched along the blade
      }
    }

    // the "equiped" child, inactive in the prefab; it holds the torch's fire only
    // when the blades are set to scare fire-fearing creatures.
    private static void MakeEquipped(Transform skin) {
      var equippedGo = new GameObject("equiped");
      equippedGo.transform.SetParent(skin, false);
      equippedGo.SetActive(false);
      if (!_scareFire.Value) return;     // no visible fire, nothing to scare
      // the torch's FireWarmth: counts as fire for creatures that fear it
      var torchGo = WeaponVisuals.CopyChild(PrefabManager.Cache.GetPrefab<GameObject>("Torch"),
          "attach/equiped/FireWarmth", equippedGo.transform);
      if (torchGo) torchGo.transform.localPosition = Vector3.zero;
    }

    /// <summary>
    /// Positions are in world space and start empty, so nothing is drawn until points are set on
    /// the line. The 0.045 width matches the default of the Chain thickness setting.
    /// </summary>
    private static LineRenderer MakeChain(Transform skin, string name) {
      var go = new GameObject(name);
      go.transform.SetParent(skin, false);
      var line = go.AddComponent<LineRenderer>();
      line.useWorldSpace = true;
      line.positionCount = 0;
      line.widthMultiplier = 0.045f;
      line.textureMode = LineTextureMode.Tile;
      line.alignment = LineAlignment.View;
      line.numCornerVertices = 2;
      line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      // the grappling hook's wire material, tiled along the chain
      var wireMat = PrefabManager.Cache.GetPrefab<Material>("GrapplingHookWire");
      if (wireMat) {
        line.sharedMaterial = wireMat;
        // In Tile mode the x value sets how many times the texture repeats along the line.
        line.textureScale = new Vector2(22f, 1f);   // tiles along the chain's length
      } else Jotunn.Logger.LogWarning("GrapplingHookWire material not found; chains will use the default material");
      return line;
    }
  }
}
