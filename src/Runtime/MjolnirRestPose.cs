namespace OlympianArsenal.Runtime
{
    /// <summary>How Mjolnir sits when at your side (catch → REST_SECS).</summary>
    public enum MjolnirRestPose
    {
        /// <summary>Head DOWN, shaft up, bottom end facing Odin. Weight shows.</summary>
        Side,
        /// <summary>Head UP, shaft straight up behind Odin, bottom end facing him.</summary>
        Upright,
    }
}
