/*
 * Preference flags and counters with defaults: instructions unseen, text timeout multiplier 1.0
 * and a completed-session count of zero.
 */
namespace ValbeVel
{
    public class UserSettings
    {
        public bool HasSeenPrepareHeadsetInstructions { get; set; }
        public bool HasSeenPositionHeadsetInstructions { get; set; }
        public float TextTimeoutMultiplier { get; set; } = 1.0f;
        public int LastNumCompletedSessionsWhenRequestingReview = 0;

        public UserSettings()
        {
        }
    }
}
