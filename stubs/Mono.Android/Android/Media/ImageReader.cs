// Stand-in for Android's ImageReader and Image (Mono.Android): a reader that has received no
// image, as the app's camera code sends none to it.
using Java.Nio;

namespace Android.Media
{
    public sealed class ImageReader : Java.Lang.Object
    {
        /// <summary>The newest image, or null when none has arrived.</summary>
        public Image AcquireLatestImage() => null;

        public interface IOnImageAvailableListener
        {
            void OnImageAvailable(ImageReader reader);
        }
    }

    public sealed class Image : Java.Lang.Object
    {
        public Plane[] GetPlanes() => new Plane[0];

        public void Close()
        {
        }

        public sealed class Plane : Java.Lang.Object
        {
            public ByteBuffer Buffer { get; }
        }
    }
}
