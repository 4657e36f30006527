/*
 * Replaces the renderer for every ViewCell. Each time a cell view is built inside an Android
 * ListView, that list's tap selector and cache color hint are set to transparent, which hides the
 * highlight on tap.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Flow.Forms.Droid;
using Android.Graphics;

[assembly: ExportRenderer(typeof(ViewCell), typeof(DisableViewCellTapHighlightRenderer))]
namespace Flow.Forms.Droid
{
    public class DisableViewCellTapHighlightRenderer : ViewCellRenderer
    {
        protected override Android.Views.View GetCellCore(Cell item, Android.Views.View convertView, ViewGroup parent, Context context)
        {
            var view = base.GetCellCore(item, convertView, parent, context);

            var listView = parent as Android.Widget.ListView;

            if (listView != null)
            {
                listView.SetSelector(Android.Resource.Color.Transparent);
                listView.CacheColorHint = Android.Graphics.Color.Transparent;
            }

            return view;
        }
    }
}
