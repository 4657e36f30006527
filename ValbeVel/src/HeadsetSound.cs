/*
 * A Duration and Pitch pair, both short, for a headset sound.
 */
namespace ValbeVel
{
	public class HeadsetSound
	{
		public short Duration;
		public short Pitch;

		public HeadsetSound(short Duration, short Pitch) {
			this.Duration = Duration;
			this.Pitch = Pitch;
		}
	}
}
