namespace OlympianArsenal.Runtime
{
    /// <summary>How Mjolnir is carried when the lightning is pulling it home.</summary>
    public enum MjolnirPullPose
    {
        /// <summary>Head up, haft down — the old grapple line pose.</summary>
        Grappling,
        /// <summary>Sign of Jove: head down, haft up ("as if he's falling").</summary>
        Falling,
    }
}
