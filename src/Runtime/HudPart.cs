using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime {
  // One movable bit of our HUD -- a block of our own, the compass, or our
  // large map -- with the game's parts it hides itself.
  internal abstract class HudPart {

    public abstract string Name { get; }
    // The switch said on, whether or not it got built.
    public abstract bool Wanted { get; }

    public RectTransform Root;
    public bool Failed;
    public bool Live;

    public abstract void Build(RectTransform parent, Hud hud);
    // Runs every frame after the game's code, while the part is on. false =
    // nothing to show right now (hud off, big map on, ...).
    public abstract bool Tick(Player p, Hud hud, float dt);
    // The part would show: is it covered right now? Covered parts are
    // hidden without being turned off.
    public virtual bool Covered(Player p) => false;
    // The game's parts this part shows instead: they are added to the list,
    // and the game's own GameObjects hide while we show.
    public virtual void Replaces(Hud hud, List<Transform> list) { }
    // Turn back whatever this part changed on components (colours, texts).
    public virtual void Off(Hud hud) { }
  }
}
