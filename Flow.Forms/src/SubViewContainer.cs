using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Flow.Forms
{
    /// <summary>
    /// Works as a stack. The last entry in subViews is the current subview and is raised to the top
    /// when it is presented.
    /// </summary>
    public class SubViewContainer : AbsoluteLayout
    {
        /// <summary>
        /// Times are in milliseconds.
        /// </summary>
        private const int SubViewSlideTime = 350;
        private const int SubViewFadeTime = 1000;
        private const double SubViewShadowOpacity = 0.7;

        // UI dims
        private BoxView subViewSlideShadow = new BoxView() { BackgroundColor = Color.Black, IsVisible = false };

        // Public events
        public delegate void CurrentSubViewChangedEventHandler(BaseChatSubView subView);
        public event CurrentSubViewChangedEventHandler CurrentSubViewChanged;

        // Public properties
        public BaseChatSubView CurrentSubView
        {
            // Returns null when the stack is empty.
            get => subViews.Count > 0 ? subViews[subViews.Count - 1] : null;
        }

        // Private properties
        List<BaseChatSubView> subViews = new List<BaseChatSubView>(10);

        /// <summary>
        /// The shadow is added first, so it starts beneath every subview and covers the whole
        /// container.
        /// </summary>
        public SubViewContainer()
        {
            // Slide shadow
            Children.Add(subViewSlideShadow, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
        }

        // Dismiss CurrentSubView
        public async Task DismissCurrentSubView(SubViewTransition transition = SubViewTransition.Slide)
        {
            // Check if there is CurrentSubView
            if (CurrentSubView != null)
            {
                // Captured because CurrentSubView points elsewhere once this view is removed from
                // the list.
                var currentSubView = CurrentSubView;

                // Perform disappearing logic
                currentSubView.OnDisappearing();

                // Any transition value not handled below skips animation, and the view is removed
                // at once.
                switch (transition)
                {
                    case SubViewTransition.Fade:
                        await currentSubView.FadeTo(0, SubViewFadeTime, Easing.Linear);
                        break;
                    // The order matters: the shadow is raised first and then the subview, so the
                    // subview ends up above the shadow.
                    case SubViewTransition.Slide:
                        // Bring shadow to front
                        RaiseChild(subViewSlideShadow);
                        // Bring subview to very front
                        RaiseChild(currentSubView);

                        // Display shadow right away at opacity
                        subViewSlideShadow.Opacity = SubViewShadowOpacity;
                        // The shadow fade below is not awaited. It runs alongside the slide, which
                        // has the same duration.
                        subViewSlideShadow.IsVisible = true;

                        // Fade out shadow
                        subViewSlideShadow.FadeTo(0, SubViewSlideTime, Easing.CubicInOut);

                        // Prepare rectangle for right (off-screen)
                        var rect = new Rectangle(Width, currentSubView.Y, currentSubView.Width, currentSubView.Height);

                        // Start slide motion
                        await currentSubView.LayoutTo(rect, SubViewSlideTime, Easing.CubicInOut);

                        // There is a bug where the view will snap back sometimes. This is a hack to keep it off the screen
                        await Task.Delay(50);

                        // Remove shadow
                        subViewSlideShadow.IsVisible = false;
                        // After a Fade the view is removed while still at opacity 0.
                        // ParentContainer is not cleared on this path.
                        break;
                }

                // Remove from children
                Children.Remove(currentSubView);

                // Remove from subViews
                subViews.Remove(currentSubView);

                // Clear flag
                currentSubView.Displayed = false;

                // Perform removal logic
                currentSubView.OnRemoved();

                // See if there are more views underneath
                CurrentSubView?.OnAppearing();

                // Fire event
                CurrentSubViewChanged?.Invoke(CurrentSubView);
            }
        }

        // Dismiss all subviews, animating only the current one
        public async Task DismissAllSubViews(SubViewTransition transition = SubViewTransition.Slide)
        {
            // Check if there is CurrentSubView
            if (CurrentSubView != null)
            {
                // Kept out of the loop so it can be dismissed with animation.
                var currentSubView = CurrentSubView;

                // Dismiss all subviews
                foreach (var subView in subViews)
                {
                    // Skip current subview, so that it can be animated
                    if (subView != currentSubView)
                    {
                        // Remove from children
                        Children.Remove(subView);

                        // Clear flag
                        subView.Displayed = false;
                        // Views beneath the current one get ParentContainer cleared here, with
                        // OnRemoved called after it.
                        subView.ParentContainer = null;

                        // Perform removal logic
                        subView.OnRemoved();
                    }
                }

                // Leaves only the current view, so the dismissal below reveals nothing underneath.
                // CurrentSubViewChanged then fires with null.
                subViews.Clear();
                subViews.Add(currentSubView);

                // Dismiss current subview, triggers animation
                await DismissCurrentSubView(transition);
            }
        }

        // Present new subview
        public async Task PresentSubView(BaseChatSubView subView, Action<object> respondCallback, SubViewTransition transition = SubViewTransition.Slide)
        {
            // Hide current view if present
            CurrentSubView?.OnDisappearing();

            // Show off screen (for sliding transition)
            var rect = new Rectangle((transition == SubViewTransition.Slide) ? Width : 0, 0, 1, 1);

            // Add to children
            Children.Add(subView, rect, AbsoluteLayoutFlags.SizeProportional);

            // Connect callbacks/containers
            subView.RespondCallback = respondCallback;
            // This must be set before OnAppearing, which runs before the transition starts.
            subView.ParentContainer = this;

            // Add to subViews
            subViews.Add(subView);

            // Perform presentign logic
            subView.OnAppearing();

            // For Slide, the view starts at x = Width, just past the right edge, with proportional
            // size. For Fade, it starts in place.
            switch (transition)
            {
                case SubViewTransition.Fade:
                    // Starts fully transparent so the fade has something to show.
                    subView.Opacity = 0;
                    await subView.FadeTo(1, SubViewFadeTime, Easing.Linear);
                    break;
                // The shadow fades in without being awaited. It is raised before the subview so
                // the subview stays on top.
                case SubViewTransition.Slide:
                    // Prepare shadow
                    subViewSlideShadow.Opacity = 0;
                    subViewSlideShadow.IsVisible = true;

                    // Start shadow fade in
                    subViewSlideShadow.FadeTo(SubViewShadowOpacity, SubViewSlideTime, Easing.CubicInOut);

                    // Bring shadow to front
                    RaiseChild(subViewSlideShadow);
                    // Bring subview to very front
                    RaiseChild(subView);

                    // New target rectangle
                    var newRect = new Rectangle(0, subView.Y, subView.Width, subView.Height);

                    // Start slide motion
                    await subView.LayoutTo(newRect, SubViewSlideTime, Easing.CubicInOut);

                    // Set rectangle
                    SetLayoutBounds(subView, new Rectangle(0, 0, 1.0, 1.0));

                    // Remove shadow
                    subViewSlideShadow.IsVisible = false;
                    // The bounds are reset to proportional full size, so the view keeps following
                    // container resizes instead of the absolute rectangle set by LayoutTo. After
                    // this, Displayed is set, listeners are told, and the type name is reported to
                    // analytics.
                    break;
            }

            // Set flag
            subView.Displayed = true;

            // Broadcast
            CurrentSubViewChanged?.Invoke(subView);

            // Analytics
            App.AppManager.MixpanelManager.TrackViewShown(subView.GetType().Name);
        }

        // Util
        public void CleanUpSubViews()
        {
            // Only the top view gets OnDisappearing, while every view gets OnRemoved. The views
            // are left in Children.
            if (CurrentSubView != null)
            {
                // Dismiss current subview
                CurrentSubView.OnDisappearing();

                // Destroy
                foreach (var subView in subViews)
                {
                    subView.ParentContainer = null;
                    subView.OnRemoved();
                    subView.Displayed = false;
                }

                // Clear property
                subViews.Clear();
            }
        }

        // Show RampingChatSubView
        public async Task ShowRampingSubView(ValbeVel.HeadsetStimulationStatus status)
        {
            // Only if it is not displayed
            if (CurrentSubView == null || CurrentSubView.GetType() != typeof(RampingChatSubView) || ((RampingChatSubView)CurrentSubView).StimulationStatus != status)
            {
                // A ramping view is presented only when the top view is not one already showing
                // this status, so repeated calls with the same status do not stack duplicates.
                var rampingSubView = new RampingChatSubView() { StimulationStatus = status };
                // There is no respond callback, and the view fades in.
                await PresentSubView(rampingSubView, null, SubViewTransition.Fade);
            }
        }
    }
}
