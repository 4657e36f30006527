/*
 * Base class for chat subviews that a SubViewContainer presents and stacks. Whoever presents a
 * subview assigns its container and response callback. Respond passes a value to that callback and
 * then clears the whole stack. The Dismiss methods act only when this view is the container's
 * current subview, so calls from views lower in the stack do nothing.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Flow.Forms
{
    public abstract class BaseChatSubView : ContentView
    {
        public bool Displayed { get; set; }
        public bool AllowNativeBackButton { get; set; } = true;

        public Action<object> RespondCallback { get; set; }
        public SubViewContainer ParentContainer { get; set; }

        public bool ShowToolbarBackButton { get; set; }

        public virtual void OnAppearing()
        {
        }

        public virtual void OnDisappearing()
        {
        }

        public virtual void OnRemoved()
        {
        }

        /// <summary>
        /// RespondCallback must be set before this is called. The callback runs before any
        /// dismissal begins.
        /// </summary>
        protected async Task Respond(object responseValue = null)
        {
            RespondCallback(responseValue);
            await DismissAll();
        }

        protected async Task PresentSubView(BaseChatSubView subView)
        {
            // The child subview gets this view's callback, so its answer goes to the same
            // receiver.
            await ParentContainer.PresentSubView(subView, RespondCallback);
        }

        protected async Task Dismiss(SubViewTransition transition = SubViewTransition.Slide)
        {
            if (ParentContainer.CurrentSubView == this)
                await ParentContainer.DismissCurrentSubView(transition);
        }

        protected async Task DismissAll(SubViewTransition transition = SubViewTransition.Slide)
        {
            if (ParentContainer.CurrentSubView == this)
                await ParentContainer.DismissAllSubViews(transition);
        }
    }
}
