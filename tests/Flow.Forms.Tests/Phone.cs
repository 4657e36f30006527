using System;
using System.IO;
using System.Linq;
using System.Threading;
using Akavache;
using Instrumentation = Android.App.Instrumentation;
using TreatmentServer;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Flow.Forms.Tests
{
    /// <summary>Starts the app as the phone does, against the treatment server's stand-in on a free
    /// loopback port, and reads what it shows.</summary>
    static class Phone
    {
        static readonly Lazy<string> server = new Lazy<string>(() =>
        {
            // The app reports its version code (1) as its version: no newer one to prompt for.
            var host = TreatmentServerHost.Build(new[] { "--urls", "http://127.0.0.1:0", "--LatestAppVersion", "1" });
            host.StartAsync().Wait();
            return host.Urls.First() + "/";
        });

        /// <summary>Kills the app and launches it again; fresh, it gets an empty data folder.</summary>
        public static void Launch(bool fresh = true)
        {
            Instrumentation.ForceStop();
            if (fresh)
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
                BlobCache.Shutdown().Wait();
            }
            Config.MainApiUrl = server.Value;
            Instrumentation.LaunchApp();
        }

        public static Page ShownPage() => Instrumentation.RunOnMainSync(() =>
        {
            var page = Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() ?? Application.Current.MainPage;
            while (page is IPageContainer<Page> container)
                page = container.CurrentPage;
            return page;
        });

        /// <summary>Waits until the condition, checked on the main thread, holds.</summary>
        public static void Until(Func<bool> condition)
        {
            for (var waited = 0; !Instrumentation.RunOnMainSync(condition); waited += 50)
            {
                Assert.True(waited < 10000, "Timed out");
                Thread.Sleep(50);
            }
        }
    }
}
