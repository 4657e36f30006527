// Stand-in for Xamarin.Forms' Android platform: it shows the application's pages headlessly. The
// shown page (the top modal page, or the main page and the current pages of its containers) gets
// Appearing and Disappearing; its elements get the renderers that the loaded assemblies export,
// created with the activity and given their element as Android does (list rows through their
// cell renderer with an Android ListView as parent); a WebView loads its source over HTTP. It
// draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using FormsApplication = Xamarin.Forms.Application;

namespace Xamarin.Forms.Platform.Android
{
    public class Platform
    {
        static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();
        static readonly ConditionalWeakTable<Element, object> attached = new ConditionalWeakTable<Element, object>();

        readonly Context context;
        readonly FormsApplication application;
        List<Page> shown = new List<Page>();
        bool refreshPosted;

        internal Platform(Context context, FormsApplication application)
        {
            this.context = context;
            this.application = application;
            application.PropertyChanged += (sender, e) => Invalidate();
            application.DescendantAdded += (sender, e) => Invalidate();
            application.DescendantRemoved += (sender, e) => Invalidate();
            application.ModalPushed += (sender, e) => Invalidate();
            application.ModalPopped += (sender, e) => Invalidate();
            Invalidate();
        }

        public static IVisualElementRenderer GetRenderer(VisualElement element) => renderers.TryGetValue(element, out var renderer) ? renderer : null;

        internal bool SendBackButtonPressed() => TopPage?.SendBackButtonPressed() ?? false;

        Page TopPage => application.NavigationProxy.ModalStack.LastOrDefault() ?? application.MainPage;

        void Invalidate()
        {
            if (refreshPosted)
                return;
            refreshPosted = true;
            new Handler(Looper.MainLooper).Post(() =>
            {
                refreshPosted = false;
                Refresh();
            });
        }

        void Refresh()
        {
            var visible = new List<Page>();
            AddShown(TopPage, visible);
            foreach (var page in visible)
                Render(page);
            foreach (var page in shown.Except(visible).Reverse())
                page.SendDisappearing();
            foreach (var page in visible.Except(shown))
                page.SendAppearing();
            shown = visible;
        }

        static void AddShown(Page page, List<Page> visible)
        {
            if (page == null)
                return;
            visible.Add(page);
            if (page is FlyoutPage flyoutPage)
            {
                AddShown(flyoutPage.Flyout, visible);
                AddShown(flyoutPage.Detail, visible);
            }
            else if (page is IPageContainer<Page> container)
                AddShown(container.CurrentPage, visible);
        }

        /// <summary>Gives the element and its descendants, down to the next pages, their renderers.</summary>
        void Render(Element element)
        {
            if (element is VisualElement visual && !renderers.TryGetValue(visual, out _))
            {
                var rendererType = Registrar.Registered.GetHandlerTypeForObject(visual);
                IVisualElementRenderer renderer = null;
                if (rendererType != null && typeof(IVisualElementRenderer).IsAssignableFrom(rendererType))
                    renderer = (IVisualElementRenderer)Activator.CreateInstance(rendererType, context);
                // An element with no exported renderer is stored with a null renderer and still
                // marked as platform-enabled, so GetRenderer returns null for it; Xamarin.Forms on
                // Android gives such an element a default renderer instead.
                renderers.Add(visual, renderer);
                renderer?.SetElement(visual);
                visual.IsPlatformEnabled = true;
            }
            if (element is WebView webView && !attached.TryGetValue(webView, out _))
                attached.Add(webView, new WebViewClient(webView));
            if (element is ListView listView)
                RenderRows(listView);
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                if (!(child is Page))
                    Render(child);
            }
        }

        void RenderRows(ListView listView)
        {
            var items = ((ITemplatedItemsView<Cell>)listView).TemplatedItems;
            if (!attached.TryGetValue(listView, out var nativeList))
            {
                nativeList = new global::Android.Widget.ListView(context);
                attached.Add(listView, nativeList);
                items.CollectionChanged += (sender, e) => Invalidate();
                items.GroupedCollectionChanged += (sender, e) => Invalidate();
            }
            var cells = listView.IsGroupingEnabled
                ? Enumerable.Range(0, items.Count).SelectMany(i => new[] { items.GetGroup(i).HeaderContent }.Concat(items.GetGroup(i)))
                : items;
            foreach (var cell in cells.ToList())
            {
                if (cell != null && !attached.TryGetValue(cell, out _))
                {
                    var renderer = Registrar.Registered.GetHandlerForObject<CellRenderer>(cell);
                    attached.Add(cell, renderer?.GetCell(cell, null, (global::Android.Widget.ListView)nativeList, context));
                }
                if (cell is ViewCell viewCell && viewCell.View != null)
                    Render(viewCell.View);
            }
        }

        /// <summary>Loads a WebView's source over HTTP and answers its scripts from the page.</summary>
        sealed class WebViewClient : IWebViewDelegate
        {
            static readonly HttpClient http = new HttpClient();
            static readonly JsonSerializerOptions json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

            readonly WebView webView;
            string title;

            internal WebViewClient(WebView webView)
            {
                this.webView = webView;
                webView.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == WebView.SourceProperty.PropertyName)
                        webView.Source?.Load(this);
                };
                webView.EvaluateJavaScriptRequested += Evaluate;
                webView.Source?.Load(this);
            }

            /// <summary>
            /// The fetched page is only searched for its title and none of its scripts run, unlike
            /// in Android's WebView.
            /// </summary>
            public async void LoadUrl(string url)
            {
                var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, webView.Source, url);
                webView.SendNavigating(navigating);
                if (navigating.Cancel)
                    return;
                var result = WebNavigationResult.Success;
                try
                {
                    Show(await http.GetStringAsync(url));
                }
                catch (HttpRequestException)
                {
                    title = null;
                    result = WebNavigationResult.Failure;
                }
                webView.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, webView.Source, url, result));
            }

            public void LoadHtml(string html, string baseUrl)
            {
                Show(html);
                webView.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, webView.Source, baseUrl, WebNavigationResult.Success));
            }

            void Show(string html)
            {
                var match = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                title = match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : "";
            }

            /// <summary>Answers as Android's WebView does, with the script's value as JSON; only
            /// "document.title" is evaluated.</summary>
            Task<string> Evaluate(string script) =>
                Task.FromResult(script == "document.title" && title != null ? JsonSerializer.Serialize(title, json) : "null");
        }
    }
}
