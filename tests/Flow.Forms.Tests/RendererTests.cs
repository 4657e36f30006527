/*
 * Checks two things the Android renderers do to the app's views: a LargeButton's inner button
 * keeps the case of its text, and an overview row built by the cell renderer the platform
 * registers leaves its native list with a transparent selector.
 */
using System.Linq;
using System.Threading.Tasks;
using Flow.Forms.Droid;
using Instrumentation = Android.App.Instrumentation;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static Flow.Forms.Tests.Phone;

namespace Flow.Forms.Tests
{
    public class RendererTests
    {
        [Fact]
        public void ButtonTextKeepsItsCase()
        {
            Phone.Launch();
            var button = Find<LargeButton>("LoginButton").FindByName<Button>("InnerButton");

            // Renderers are read on the main thread; the cast also asserts that the inner button
            // is drawn by LargeButtonRenderer.
            var renderer = (LargeButtonRenderer)Instrumentation.RunOnMainSync(() => Platform.GetRenderer(button));
            Assert.Equal((button.Text, false), (renderer.Control.Text, renderer.Control.IsAllCaps));
        }

        [Fact]
        public async Task ListRowsGetNoTapHighlight()
        {
            await SignIn("rows@example.org");
            var list = OverviewList();
            Cell row = null;
            var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            // Rows fill in once the overview loads, so the wait polls until group 0 has a cell and
            // keeps it in row.
            Phone.Until(() => (row = rows.Count > 0 ? rows.GetGroup(0).FirstOrDefault() : null) != null);

            // As the platform makes a row of the shown list.
            var nativeList = new Android.Widget.ListView(MainActivity.Instance);
            Instrumentation.RunOnMainSync(() => Registrar.Registered.GetHandlerForObject<CellRenderer>(row).GetCell(row, null, nativeList, MainActivity.Instance));
            Assert.Equal(Android.Resource.Color.Transparent, nativeList.Selector);
        }
    }
}
