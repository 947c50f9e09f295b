using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Plume of Prometheus plunge twirls the blades into a reverse grip and back. While the
    /// animator plays one of the plunge states, Apply spins a blade transform half a turn about
    /// <see cref="Axis"/>, fading in and out over the animation.
    /// </summary>
    internal static class PlumeGrip
    {
        /// <summary>Whether the plunge twirls the blades (<see cref="PlumeOfPrometheus.ReverseGrip"/>).</summary>
        public static bool Twirl = true;

        /// <summary>The axis the half twirl spins the blades about, in the blade's own frame
        /// (x = across the edge, y = through the flat): Debug: model fit → Chaos reverse grip axis.</summary>
        public static Vector3 Axis = Vector3.right;

        // The plunge's animator states: the sledges' "swing_sledge" and Skoll and Hati's
        // "dual knives secondary", by full path hash.
        private static readonly int SledgeState = Animator.StringToHash("Base Layer.swing_sledge");
        private static readonly int LeapState = Animator.StringToHash("Base Layer.dual knives secondary");

        /// <summary>The animator's progress through whichever plunge state it is in or blending
        /// into, or -1 for "drive no twirl right now".</summary>
        public static float Progress(Animator anim)
        {
            if (!anim) return -1f;
            float n = -1f;
            AnimatorStateInfo cur = anim.GetCurrentAnimatorStateInfo(0);
            if (IsPlunge(cur.fullPathHash))
                n = cur.normalizedTime;
            else if (anim.IsInTransition(0))
            {
                AnimatorStateInfo next = anim.GetNextAnimatorStateInfo(0);
                if (IsPlunge(next.fullPathHash)) n = next.normalizedTime;
            }
            return !(n < 0f) && !(n > 1f) ? n : -1f;
        }

        private static bool IsPlunge(int hash) => hash == SledgeState || hash == LeapState;

        /// <summary>How much of the reverse grip is showing at animation progress n: held
        /// through the plunge itself, with a quick fade in and out around it.</summary>
        public static float Amount(float n)
        {
            if (n < 0.04f) return 0f;
            if (n < 0.3f) return Mathf.SmoothStep(0f, 1f, (n - 0.04f) / 0.26f);
            if (n < 0.86f) return 1f;
            return Mathf.SmoothStep(1f, 0f, (n - 0.86f) / 0.14f);
        }

        /// <summary>Spins a blade transform by 180° x Amount(n) about Axis.</summary>
        public static void Apply(Transform blade, float n)
        {
            if (!Twirl || !blade || n < 0f) return;
            float a = Amount(n);
            if (a <= 0.001f) return;
            Vector3 axis = Axis.sqrMagnitude > 1e-6f ? Axis.normalized : Vector3.right;
            blade.rotation = blade.rotation * Quaternion.AngleAxis(180f * a, axis);
        }
    }
}
