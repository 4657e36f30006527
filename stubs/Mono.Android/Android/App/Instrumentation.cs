// Stand-in for Android's Instrumentation: how a run or a test drives the phone as a person would
// (launch the app, press back, leave the app and come back) and reads what the phone recorded
// (intents handed to other apps, dialogs shown and their answers, the camera that previews).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;

namespace Android.App
{
    public static class Instrumentation
    {
        static readonly List<ShownDialog> dialogs = new List<ShownDialog>();

        /// <summary>Picks the answer of a dialog: the text of a button, or a prompt's text. Unset, a
        /// dialog is answered with its cancel button, or its first button where it has none.</summary>
        public static Func<ShownDialog, string> DialogAnswer { get; set; }

        public static IReadOnlyList<ShownDialog> Dialogs
        {
            get { lock (dialogs) return dialogs.ToList(); }
        }

        /// <summary>The implicit intents (view intents) that the app handed to other apps.</summary>
        public static IReadOnlyList<Intent> HandedOnIntents
        {
            get { lock (ActivityManager.HandedOn) return ActivityManager.HandedOn.ToList(); }
        }

        /// <summary>The id of the camera whose preview runs, or null.</summary>
        public static string PreviewingCameraId => Android.Hardware.Camera2.CameraManager.Instance.PreviewingCameraId;

        public static Activity CurrentActivity => RunOnMainSync(() => ActivityManager.Top);

        /// <summary>Starts the app's launcher activity as the home screen does, and waits until the
        /// main thread is idle.</summary>
        public static Activity LaunchApp()
        {
            var intent = Application.Context.PackageManager.GetLaunchIntentForPackage(Application.Context.PackageName);
            RunOnMainSync(() => ActivityManager.Start(null, intent, -1));
            WaitForIdleSync();
            return CurrentActivity;
        }

        public static void PressBack() => RunOnMainSync(() => ActivityManager.Top?.OnBackPressed());

        /// <summary>The home button: the app goes to the background.</summary>
        public static void PressHome() => RunOnMainSync(ActivityManager.MoveToBack);

        /// <summary>The app is brought back from the background.</summary>
        public static void ReturnToApp() => RunOnMainSync(ActivityManager.BringToFront);

        /// <summary>Kills the app's process, as the system does to an app in the background.</summary>
        public static void ForceStop() => RunOnMainSync(ActivityManager.Kill);

        public static void RunOnMainSync(Action action) => RunOnMainSync<object>(() =>
        {
            action();
            return null;
        });

        public static T RunOnMainSync<T>(Func<T> function)
        {
            if (Looper.MyLooper() == Looper.MainLooper)
                return function();
            T result = default;
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                new Handler(Looper.MainLooper).Post(() =>
                {
                    try
                    {
                        result = function();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            error?.Throw();
            return result;
        }

        /// <summary>Waits until the main thread has no more work queued.</summary>
        public static void WaitForIdleSync()
        {
            while (!RunOnMainSync(() => Looper.MainLooper.IsIdle))
            {
            }
        }

        /// <summary>Shows a dialog: it is recorded and answered on the main thread.</summary>
        public static Task<string> ShowDialog(ShownDialog dialog)
        {
            lock (dialogs)
                dialogs.Add(dialog);
            var answered = new TaskCompletionSource<string>();
            new Handler(Looper.MainLooper).Post(() =>
            {
                dialog.Answer = DialogAnswer?.Invoke(dialog) ?? dialog.Cancel ?? dialog.Buttons.FirstOrDefault();
                answered.SetResult(dialog.Answer);
            });
            return answered.Task;
        }
    }

    /// <summary>A dialog as the phone showed it, and the answer it got.</summary>
    public class ShownDialog
    {
        public ShownDialog(string title, string message, string cancel, params string[] buttons)
        {
            Title = title;
            Message = message;
            Cancel = cancel;
            Buttons = buttons.Where(button => button != null).ToArray();
        }

        public string Title { get; }

        public string Message { get; }

        public string Cancel { get; }

        /// <summary>The buttons other than cancel.</summary>
        public string[] Buttons { get; }

        public string Answer { get; internal set; }
    }
}
