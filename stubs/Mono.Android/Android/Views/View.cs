// Stand-in for Android's views (Mono.Android): views that hold their state and draw nothing, and a
// layout inflater that builds a layout file's views with their ids.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    [Flags]
    public enum SoftInput
    {
        StateHidden = 2
    }

    public class View : Java.Lang.Object
    {
        IOnClickListener onClickListener;

        public View(Context context) => Context = context;

        public Context Context { get; }

        public int Id { get; set; }

        public ViewStates Visibility { get; set; }

        public void SetOnClickListener(IOnClickListener listener) => onClickListener = listener;

        public virtual T FindViewById<T>(int id) where T : View => Id == id ? (T)this : null;

        public interface IOnClickListener
        {
            void OnClick(View v);
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public void AddView(View child) => children.Add(child);

        public override T FindViewById<T>(int id) =>
            base.FindViewById<T>(id) ?? children.Select(child => child.FindViewById<T>(id)).FirstOrDefault(view => view != null);
    }

    public class Surface : Java.Lang.Object
    {
        public Surface(SurfaceTexture surfaceTexture)
        {
        }
    }

    internal static class LayoutInflater
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        /// <summary>Builds the views of a layout file: the element names are view classes, short ones
        /// those of Android.Widget; "@+id/name" ids come from the app's Resource designer.</summary>
        internal static View Inflate(Context context, string layoutFile) => Inflate(context, XDocument.Load(layoutFile).Root);

        static View Inflate(Context context, XElement element)
        {
            var name = element.Name.LocalName;
            var type = name.Contains('.') ? Package.ResolveClass(name) : typeof(View).Assembly.GetType("Android.Widget." + name, true);
            var view = (View)Activator.CreateInstance(type, context);
            var id = (string)element.Attribute(AndroidNs + "id");
            if (id != null)
                view.Id = Package.Installed.GetIdentifier(id.Substring(id.IndexOf('/') + 1), "id");
            foreach (var child in element.Elements())
                ((ViewGroup)view).AddView(Inflate(context, child));
            return view;
        }
    }
}
