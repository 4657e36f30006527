// Stand-in for Xamarin.Forms' Android platform start-up (Forms.Init): the platform services on the
// phone's main looper, the device's screen and idiom, the system resources, the properties store,
// the animation ticker, the registrar of the loaded assemblies' renderers and dependencies, and
// the answers to the Forms dialogs (shown as the phone's dialogs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using FormsApplication = Xamarin.Forms.Application;

namespace Xamarin.Forms
{
    public static class Forms
    {
        static readonly object dialogs = new object();
        static bool dialogsAnswered;

        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new PlatformServices();
            Device.Info = new PhoneDeviceInfo();
            // The idiom is always phone in this stub, while Xamarin.Forms picks it from the
            // device's configuration, so a large screen is not treated as a tablet here.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.Register<IDeserializer, PropertiesStore>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            if (dialogsAnswered)
                return;
            dialogsAnswered = true;
            MessagingCenter.Subscribe<Page, AlertArguments>(dialogs, Page.AlertSignalName, async (page, args) =>
                args.SetResult(await Instrumentation.ShowDialog(new ShownDialog(args.Title, args.Message, args.Cancel, args.Accept)) == args.Accept && args.Accept != null));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(dialogs, Page.ActionSheetSignalName, async (page, args) =>
                args.SetResult(await Instrumentation.ShowDialog(new ShownDialog(args.Title, null, args.Cancel, new[] { args.Destruction }.Concat(args.Buttons).ToArray()))));
            // A prompt's answer is the text typed; its cancel button cancels.
            MessagingCenter.Subscribe<Page, PromptArguments>(dialogs, Page.PromptSignalName, async (page, args) =>
            {
                var answer = await Instrumentation.ShowDialog(new ShownDialog(args.Title, args.Message, args.Cancel, args.Accept));
                args.SetResult(answer == args.Cancel ? null : answer);
            });
        }

        sealed class PlatformServices : IPlatformServices
        {
            static readonly HttpClient http = new HttpClient();

            public bool IsInvokeRequired => Looper.MyLooper() != Looper.MainLooper;

            public string RuntimePlatform => Device.Android;

            /// <summary>
            /// Always Light in this stub, unlike Xamarin.Forms on Android, which reads the
            /// night-mode bits of the configuration's UI mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => new Handler(Looper.MainLooper).Post(action);

            public Ticker CreateTicker() => new LooperTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

            /// <summary>Android's text sizes in scaled pixels.</summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Caption: return 12;
                    case NamedSize.Header: return 96;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    default: return 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);

            public IIsolatedStorageFile GetUserStoreForApplication() => new AppStorage();

            /// <summary>Hands the URI to the phone as a view intent.</summary>
            public void OpenUriAction(Uri uri) =>
                global::Android.App.Application.Context.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(uri.OriginalString)));

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                var handler = new Handler(Looper.MainLooper);
                void Tick()
                {
                    if (callback())
                        handler.PostDelayed(Tick, (long)interval.TotalMilliseconds);
                }
                handler.PostDelayed(Tick, (long)interval.TotalMilliseconds);
            }

            public void QuitApplication() => throw new NotSupportedException("An Android app does not quit itself.");

            /// <summary>The native views draw nothing, so they take no room.</summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
        }

        /// <summary>A phone screen of 1080 x 2340 pixels at 480 dpi.</summary>
        sealed class PhoneDeviceInfo : DeviceInfo
        {
            /// <summary>
            /// These are fixed numbers in this stub, while Xamarin.Forms reads them from the
            /// display metrics; here every device scales to 1080 / 3 by 2340 / 3, or 360 by 780
            /// units.
            /// </summary>
            public override Size PixelScreenSize => new Size(1080, 2340);

            public override Size ScaledScreenSize => new Size(PixelScreenSize.Width / ScalingFactor, PixelScreenSize.Height / ScalingFactor);

            public override double ScalingFactor => 3;
        }

        /// <summary>Ticks animations 60 times a second on the main looper.</summary>
        sealed class LooperTicker : Ticker
        {
            Timer timer;

            protected override void EnableTimer() =>
                timer = new Timer(_ => new Handler(Looper.MainLooper).Post(() => SendSignals()), null, 0, 16);

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            /// <summary>
            /// An empty dictionary in this stub, unlike Xamarin.Forms, which fills it with the
            /// device text styles such as body, title and caption.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>The app's own data folder on the phone.</summary>
        static string AppFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            global::Android.App.Application.Context.PackageName);

        /// <summary>Files of the app's data folder (Forms keeps its image cache there).</summary>
        sealed class AppStorage : IIsolatedStorageFile
        {
            static string PathOf(string path) => Path.Combine(AppFolder, path);

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(PathOf(path)));

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(PathOf(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(PathOf(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(PathOf(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathOf(path)));
                return Task.FromResult<Stream>(new FileStream(PathOf(path), mode, access, share));
            }
        }

        /// <summary>Application.Properties, kept in a file of the app's data folder.</summary>
        sealed class PropertiesStore : IDeserializer
        {
            static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(Dictionary<string, object>));

            static string FilePath => Path.Combine(AppFolder, "PropertyStore.forms");

            public Task<IDictionary<string, object>> DeserializePropertiesAsync() => Task.Run(() =>
            {
                if (!File.Exists(FilePath))
                    return new Dictionary<string, object>();
                using (var stream = File.OpenRead(FilePath))
                    return (IDictionary<string, object>)serializer.ReadObject(stream);
            });

            public Task SerializePropertiesAsync(IDictionary<string, object> properties) => Task.Run(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                using (var stream = File.Create(FilePath))
                    serializer.WriteObject(stream, new Dictionary<string, object>(properties));
            });
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>The Forms activity: it shows the application and takes it through start, sleep and
    /// resume with its own lifecycle.</summary>
    public class FormsAppCompatActivity : Activity
    {
        FormsApplication application;
        Platform platform;
        bool started;
        bool sleeping;

        protected void LoadApplication(FormsApplication application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            FormsApplication.Current = application;
            platform = new Platform(this, application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!started)
            {
                started = true;
                application?.SendStart();
            }
            else if (sleeping)
            {
                sleeping = false;
                application?.SendResume();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            sleeping = true;
            application?.SendSleep();
        }

        /// <summary>The shown page handles back first; otherwise the activity finishes.</summary>
        public override void OnBackPressed()
        {
            if (platform == null || !platform.SendBackButtonPressed())
                base.OnBackPressed();
        }
    }
}
