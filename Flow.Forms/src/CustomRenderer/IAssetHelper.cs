using SkiaSharp;

namespace Flow.Forms.CustomRenderer
{
    /// <summary>
    /// Android specific interface, to be implemented on a native level.
    /// Will be used to try to load up Fonts from the asset folder.
    /// </summary>
    public interface IAssetHelper
    {
        /// <summary>
        /// isBold selects the weight of the asset font that is loaded.
        /// </summary>
        SKTypeface GetSkiaTypefaceFromAssetFont(bool isBold);
    }
}
