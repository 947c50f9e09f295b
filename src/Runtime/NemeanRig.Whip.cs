using UnityEngine;

namespace OlympianArsenal.Runtime;

// The smash's whip: when it starts and where its heads leave from.
public partial class NemeanRig
{
  // How far behind his head the hands must have swung, and how far forward they must have
  // come back, before the whip starts.
  private const float WhipBackSwing = -0.3f;
  private const float WhipHandsAhead = -0.1f;

  private float _windShot = -1f, _hitShot = -1f;
  private float _whipAt = -1f;
  private readonly Vector3[] _whipFrom = new Vector3[2];
  private float _handsPeak, _handsLast;

  // When the owner's whip lands.
  internal static float LocalWhipLands = -1f;
}
