// Stand-in for Android's Context, Intent and the resource lookup (Mono.Android): only what the app
// and the other stand-ins call.
using System;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public virtual string PackageName => null;

        public virtual Android.Content.Res.Resources Resources => null;

        public virtual Android.Content.PM.PackageManager PackageManager => null;

        public virtual void StartActivity(Intent intent)
        {
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        /// <summary>The id of the named resource of the installed app, or 0 when it has none.</summary>
        public virtual int GetIdentifier(string name, string defType, string defPackage) => 0;
    }
}

namespace Android.Content.PM
{
    public class PackageManager : Java.Lang.Object
    {
        public virtual PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo();
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; set; }

        public int VersionCode { get; set; }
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

namespace Android.App
{
    public class Application : Android.Content.Context
    {
        /// <summary>The installed app's context; set when the phone starts the app.</summary>
        public static new Android.Content.Context Context { get; set; }
    }
}

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
