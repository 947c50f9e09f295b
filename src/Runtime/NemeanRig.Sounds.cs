using UnityEngine;

namespace OlympianArsenal.Runtime;

// What the shot sounds are driven by.
public partial class NemeanRig
{
  private readonly NemeanSounds.Track _sounds = new();
  private int _soundKind;
  private float _soundAge, _soundStart;
}
