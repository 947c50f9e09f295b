/*
 * Tests the Power of Thor meter, with the same fill, empty, start and stop forms as the rage
 * command, plus a storm blast at the current set level and cloud tuning. cloud prints only
 * ThorCloud.Tune's result and returns. Every other path prints the meter's local values, the
 * values decoded from the player's ZNetView, the carry weight, the current environment, the rain
 * and storm flags from ThorStorm.Weather and the combined stamina regen factor.
 */
using Jotunn.Entities;
using OlympianArsenal.Runtime;
using System.Globalization;
using UnityEngine;

namespace OlympianArsenal.DebugTools;

internal class OlyThorCommand : ConsoleCommand
{
    public override string Name => "oly_thor";

    public override string Help =>
        "oly_thor | fill [n] | empty | start | stop | blast | cloud [sphere] [soft]"
        + "  (Power of Thor test)";

    public override bool IsCheat => true;

    public override void Run(string[] args, Terminal context)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            context?.AddString("oly_thor: no player");
            return;
        }
        string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        switch (sub)
        {
            case "fill":
                float with = 100f;
                if (args.Length > 1)
                {
                    if (float.TryParse(args[1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float read)) with = read;
                }
                ThorMeter.SetBar(with);
                break;
            case "empty": ThorMeter.SetBar(0f); break;
            case "start":
                if (!ThorMeter.TryStart(player, quiet: false) && context != null)
                    context.AddString(
                        "oly_thor: can't start"
                        + " (full set worn? enough points? 2 s guard?)");
                break;
            case "stop":
                if (ThorMeter.Active) ThorMeter.Stop(player, quiet: false);
                break;
            case "cloud":
                // oly_thor cloud [sphere] [soft]: each number given is handed
                // to the cloud tuning; a missing or unreadable one stays unset.
                float? sphere = null, soft = null;
                // Each value is parsed on its own: "cloud 12 x" hands Tune a sphere of 12 and a
                // null soft value.
                if (args.Length > 1 && float.TryParse(args[1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float sphereValue))
                {
                    sphere = sphereValue;
                }
                if (args.Length > 2 && float.TryParse(args[2], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float softValue))
                {
                    soft = softValue;
                }
                context?.AddString("oly_thor cloud: " + ThorCloud.Tune(sphere, soft));
                return;
            case "blast":
                ThorStorm.Blast(player, ThorMeter.SetLevel);
                break;
        }
        ThorMeter.Decode(ThorMeter.Read(
            player.GetComponent<ZNetView>()), out int bar, out bool burning, out int level);
        ThorStorm.Weather(player, out bool rainy, out bool storm);
        // WearingSet and Wearing are printed side by side so the two checks can be compared.
        context?.AddString($"oly_thor: bar {ThorMeter.Bar:0.#} / 100,"
            + $" wearing the set {ThorMeter.WearingSet} (on {ThorMeter.Wearing}),"
            + $" set level {ThorMeter.SetLevel}, Power of Thor {(ThorMeter.Active
                ? "ON (level " + ThorMeter.ActiveLevel + ")" : "off")}; "
            + $"ZDO: bar {bar}, burning {burning}, level {level}; "
            + $"carry {player.GetMaxCarryWeight():0}; "
            + $"weather {(EnvMan.instance ? EnvMan.instance.GetCurrentEnvironment()?.m_name : "?")}:"
            + $" out in rain {rainy}, thunderstorm {storm}"
            + $"; stamina regen x{StaminaRegen(player):0.00}");
    }

    // The stamina regen factor of the player's status effects together.
    private static float StaminaRegen(Player p)
    {
        // The factor starts at 1 and each status effect adjusts it through the ref. With no SEMan
        // the result stays 1.
        float x = 1f;
        p.GetSEMan()?.ModifyStaminaRegen(ref x);
        return x;
    }
}
