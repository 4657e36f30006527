/*
 * Two camera choices, with Rear as the default zero value.
 */
namespace Flow.Forms
{
    public enum CameraOptions
    {
        Rear, Front
    }
}
