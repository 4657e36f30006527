/*
 * Shows a XAML-compiled placeholder chat sub view that dismisses itself with a slide transition
 * when its close button is clicked.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class NotImplementedChatSubView : BaseChatSubView
	{
		public NotImplementedChatSubView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Async void suits an event handler, so any exception from Dismiss is not returned to the
		/// caller.
		/// </summary>
		async void CloseButton_Clicked(object sender, EventArgs e)
		{
			await Dismiss(SubViewTransition.Slide);
		}
	}
}
