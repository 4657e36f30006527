/*
 * Shows the panel at the end of a chat session. The constructor flag decides whether the continue
 * button is visible and which finished message appears. Close asks the chat page currently shown
 * to end the session. Continue tells the current session to resume the dialogue.
 */
using System;
using ValbeVel;
using ValbeVel.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FinishedSessionChatSubView : BaseChatSubView
    {
        public FinishedSessionChatSubView(bool possibleToContinueDialog)
        {
            InitializeComponent();

            // Switches off the native back button while this panel is shown.
            AllowNativeBackButton = false;

            ContinueButton.IsVisible = possibleToContinueDialog;

            if (possibleToContinueDialog)
                MessageLabel.Text = Lang.FinishedScreen_stimulation_finished_message;
            else
                MessageLabel.Text = Lang.FinishedScreen_session_finished;
        }

        async void CloseSessionButton_Clicked(object sender, EventArgs e)
        {
            // Assumes the main page is a PageController whose current page is a ChatSessionPage.
            // If it is not, the casts throw InvalidCastException.
            await ((ChatSessionPage)((PageController)Application.Current.MainPage).CurrentPage).CloseSession();
        }

        void ContinueButton_Clicked(object sender, EventArgs e)
        {
            App.AppManager.SessionManager.CurrentSession.ContinueDialogue();
        }
    }
}
