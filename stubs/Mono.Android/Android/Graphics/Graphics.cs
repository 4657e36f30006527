// Stand-in for Android's colours, surface textures, sizes and framework resource ids (Mono.Android).
namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb) => Argb = argb;

        public static Color Transparent => new Color(0);

        public int Argb { get; }
    }

    /// <summary>Where a camera preview goes; nothing shows it.</summary>
    public class SurfaceTexture : Java.Lang.Object
    {
        public SurfaceTexture(int texName)
        {
        }
    }
}

namespace Android.Util
{
    public sealed class Size : Java.Lang.Object
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }
}

namespace Android
{
    /// <summary>Ids of the framework's own resources.</summary>
    public sealed class Resource
    {
        public sealed class Color
        {
            public const int Transparent = 17170445;
        }
    }
}
