/*
 * Plots the scores held by a ChatMadrsResultsMessageViewModel as a smoothed line chart inside a
 * chat cell. When the binding context changes, the ViewModel setter pulls the result list from the
 * message's MadrsFeedbackActivityState, and SetupChart then builds a fresh plot model from that
 * list. The order matters, because SetupChart reads MadrsResults, which only the setter fills.
 */
using System.Collections.Generic;
using ValbeVel;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Xamarin.Forms;

namespace Flow.Forms.Views
{
	public partial class MadrsResultGraphViewCell : ViewCell
	{
		ChatMadrsResultsMessageViewModel viewModel = null;
		BaseLinePlot LinePlot { get; set; }
		OxyPlot.Series.LineSeries DataSeries { get; set; }
		OxyPlot.Xamarin.Forms.PlotView ResultPlotView { get; set; }
		IList<MadrsResultModel> MadrsResults { get; set; }
		ChatViewModel ViewModel {
			set {
				viewModel = (ChatMadrsResultsMessageViewModel)value;
				// If the activity state is of another type, MadrsResults keeps whatever value it
				// already had.
				if (viewModel.Message.ActivityState is MadrsFeedbackActivityState activityState) {
					MadrsResults = activityState.MadrsResults;
				}
			}
		}

		public MadrsResultGraphViewCell()
		{
			InitializeComponent();

			Frame.Padding = ChatBubbleViewContainer.BubblePadding;
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			if (BindingContext is ChatMadrsResultsMessageViewModel vm)
			{
				ViewModel = vm;
				SetupChart();
			}
		}

		/// <summary>
		/// Each call builds a new plot and series, so rebinding replaces the chart rather than
		/// appending points to it.
		/// </summary>
		void SetupChart () {
			LinePlot = new BaseLinePlot ();

			OxyColor lineColor = OxyColor.Parse ("#FF" + Theme.FlowBlueColor);
			OxyColor markerFill = OxyColor.Parse ("#FF" + Theme.FlowYellowLightColor);

			DataSeries = new LineSeries {
				MarkerType = MarkerType.Circle,
				MarkerSize = 5,
				MarkerStroke = OxyColors.White,
				MarkerFill = markerFill,
				Color = lineColor,
				InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline,
			};

			// The x value is the result's position in the list. Three results give points at x =
			// 0, 1 and 2.
			for (int i = 0; i < MadrsResults.Count; i++)
			{
				DataSeries.Points.Add (new DataPoint (i, MadrsResults [i].TotalScore));
			}

			// The wider left margin, in the left, top, right, bottom order, leaves room for the
			// y-axis labels and the "Score" title.
			LinePlot.PlotModel.PlotMargins = new OxyThickness (40, 10, 5, 10);
			LinePlot.PlotModel.Series.Add (DataSeries);
			LinePlot.PlotModel.Title = null;
			LinePlot.XAxis.Title = "";
			LinePlot.YAxis.Title = "Score";

			LinePlot.XAxis.MinorTickSize = 1;
			// With three results the axis runs up to 4, which leaves space to the right of the
			// last point at x = 2.
			LinePlot.XAxis.Maximum = MadrsResults.Count + 1;
			LinePlot.XAxis.MajorTickSize = 5;

			LinePlot.YAxis.MinorTickSize = 1;
			LinePlot.YAxis.MajorTickSize = 5;

			LinePlot.YAxis.Minimum = 0;
			// The score axis is fixed at 0 to 60 whatever the data holds.
			LinePlot.YAxis.Maximum = 60;

			LinePlot.XAxis.Minimum = 0;
			// An alpha of 0 makes the x-axis labels invisible while keeping the axis and its
			// ticks.
			LinePlot.XAxis.TextColor = OxyColor.FromArgb (0, 255, 255, 255);

			ResultPlotView = new OxyPlot.Xamarin.Forms.PlotView {
				Model = LinePlot.PlotModel, 
			};

			// The chart is shown by ChartView from the XAML.
			ChartView.Model = LinePlot.PlotModel;


		}
	}
}
