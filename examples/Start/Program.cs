// Starts the app as the phone does, and no more: points the app at the treatment server named on
// the command line, launches the app's launcher activity (MainActivity) on the Android stand-in,
// prints the page the app shows (its type and its visible texts) and keeps the app running until
// stopped (Ctrl+C).
// Usage: dotnet run --project examples/Start -- --api http://127.0.0.1:5080/
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xamarin.Forms;

var api = args.SkipWhile(arg => arg != "--api").Skip(1).FirstOrDefault();
if (api == null)
{
    Console.Error.WriteLine("Usage: Start --api <treatment server URL, e.g. http://127.0.0.1:5080/>");
    return 2;
}
Flow.Forms.Config.MainApiUrl = api.EndsWith("/") ? api : api + "/";

Android.App.Instrumentation.LaunchApp();
Android.App.Instrumentation.RunOnMainSync(() =>
{
    var page = Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() ?? Application.Current.MainPage;
    while (page is IPageContainer<Page> container)
        page = container.CurrentPage;
    Console.WriteLine("Shown: " + page.GetType().FullName);
    foreach (var text in Texts(page))
        Console.WriteLine("  " + text);
});

var stopped = new ManualResetEventSlim();
Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    stopped.Set();
};
stopped.Wait();
return 0;

static IEnumerable<string> Texts(Element element)
{
    if (element is VisualElement visual && !visual.IsVisible)
        yield break;
    var text = (element as Label)?.Text ?? (element as Button)?.Text;
    if (!string.IsNullOrWhiteSpace(text))
        yield return text;
    foreach (var child in ((IElementController)element).LogicalChildren)
        foreach (var childText in Texts(child))
            yield return childText;
}
