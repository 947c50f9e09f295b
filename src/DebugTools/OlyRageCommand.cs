/*
 * Tests the Spartan Rage meter: it sets the bar, starts or stops Rage, or fires a roar. Whatever
 * was done, it then prints RageMeter's local values next to the bar, burning flag and level
 * decoded from the player's ZNetView, so the two can be compared.
 */
using Jotunn.Entities;
using OlympianArsenal.Runtime;
using System.Globalization;
using UnityEngine;

namespace OlympianArsenal.DebugTools;

internal class OlyRageCommand : ConsoleCommand
{
    public override string Name => "oly_rage";

    public override string Help =>
        "oly_rage | fill [n] | empty | start | stop | roar  (Spartan Rage test)";

    public override bool IsCheat => true;

    public override void Run(string[] args, Terminal context)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            context?.AddString("oly_rage: no player");
            return;
        }
        // fill [n]   bar to n (default 100) | empty  -> bar to 0
        // start | stop  the meter | roar  a roar at the set level's radius
        string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        // A missing or unknown subcommand matches no case and only prints the state.
        switch (sub)
        {
            case "fill":
                float with = 100f;
                if (args.Length > 1)
                {
                    if (float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float read)) with = read;
                }
                RageMeter.SetBar(with);
                break;
            case "empty": RageMeter.SetBar(0f); break;
            case "start":
                if (!RageMeter.TryStart(player, quiet: false) && context != null)
                    context.AddString("oly_rage: can't start (full set worn? enough points? 2 s guard?)");
                break;
            case "stop":
                // Stop is called only while Rage is active, so stopping an idle meter does
                // nothing.
                if (RageMeter.Active) RageMeter.Stop(player, quiet: false);
                break;
            case "roar":
                float radius = RageSettings.RoarRadius(RageMeter.SetLevel);
                // A radius of zero or less from RoarRadius falls back to 6.
                RageRoar.Roar(player, radius > 0f ? radius : 6f);
                break;
        }
        // The state of the moment, whatever was (or was not) done.
        RageMeter.Decode(RageMeter.Read(
            player.GetComponent<ZNetView>()), out int bar, out bool burning, out int level);
        context?.AddString($"oly_rage: bar {RageMeter.Bar:0.#} / 100, wearing the set {RageMeter.Wearing},"
            + $" set level {RageMeter.SetLevel}, Rage {(RageMeter.Active
                ? "ON (level " + RageMeter.ActiveLevel + ")" : "off")}; "
            + $"ZDO: bar {bar}, burning {burning}, level {level}");
    }
}
