/*
 * Handles the oly_tune console command, which edits model-placement settings while the game runs
 * and pushes the result onto prefabs and the local player's held models. Run takes an optional
 * target word (default olympus) and a subcommand (default show). The chaosback, nemeanhead and
 * nemean targets have their own branches; other targets get their three config entries from
 * Resolve, change one, then call Apply. Apply writes the new transform onto the registered prefab
 * and zeroes VisEquipment's private item-hash fields, reached through Harmony field refs, so the
 * held model is rebuilt. Numbers are parsed with invariant culture, so decimals use a dot.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using OlympianArsenal.Runtime;
using OlympianArsenal.Weapons;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.DebugTools
{
  // Console command for live tuning of weapon model placement.
  internal class OlyTuneCommand : ConsoleCommand
  {
    /// <summary>
    /// Harmony field refs give by-reference access to VisEquipment's non-public hash ints, which is
    /// what lets Apply assign RightHash(vis) = 0 directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, int> RightHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
    /// <summary>
    /// Left-hand counterpart, used only for the talon bow.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, int> LeftHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemHash");

    public override string Name { get { return "oly_tune"; } }
    public override string Help
    {
      get
      {
        // Printed whenever a subcommand is unknown or has too few arguments.
        return "oly_tune [olympus|leviathan|mjolnir|huldra|shield|draupnir|drauband|talon|chaosR|chaosL|nemean|nemeanhead] "
            + "pos x y z | rot x y z | scale s | show | shield fold <0..1|auto> "
            + "| chaosback pos x y z | rot x y z | spread deg | show";
      }
    }

    public override void Run(string[] args, Terminal context)
    {
      var ci = CultureInfo.InvariantCulture;
      string target = "olympus";
      int i0 = 0;
      // Only a recognised target word is consumed. Otherwise target stays olympus and args[0] is
      // read as the subcommand, so "oly_tune pos 0 0.1 0" tunes the olympus blade. After this, i0
      // is the index of the subcommand.
      if (args.Length > 0 && (args[0] == "olympus" || args[0] == "leviathan" || args[0] == "mjolnir" || args[0] == "huldra" || args[0] == "shield" || args[0] == "draupnir" || args[0] == "drauband" || args[0] == "talon" || args[0] == "chaosR" || args[0] == "chaosL" || args[0] == "chaosback" || args[0] == "nemean" || args[0] == "nemeanhead"))
      {
        target = args[0];
        i0 = 1;
      }
      // With nothing after the target, the command just reports current values.
      string sub = args.Length > i0 ? args[i0] : "show";

      // Shield-only: `fold <v>` tunes the plate fold.
      if (target == "shield" && sub == "fold")
      {
        // Passes the word after fold, or null when there is none; OlyShieldFold.Tune decides what
        // that means and returns the reply text.
        context?.AddString(OlyShieldFold.Tune(args.Length > i0 + 1 ? args[i0 + 1] : null));
        return;
      }

      // Blades carried on the back: offset, euler and spread.
      if (target == "chaosback")
      {
        switch (sub)
        {
          // Arity is checked against i0: "oly_tune chaosback pos 1 2 3" has 5 args with i0 = 1, so
          // it needs at least 5. Too few prints help and returns without measuring; a valid change
          // breaks out to the measurement below.
          case "pos": if (args.Length >= i0 + 4) { BladesOfChaos.BackOffset.Value = new Vector3(F(args, i0, 1, ci), F(args, i0, 2, ci), F(args, i0, 3, ci)); break; } context?.AddString(Help); return;
          case "rot": if (args.Length >= i0 + 4) { BladesOfChaos.BackEuler.Value = new Vector3(F(args, i0, 1, ci), F(args, i0, 2, ci), F(args, i0, 3, ci)); break; } context?.AddString(Help); return;
          case "spread": if (args.Length >= i0 + 2) { BladesOfChaos.BackSpread.Value = F(args, i0, 1, ci); break; } context?.AddString(Help); return;
          case "show": break;
          default: context?.AddString(Help); return;
        }
        // Runs after any successful change or show; the line goes both to the console and to the
        // log.
        string backLine = BladesOfChaos.MeasureBack();
        context?.AddString(backLine);
        Logger.LogInfo(backLine);
        return;
      }

      // Nemean: shared offset/euler for both knuckles (R/L aliases), per-piece head, poses.
      if (target == "nemeanhead")
      {
        // Too few numbers are ignored without a message; the current head values are printed in
        // every case.
        if (sub == "pos" && args.Length >= i0 + 4) NemeanCestus.HeadOffset.Value = new Vector3(F(args, i0, 1, ci), F(args, i0, 2, ci), F(args, i0, 3, ci));
        if (sub == "rot" && args.Length >= i0 + 4) NemeanCestus.HeadTilt.Value = new Vector3(F(args, i0, 1, ci), F(args, i0, 2, ci), F(args, i0, 3, ci));
        context?.AddString(string.Format("nemeanhead: pos={0} rot={1}", NemeanCestus.HeadOffset.Value, NemeanCestus.HeadTilt.Value));
        return;
      }
      if (target == "nemean")
      {
        switch (sub)
        {
          case "pos":
            if (args.Length >= i0 + 4)
            {
              // One vector is written to both knuckles, so left and right stay equal and show can
              // print just the right-hand values.
              Vector3 v = new Vector3(F(args, i0, 1, ci), F(args, i0, 2, ci), F(args, i0, 3, ci));
              NemeanCestus.OffsetL.Value = v; NemeanCestus.OffsetR.Value = v;
              // Jumps to show to print the new values. When arguments are short, break leads to
              // the help text after the switch.
              goto case "show";
            }
            break;
          case "rot":
            if (args.Length >= i0 + 4)
            {
              Vector3 v = new Vector3(F(args, i0, 1, ci), F(args, i0, 2, ci), F(args, i0, 3, ci));
              NemeanCestus.EulerL.Value = v; NemeanCestus.EulerR.Value = v;
              goto case "show";
            }
            break;
          case "scale":
            if (args.Length >= i0 + 2) { NemeanCestus.ModelScale.Value = F(args, i0, 1, ci); goto case "show"; }
            break;
          case "attach":
            // live override only; also applies to inventory items.
            if (args.Length >= i0 + 2)
            {
              // Case-insensitive parse of an item-type name. A name that is not in the enum makes
              // Enum.Parse throw, and nothing here catches it.
              var attach = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), args[i0 + 1], true);
              var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("OLY_NemeanCestus") : null;
              var shared = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared : null;
              if (shared == null) { context?.AddString("nemean attach: no prefab"); return; }
              // Sets the override on the prefab's shared data and also on each local inventory
              // item whose shared name matches. Nothing is written to config, which is why the
              // reply says live only.
              shared.m_attachOverride = attach;
              if (Player.m_localPlayer)
                foreach (var it in Player.m_localPlayer.GetInventory().GetAllItems())
                  if (it.m_shared.m_name == shared.m_name) it.m_shared.m_attachOverride = attach;
              context?.AddString(string.Format("nemean attach = {0} (live only)", attach));
              return;
            }
            break;
          case "pose":
            if (args.Length >= i0 + 2 && args[i0 + 1] == "rest")
            {
              float[] v6 = null;
              // "pose rest" followed by six numbers (args.Length >= i0 + 8) passes them as an
              // array. With fewer, null is passed and NemeanPoses.Rest6 decides the reply.
              if (args.Length >= i0 + 8) { v6 = new float[6]; for (int k = 0; k < 6; k++) v6[k] = F(args, i0, 2 + k, ci); }
              context?.AddString(NemeanPoses.Rest6(v6)); return;
            }
            // "pose <a> <b>" forwards both words unparsed to NemeanPoses.Take.
            if (args.Length >= i0 + 3) { context?.AddString(NemeanPoses.Take(args[i0 + 1], args[i0 + 2])); return; }
            break;
          // These sub-tools get every argument after the subcommand and return their own reply
          // text.
          case "fx": context?.AddString(LionSmash.FxCommand(args.Skip(i0 + 1).ToArray())); return;
          case "bite": context?.AddString(NemeanDust.BiteCommand(args.Skip(i0 + 1).ToArray())); return;
          case "snow": context?.AddString(NemeanDust.SnowCommand(args.Skip(i0 + 1).ToArray())); return;
          case "sound": context?.AddString(NemeanSounds.Command(args.Skip(i0 + 1).ToArray())); return;
          case "settle": context?.AddString(NemeanRig.SettleCommand(args.Skip(i0 + 1).ToArray())); return;
          case "slack": context?.AddString(NemeanRig.SlackCommand(args.Skip(i0 + 1).ToArray())); return;
          case "parry": context?.AddString(NemeanRig.ParryCommand(args.Skip(i0 + 1).ToArray())); return;
          case "holster": context?.AddString(NemeanHolster.Command(args.Skip(i0 + 1).ToArray())); return;
          case "show":
            context?.AddString(string.Format("nemean: pos={0} rot={1} scale={2}", NemeanCestus.OffsetR.Value, NemeanCestus.EulerR.Value, NemeanCestus.ModelScale.Value));
            return;
        }
        // Reached when a case breaks for too few arguments or the subcommand matched no case.
        context?.AddString(Help);
        return;
      }

      // Left unassigned on purpose. Every path that reaches the final print goes through Resolve
      // first, which keeps them definitely assigned.
      ConfigEntry<Vector3>  offset; ConfigEntry<Vector3> euler; ConfigEntry<float> scale;
      switch (sub)
      {
        // Resolve runs only after the arity check, so a short command changes nothing before
        // printing help.
        case "pos": if (args.Length >= i0 + 4) { Resolve(target, out offset, out euler, out scale); offset.Value = new Vector3(F(args, i0, 1, ci), F(args, i0, 2, ci), F(args, i0, 3, ci)); break; } context?.AddString(Help); return;
        case "rot": if (args.Length >= i0 + 4) { Resolve(target, out offset, out euler, out scale); euler.Value  = new Vector3(F(args, i0, 1, ci), F(args, i0, 2, ci), F(args, i0, 3, ci)); break; } context?.AddString(Help); return;
        case "scale": if (args.Length >= i0 + 2) { Resolve(target, out offset, out euler, out scale); scale.Value = F(args, i0, 1, ci); break; } context?.AddString(Help); return;
        case "show": Resolve(target, out offset, out euler, out scale); break;
        default:     context?.AddString(Help); return;
      }
      // show only reads values; a change is first stored in its config entry and then pushed live
      // by Apply.
      if (sub != "show") Apply(target);
      context?.AddString(string.Format("{0}: pos={1} rot={2} scale={3}", target, offset.Value, euler.Value, scale.Value));
    }

    /// <summary>
    /// Maps a target name to its offset, rotation and scale entries. chaosR and chaosL share one
    /// ModelScale, so scaling either side scales both. The default branch covers olympus and any
    /// other name.
    /// </summary>
    private static void Resolve(string target, out ConfigEntry<Vector3> offset, out ConfigEntry<Vector3> euler, out ConfigEntry<float> scale)
    {
      switch (target)
      {
        case "chaosR": offset = BladesOfChaos.OffsetR; euler = BladesOfChaos.EulerR; scale = BladesOfChaos.ModelScale; break;
        case "chaosL": offset = BladesOfChaos.OffsetL; euler = BladesOfChaos.EulerL; scale = BladesOfChaos.ModelScale; break;
        case "leviathan": offset = LeviathanAxe.ModelOffset; euler = LeviathanAxe.ModelEuler; scale = LeviathanAxe.ModelScale; break;
        case "mjolnir": offset = Mjolnir.ModelOffset; euler = Mjolnir.ModelEuler; scale = Mjolnir.ModelScale; break;
        case "huldra": offset = HuldraPick.ModelOffset; euler = HuldraPick.ModelEuler; scale = HuldraPick.ModelScale; break;
        case "shield": offset = GuardianShield.ModelOffset; euler = GuardianShield.ModelEuler; scale = GuardianShield.ModelScale; break;
        case "draupnir": offset = Draupnir.ModelOffset; euler = Draupnir.ModelEuler; scale = Draupnir.ModelScale; break;
        case "drauband": offset = Draupnir.BandOffset;  euler = Draupnir.BandRotation; scale = Draupnir.BandSize; break;
        case "talon": offset = TalonBow.ModelOffset; euler = TalonBow.ModelEuler; scale = TalonBow.ModelScale; break;
        default: offset = BladeOfOlympus.ModelOffset; euler = BladeOfOlympus.ModelEuler; scale = BladeOfOlympus.ModelScale; break;
      }
    }

    private static void Apply(string target)
    {
      // The chaos blades are refreshed through PushRigSettings rather than a prefab transform.
      if (target == "chaosR" || target == "chaosL") { BladesOfChaos.PushRigSettings(); return; }
      // drauband only updates its config entries here; nothing is reapplied live.
      if (target == "drauband") return;
      if (target == "draupnir")
      {
        GameObject dh = PrefabManager.Instance.GetPrefab("OLY_Draupnir");
        // The prefab transform is applied only when a Draupnir model is present. The hash reset
        // below runs either way.
        if (dh && DraupnirModel.HasModel) WeaponVisuals.ApplyTransform(dh, DraupnirModel.Spec());
        Player dp = Player.m_localPlayer;
        VisEquipment dv = dp ? dp.GetComponent<VisEquipment>() : null;
        if (dv) RightHash(dv) = 0; // force re-instantiate
        return;
      }
      if (target == "talon")
      {
        GameObject th = PrefabManager.Instance.GetPrefab("OLY_TalonBow");
        if (th && TalonBow.HasModel) WeaponVisuals.ApplyTransform(th, TalonBow.Spec());
        Player tp = Player.m_localPlayer;
        VisEquipment tv = tp ? tp.GetComponent<VisEquipment>() : null;
        // The bow sits in the left hand, so the left hash is cleared instead of the right.
        if (tv) LeftHash(tv) = 0;
        return;
      }
      if (target == "shield")
      {
        // shield renders in the left hand -> force VisEquipment to re-instantiate it
        GameObject sh = PrefabManager.Instance.GetPrefab("OLY_GuardianShield");
        if (sh) WeaponVisuals.ApplyTransform(sh, GuardianShield.Spec());
        // For the shield, the hand refresh goes through ShieldModel.RefreshLocalHand instead of
        // touching the hash fields here.
        ShieldModel.RefreshLocalHand();
        return;
      }
      string prefabName; ModelSpec spec;
      switch (target)
      {
        case "leviathan": prefabName = "OLY_LeviathanAxe"; spec = LeviathanAxe.Spec(); break;
        case "mjolnir": prefabName = "OLY_Mjolnir"; spec = Mjolnir.Spec(); break;
        case "huldra": prefabName = "OLY_HuldraPick"; spec = HuldraPick.Spec(); break;
        default: prefabName = "OLY_BladeOfOlympus"; spec = BladeOfOlympus.Spec(); break;
      }
      GameObject go = PrefabManager.Instance.GetPrefab(prefabName);
      // A missing prefab skips the transform but still clears the hash below.
      if (go) WeaponVisuals.ApplyTransform(go, spec);
      Player p = Player.m_localPlayer;
      VisEquipment vis = p ? p.GetComponent<VisEquipment>() : null;
      if (vis) RightHash(vis) = 0; // force right-hand re-instantiate
    }

    /// <summary>
    /// Reads the value rel places after the subcommand. Invariant culture makes "0.25" parse the
    /// same on any system locale; text that is not a number makes float.Parse throw.
    /// </summary>
    private static float F(string[] a, int i0, int rel, CultureInfo ci)
    {
      return float.Parse(a[i0 + rel], ci);
    }
  }
}
