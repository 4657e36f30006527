// Stand-in for FFImageLoading.Svg.Forms: an SvgCachedImage is found as a CachedImage is, and its
// bytes must be an SVG document (its size is not worked out, so it reads 0).
using System.IO;
using System.Xml.Linq;
using FFImageLoading.Forms;

namespace FFImageLoading.Svg.Forms
{
    public class SvgCachedImage : CachedImage
    {
        protected override ImageInformation Read(byte[] data) =>
            XDocument.Load(new MemoryStream(data)).Root.Name.LocalName == "svg" ? new ImageInformation() : null;
    }
}
