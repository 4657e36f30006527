// Stand-in for Android's widgets (Mono.Android): the ones the app looks up, creates or changes.
// They hold their state and draw nothing.
using System;
using Android.App;
using Android.Content;
using Android.Views;

namespace Android.Widget
{
    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public class ListView : ViewGroup
    {
        public ListView(Context context) : base(context)
        {
        }

        /// <summary>The drawable shown behind a touched row.</summary>
        public int Selector { get; private set; }

        public Android.Graphics.Color CacheColorHint { get; set; }

        public void SetSelector(int resID) => Selector = resID;
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }

        public bool IsAllCaps { get; private set; }

        public void SetAllCaps(bool allCaps) => IsAllCaps = allCaps;
    }

    public class Button : TextView
    {
        /// <summary>The phone's theme shows button text in capitals.</summary>
        public Button(Context context) : base(context) => SetAllCaps(true);
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        /// <summary>Shows a drawable of the app; an id that it lacks throws, as on Android.</summary>
        public void SetImageResource(int resId) => Package.Installed.FileOf(resId, "drawable");
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }
    }

    public class SeekBar : View
    {
        IOnSeekBarChangeListener listener;

        public SeekBar(Context context) : base(context)
        {
        }

        /// <summary>0 to 100.</summary>
        public int Progress { get; private set; }

        public void SetOnSeekBarChangeListener(IOnSeekBarChangeListener l) => listener = l;

        public void SetProgress(int progress, bool animate)
        {
            Progress = Math.Clamp(progress, 0, 100);
            listener?.OnProgressChanged(this, Progress, false);
        }

        public interface IOnSeekBarChangeListener
        {
            void OnProgressChanged(SeekBar seekBar, int progress, bool fromUser);

            void OnStartTrackingTouch(SeekBar seekBar);

            void OnStopTrackingTouch(SeekBar seekBar);
        }
    }
}
