// Stand-in for Android's Context, Intent, resources, assets and package manager (Mono.Android): only
// what the app and the other stand-ins call. Every context belongs to the one installed app, whose
// package (manifest, resources, assets) the phone reads from the app's folder.
using System;
using System.IO;
using Android.App;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string CameraService = "camera";

        public virtual string PackageName => Package.Installed.Name;

        public virtual Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();

        public virtual Android.Content.PM.PackageManager PackageManager { get; } = new Android.Content.PM.PackageManager();

        public Android.Content.Res.AssetManager Assets { get; } = new Android.Content.Res.AssetManager();

        /// <summary>Starts an activity of the app, or hands an implicit intent (a view intent) to the phone.</summary>
        public virtual void StartActivity(Intent intent) => ActivityManager.StartActivity(this as Activity, intent, -1);

        public Java.Lang.Object GetSystemService(string name) =>
            name == CameraService ? Android.Hardware.Camera2.CameraManager.Instance : null;
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type) => Component = type;

        internal Intent(Type component, string action)
        {
            Component = component;
            Action = action;
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public Bundle Extras { get; private set; }

        /// <summary>The activity class that an explicit intent names; null for an implicit one.</summary>
        internal Type Component { get; }

        public Intent PutExtra(string name, string value)
        {
            (Extras ??= new Bundle()).PutString(name, value);
            return this;
        }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        /// <summary>The id of the named resource of the installed app, or 0 when it has none.</summary>
        public virtual int GetIdentifier(string name, string defType, string defPackage) =>
            defPackage == Package.Installed.Name ? Package.Installed.GetIdentifier(name, defType) : 0;
    }

    public class AssetManager : Java.Lang.Object
    {
        /// <summary>Opens a file of the app's Assets folder.</summary>
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(Package.Folder, "Assets", fileName));
    }
}

namespace Android.Content.PM
{
    public class PackageManager : Java.Lang.Object
    {
        public virtual PackageInfo GetPackageInfo(string packageName, int flags) =>
            packageName == Package.Installed.Name
                ? new PackageInfo { VersionName = Package.Installed.VersionName, VersionCode = Package.Installed.VersionCode }
                : throw new InvalidOperationException("NameNotFoundException: " + packageName);

        /// <summary>The intent that starts the package's launcher activity, as the home screen does.</summary>
        public Intent GetLaunchIntentForPackage(string packageName) =>
            packageName == Package.Installed.Name ? new Intent(Package.ResolveClass(Package.Installed.Launcher), Intent.ActionMain) : null;
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; set; }

        public int VersionCode { get; set; }
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        FullSensor = 10
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string uri;

        Uri(string uri) => this.uri = uri;

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => uri;
    }
}
