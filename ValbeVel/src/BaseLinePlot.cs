/*
 * Builds an OxyPlot line-chart model with a bottom X axis and a left Y axis, both starting at 0
 * with pan and zoom turned off and fonts taken from Theme. The constructor builds the model and
 * axes first. Callers then add LineSeries through AddSeries and call Refresh after changing data
 * so the view redraws.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace ValbeVel
{
    public class BaseLinePlot
    {
        public PlotModel PlotModel { get; private set; }

        public LinearAxis XAxis { get; private set; }

        public LinearAxis YAxis { get; private set; }

        /// <summary>
        /// InitPlot runs here, so PlotModel, XAxis and YAxis are non-null as soon as the object
        /// exists, and callers can set axis titles or limits on them directly.
        /// </summary>
        public BaseLinePlot()
        {
			InitPlot();
        }

		private void InitPlot()
		{
            // The chart title uses the toolbar size from Theme (18) rather than the axes' fixed
            // size of 12.
            PlotModel = new PlotModel()
            {
                Title = "LinePlot",
                TitleFont = Theme.DefaultFont,
                TitleFontSize = Theme.ToolbarFontSize,
                PlotAreaBorderColor = OxyColors.Transparent,
            };


            // Set up the axis
            XAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                AxislineStyle = LineStyle.Solid,
                AxislineColor = OxyColors.Gray,
                TicklineColor = OxyColors.LightGray,
                MinorTickSize = 0,
                Minimum = 0,
                IsPanEnabled = false,
				IsZoomEnabled = false,
                Font = Theme.DefaultFont,
                FontSize = 12,
                TitleFont = Theme.DefaultFont,
                TitleFontSize = 12,
            };

            PlotModel.Axes.Add(XAxis);

            // Unlike the X axis, which sets MinorTickSize to 0 and so draws no minor ticks, the Y
            // axis draws major ticks of size 10 and minor ticks of size 5.
            YAxis = new LinearAxis
            {
                AxislineStyle = LineStyle.Solid,
                AxislineColor = OxyColors.Gray,
                Position = AxisPosition.Left,
				Minimum = 0,
				TicklineColor = OxyColors.LightGray,
				MajorTickSize = 10,
				MinorTickSize = 5,
				IsPanEnabled = false,
				IsZoomEnabled = false,
                Font = Theme.DefaultFont,
                FontSize = 12,
                TitleFont = Theme.DefaultFont,
                TitleFontSize = 12,
            };

            PlotModel.Axes.Add(YAxis);
        }

		public void AddSeries(LineSeries series)
		{
			// An added series is not drawn until Refresh (or another invalidation) runs.
			PlotModel.Series.Add(series);
		}

		public void Refresh()
		{
			// Passing true makes OxyPlot re-read the series data as well as repaint, so point
			// changes made on an already added series show up.
			PlotModel.InvalidatePlot(true);
		}
    }
}
