// Stand-in for OxyPlot.Xamarin.Forms: a PlotView that holds an OxyPlot.Core PlotModel and has
// OxyPlot update it (axes and series worked out) when it is set; it draws nothing.
using Xamarin.Forms;

namespace OxyPlot.Xamarin.Forms
{
    public class PlotView : View
    {
        public static readonly BindableProperty ModelProperty = BindableProperty.Create(nameof(Model), typeof(PlotModel), typeof(PlotView),
            propertyChanged: (view, oldModel, newModel) => ((IPlotModel)newModel)?.Update(true));

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }
    }
}
