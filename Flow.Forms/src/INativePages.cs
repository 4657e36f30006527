/*
 * Declares an asynchronous call that takes a video id and returns a bool.
 */
using System.Threading.Tasks;

namespace Flow.Forms
{
    public interface INativePages
    {
        Task<bool> PlayYouTubeVideoInActivity(string youTubeVideoId);
    }
}
