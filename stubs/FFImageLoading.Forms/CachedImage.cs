// Stand-in for FFImageLoading.Forms: a CachedImage looks up the image its source names, a moment
// after it is set: a "resource://" name among the embedded resources of the loaded assemblies, a
// plain file name among the app's Android drawables, an http(s) URL over HTTP (through
// ImageService's cache). A found image raises Success with its size read by SkiaSharp (a drawable's
// bytes stay with the phone, so its size is 0); a missing one prints "image not found: name" and
// raises Error. Placeholders are looked up the same way, without events. Nothing is drawn.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using SkiaSharp;
using Xamarin.Forms;

namespace FFImageLoading
{
    public class ImageInformation
    {
        public int OriginalWidth { get; internal set; }

        public int OriginalHeight { get; internal set; }
    }

    public class ImageService
    {
        public static ImageService Instance { get; } = new ImageService();

        readonly HttpClient http = new HttpClient();

        readonly ConcurrentDictionary<string, Task<byte[]>> downloads = new ConcurrentDictionary<string, Task<byte[]>>();

        public TaskParameter LoadUrl(string url) => new TaskParameter(url);

        /// <summary>The bytes at the URL, fetched once and kept; a failed fetch is not kept.</summary>
        internal Task<byte[]> Download(string url) => downloads.GetOrAdd(url, async key =>
        {
            try
            {
                return await http.GetByteArrayAsync(key);
            }
            catch
            {
                downloads.TryRemove(key, out _);
                throw;
            }
        });
    }

    public class TaskParameter
    {
        readonly string url;

        internal TaskParameter(string url) => this.url = url;

        public void Preload() => ImageService.Instance.Download(url);
    }
}

namespace FFImageLoading.Forms
{
    public static class CachedImageEvents
    {
        public class SuccessEventArgs : EventArgs
        {
            internal SuccessEventArgs(ImageInformation imageInformation) => ImageInformation = imageInformation;

            public ImageInformation ImageInformation { get; }
        }

        public class ErrorEventArgs : EventArgs
        {
            internal ErrorEventArgs(Exception exception) => Exception = exception;

            public Exception Exception { get; }
        }
    }

    public class CachedImage : Image
    {
        ImageSource loadingPlaceholder;
        ImageSource errorPlaceholder;

        public event EventHandler<CachedImageEvents.SuccessEventArgs> Success;

        public event EventHandler<CachedImageEvents.ErrorEventArgs> Error;

        public ImageSource LoadingPlaceholder
        {
            get => loadingPlaceholder;
            set => Load(loadingPlaceholder = value, false);
        }

        public ImageSource ErrorPlaceholder
        {
            get => errorPlaceholder;
            set => Load(errorPlaceholder = value, false);
        }

        public bool FadeAnimationEnabled { get; set; }

        public bool FadeAnimationForCachedImages { get; set; }

        public int FadeAnimationDuration { get; set; }

        public bool DownsampleToViewSize { get; set; }

        /// <summary>
        /// Image raises this for Source when it is set and when the source's file or URL changes
        /// (a bound one).
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == SourceProperty.PropertyName)
                Load(Source, true);
        }

        async void Load(ImageSource source, bool raiseEvents)
        {
            var name = (source as FileImageSource)?.File ?? (source as UriImageSource)?.Uri?.OriginalString;
            if (string.IsNullOrEmpty(name))
                return;
            // The image loads after the setter returns, as a real load does, so handlers added
            // right after setting the source still hear of it.
            await Task.Yield();
            ImageInformation information = null;
            Exception error = null;
            try
            {
                information = await Find(source, name);
            }
            catch (Exception e)
            {
                error = e;
            }
            if (information == null)
            {
                Console.WriteLine("image not found: " + name);
                if (raiseEvents)
                    Error?.Invoke(this, new CachedImageEvents.ErrorEventArgs(error ?? new FileNotFoundException("image not found", name)));
            }
            else if (raiseEvents)
            {
                Success?.Invoke(this, new CachedImageEvents.SuccessEventArgs(information));
            }
        }

        async Task<ImageInformation> Find(ImageSource source, string name)
        {
            if (source is FileImageSource)
            {
                var context = Android.App.Application.Context;
                var id = context?.Resources?.GetIdentifier(Path.GetFileNameWithoutExtension(name), "drawable", context.PackageName) ?? 0;
                return id != 0 ? new ImageInformation() : null;
            }
            const string Resource = "resource://";
            var data = name.StartsWith(Resource) ? ReadResource(name.Substring(Resource.Length)) : await ImageService.Instance.Download(name);
            return data == null ? null : Read(data);
        }

        static byte[] ReadResource(string resourceName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                using var stream = assembly.IsDynamic ? null : assembly.GetManifestResourceStream(resourceName);
                if (stream != null)
                {
                    var bytes = new MemoryStream();
                    stream.CopyTo(bytes);
                    return bytes.ToArray();
                }
            }
            return null;
        }

        /// <summary>The size of the image in the bytes, or null when they hold no image.</summary>
        protected virtual ImageInformation Read(byte[] data)
        {
            using var codec = SKCodec.Create(new SKMemoryStream(data));
            return codec == null ? null : new ImageInformation { OriginalWidth = codec.Info.Width, OriginalHeight = codec.Info.Height };
        }
    }
}
