// Stand-in for Android's Activity, Service and Application (Mono.Android) and for the phone's
// activity manager: activities are created from intents, stacked, and taken through their
// lifecycle on the main thread, and a finished activity's result is handed back to its caller.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public bool MainLauncher { get; set; }

        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }

        public SoftInput WindowSoftInputMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    public class ActionBar : Java.Lang.Object
    {
        public bool IsShowing { get; private set; } = true;

        public void Hide() => IsShowing = false;
    }

    public class Activity : Context
    {
        enum State { Initialized, Created, Started, Resumed, Paused, Stopped, Destroyed }

        State state;
        View contentView;

        public Intent Intent { get; set; }

        public ActionBar ActionBar { get; } = new ActionBar();

        internal Activity Caller { get; set; }

        internal int RequestCode { get; set; }

        internal Result ResultCode { get; private set; } = Result.Canceled;

        internal Intent ResultData { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnBackPressed() => Finish();

        public void StartActivityForResult(Intent intent, int requestCode) => ActivityManager.StartActivity(this, intent, requestCode);

        public void SetResult(Result resultCode) => SetResult(resultCode, null);

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public void Finish() => ActivityManager.Finish(this);

        public void RunOnUiThread(Action action)
        {
            if (Looper.MyLooper() == Looper.MainLooper)
                action();
            else
                new Handler(Looper.MainLooper).Post(action);
        }

        public void SetContentView(int layoutResID) =>
            contentView = LayoutInflater.Inflate(this, Package.Installed.FileOf(layoutResID, "layout"));

        public T FindViewById<T>(int id) where T : View => contentView?.FindViewById<T>(id);

        internal void Create()
        {
            state = State.Created;
            // OnCreate always gets null in this stub, unlike Android, which passes the saved state
            // Bundle when it recreates an activity.
            OnCreate(null);
        }

        internal void Start()
        {
            if (state == State.Stopped)
                OnRestart();
            if (state != State.Created && state != State.Stopped)
                return;
            state = State.Started;
            OnStart();
        }

        internal void Resume()
        {
            if (state != State.Started && state != State.Paused)
                return;
            state = State.Resumed;
            OnResume();
        }

        internal void Pause()
        {
            if (state != State.Resumed)
                return;
            state = State.Paused;
            OnPause();
        }

        internal void Stop()
        {
            if (state != State.Started && state != State.Paused)
                return;
            state = State.Stopped;
            OnStop();
        }

        internal void Destroy()
        {
            state = State.Destroyed;
            OnDestroy();
        }

        internal void DeliverResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate()
        {
        }
    }

    public class Application : Context
    {
        static readonly Lazy<Application> context = new Lazy<Application>(() => new Application());

        /// <summary>The installed app's context.</summary>
        public static Context Context => context.Value;
    }

    /// <summary>The phone's activity stack; everything here runs on the main thread.</summary>
    internal static class ActivityManager
    {
        static readonly List<Activity> stack = new List<Activity>();
        static bool processStarted;

        /// <summary>Implicit intents (view intents): no other app is installed to take them, so the
        /// phone records them.</summary>
        internal static readonly List<Intent> HandedOn = new List<Intent>();

        internal static Activity Top => stack.LastOrDefault();

        static void Post(Action action) => new Handler(Looper.MainLooper).Post(action);

        internal static void StartActivity(Activity caller, Intent intent, int requestCode) => Post(() => Start(caller, intent, requestCode));

        internal static void Start(Activity caller, Intent intent, int requestCode)
        {
            // An intent without a component is recorded and dropped in this stub, and the caller
            // hears nothing of it, unlike Android, which starts a matching activity of another app
            // or throws ActivityNotFoundException when none matches.
            if (intent.Component == null)
            {
                lock (HandedOn)
                    HandedOn.Add(intent);
                return;
            }
            var starting = !processStarted;
            if (starting)
            {
                // The app's process runs in the phone's language.
                processStarted = true;
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = Java.Util.Locale.Culture;
                CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = Java.Util.Locale.Culture;
            }
            var activity = (Activity)Activator.CreateInstance(intent.Component);
            activity.Intent = intent;
            if (requestCode >= 0)
            {
                activity.Caller = caller;
                activity.RequestCode = requestCode;
            }
            var below = Top;
            below?.Pause();
            stack.Add(activity);
            activity.Create();
            activity.Start();
            activity.Resume();
            below?.Stop();
            if (starting)
            {
                // The app's declared services start with it, as its messaging library's start-up
                // does, so that a messaging service is handed its token.
                foreach (var service in Package.Installed.Services)
                    ((Service)Activator.CreateInstance(Package.ResolveClass(service))).OnCreate();
            }
        }

        internal static void Finish(Activity activity) => Post(() =>
        {
            if (!stack.Remove(activity))
                return;
            activity.Pause();
            var top = Top;
            top?.Start();
            activity.Caller?.DeliverResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
            top?.Resume();
            activity.Stop();
            activity.Destroy();
        });

        internal static void MoveToBack()
        {
            Top?.Pause();
            Top?.Stop();
        }

        internal static void BringToFront()
        {
            Top?.Start();
            Top?.Resume();
        }

        /// <summary>Ends the app's process: its activities go without their callbacks.</summary>
        internal static void Kill()
        {
            stack.Clear();
            processStarted = false;
        }
    }
}
