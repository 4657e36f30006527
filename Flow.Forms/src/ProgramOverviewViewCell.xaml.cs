/*
 * List cell that sets its background and status icon images from a ProgramOverviewSessionViewModel
 * whenever its binding context changes, leaving both empty for any other context.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProgramOverviewViewCell : ViewCell
    {
        public ProgramOverviewViewCell()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            // Both images are cleared first, so a null or different context never keeps the
            // previous item's images.
            BackgroundCachedImageView.Source = null;
            StatusIconImageView.Source = null;

            var vm = BindingContext as ValbeVel.ProgramOverviewSessionViewModel;

            if (vm == null)
            {
                base.OnBindingContextChanged();
                return;
            }

            BackgroundCachedImageView.Source = vm.SmallBackgroundFileName;
            StatusIconImageView.Source = vm.StatusIconFileName;

            base.OnBindingContextChanged();
        }
    }
}
