// Stand-in for Octane's Xamarin.Forms VideoPlayer: a VideoSource names an embedded resource of
// the loaded assemblies; the player looks it up when it is given one, prints "video not found:
// name" and raises Failed when it is missing, and keeps whether it is playing. Nothing is shown.
using System;
using System.Linq;
using Xamarin.Forms;

namespace Octane.Xamarin.Forms.VideoPlayer
{
    public class VideoSource
    {
        VideoSource(string resource) => Resource = resource;

        internal string Resource { get; }

        public static VideoSource FromResource(string resource) => new VideoSource(resource);

        internal bool Exists => AppDomain.CurrentDomain.GetAssemblies().Any(assembly => !assembly.IsDynamic && assembly.GetManifestResourceNames().Contains(Resource));
    }

    public class VideoPlayer : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(VideoSource), typeof(VideoPlayer),
            propertyChanged: (player, oldSource, newSource) => ((VideoPlayer)player).Load());

        public VideoSource Source
        {
            get => (VideoSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public bool AutoPlay { get; set; }

        public bool Repeat { get; set; }

        public bool DisplayControls { get; set; }

        public int Volume { get; set; }

        public bool IsPlaying { get; private set; }

        public event EventHandler Failed;

        public void Play() => IsPlaying = Source?.Exists ?? false;

        public void Pause() => IsPlaying = false;

        void Load()
        {
            IsPlaying = false;
            if (Source == null)
                return;
            if (!Source.Exists)
            {
                Console.WriteLine("video not found: " + Source.Resource);
                Failed?.Invoke(this, EventArgs.Empty);
            }
            else if (AutoPlay)
            {
                Play();
            }
        }
    }
}
