using Xunit;
using Xunit.Abstractions;

namespace OlympianArsenal.Tests
{
    public class CommandTests
    {
        private readonly ITestOutputHelper _out;
        public CommandTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Probe()
        {
            Play.Start();
            _out.WriteLine("dev: " + Play.Console("devcommands"));
            foreach (string line in new[] {
                "oly_dump OLY_Mjolnir nosuch", "oly_tune", "oly_tune mjolnir pos 1 2 3", "oly_tune mjolnir pos 1", "oly_tune shield fold 0.5", "oly_tune chaosback show", "oly_tune nemean show", "oly_tune nemean bogus",
                "oly_fx", "oly_fx list", "oly_fx nosuch", "oly_fx bolt A", "oly_fx bolt Q", "oly_fx shockwave 2", "oly_fx shockwave 9", "oly_fx landing", "oly_fx draupnir", "oly_fx eye rings", "oly_fx eye zz", "oly_fx dash", "oly_fx look", "oly_fx pickping", "oly_fx guardparry", "oly_fx all", "oly_fx stop", "oly_fx stop",
                "oly_rage", "oly_rage fill 40", "oly_rage start", "oly_rage roar", "oly_rage fill abc",
                "oly_thor", "oly_thor fill 55", "oly_thor cloud 12 x", "oly_thor start", "oly_thor blast",
                "oly_stand olympus show", "oly_stand olympus v scale 2", "oly_stand olympus v scale", "oly_stand nosuch show", "oly_stand place ItemStand 2 1", "oly_stand put olympus 2", "oly_stand clear", "oly_stand clear",
                "oly_hugin", "oly_hugin show olympus_hammer", "oly_hugin reset", "oly_hugin craft OLY_Mjolnir", "oly_hugin craft Nope",
                "oly_hud", "oly_hud set nosuch 1", "oly_hud hurt 50", "oly_hud tired 20", "oly_hud lack eitr", "oly_hud screen 800 600", "oly_hud guiscale 1.2", "oly_hud padlabels 1", "oly_hud fakeplayers 50", "oly_hud pinfont 14", "oly_hud labels 2", "oly_hud gpleft 5", "oly_hud pin Home 90 20 home", "oly_hud pins clear", "oly_hud ui 100 100",
                "oly_quiver", "oly_quiver open", "oly_quiver arrows 100 plain", "oly_quiver fill ArrowWood:5", "oly_quiver lock 9 ArrowWood",
            })
                _out.WriteLine("> " + line + "\n" + Play.Console(line));
        }
    }
}
