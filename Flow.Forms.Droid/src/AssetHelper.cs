using System.IO;
using Flow.Forms.CustomRenderer;
using Flow.Forms.Droid;
using SkiaSharp;

[assembly: Xamarin.Forms.Dependency(typeof(AssetHelper))]
namespace Flow.Forms.Droid
{
    /// <summary>
    /// Loads the title font from the assets folder for SkiaSharp drawing.
    /// </summary>
    public class AssetHelper : IAssetHelper
    {
        public SKTypeface GetSkiaTypefaceFromAssetFont(bool isBold)
        {
            // Asset streams cannot seek, so the font is read into memory first.
            using (var asset = Android.App.Application.Context.Assets.Open(isBold ? "Brandon_bld.ttf" : "Brandon_reg.ttf"))
            using (var font = new MemoryStream())
            {
                asset.CopyTo(font);
                return SKTypeface.FromData(SKData.CreateCopy(font.ToArray()));
            }
        }
    }
}
