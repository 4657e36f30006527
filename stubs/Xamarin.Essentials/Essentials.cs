// Stand-in for Xamarin.Essentials on Android: the members the app calls, answered by the
// Android stand-in (the phone is a virtual device; the main thread is its main looper).
using System;
using System.Threading.Tasks;
using Android.OS;

namespace Xamarin.Essentials
{
    public enum DeviceType
    {
        Unknown,
        Physical,
        Virtual
    }

    public static class DeviceInfo
    {
        public static DeviceType DeviceType => DeviceType.Virtual;
    }

    public static class MainThread
    {
        public static bool IsMainThread => Looper.MyLooper() == Looper.MainLooper;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
                action();
            else
                new Handler(Looper.MainLooper).Post(action);
        }
    }

    public static class DeviceDisplay
    {
        public static bool KeepScreenOn { get; set; }
    }

    public static class AppInfo
    {
        public static string PackageName => Android.App.Application.Context.PackageName;

        public static string VersionString => PackageInfo.VersionName;

        public static string BuildString => PackageInfo.VersionCode.ToString();

        static Android.Content.PM.PackageInfo PackageInfo =>
            Android.App.Application.Context.PackageManager.GetPackageInfo(PackageName, 0);
    }

    public static class VersionTracking
    {
        public static string CurrentVersion => AppInfo.VersionString;
    }

    public static class Launcher
    {
        /// <summary>Hands the URI to the phone as a view intent, as the platform does.</summary>
        public static Task<bool> TryOpenAsync(string uri)
        {
            Android.App.Application.Context.StartActivity(new Android.Content.Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(uri)));
            return Task.FromResult(true);
        }
    }
}
