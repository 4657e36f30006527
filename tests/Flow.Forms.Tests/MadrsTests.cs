/*
 * Checks the mood questionnaire inside a chat session. Its single option starts nine question
 * views, shown one at a time in the session's sub-view container. Each question is scored by
 * tapping an answer label for even scores or a check box for odd ones, and Back is tried once.
 * After the last question, the results message in the chat list carries the scores and a chart of
 * their total.
 */
using System.Linq;
using System.Threading.Tasks;
using Instrumentation = Android.App.Instrumentation;
using Flow.Forms.Views;
using Flow.Forms.Views.ChatSubViews.Madrs;
using OxyPlot.Series;
using ValbeVel;
using Xamarin.Forms;
using Xunit;
using static Flow.Forms.Tests.Phone;

namespace Flow.Forms.Tests
{
    public class MadrsTests
    {
        [Fact]
        public async Task MoodQuestionsAreAnsweredOneByOneAndTheirScoresPlotted()
        {
            await SignIn("mood@example.org", finishedSessions: 1);

            // The next session (your mood), Start, and the option that starts the questions.
            var chat = OpenSession(2);
            SingleOptionChatInputView input = null;
            // The input sought is the last single-option view whose message starts the madrs
            // activity; it offers exactly one option.
            Phone.Until(() => (input = InputViews(chat).OfType<SingleOptionChatInputView>().LastOrDefault(v => v.Message.ActivityType == "madrs")) != null);
            Tap(Options(input).Single());

            // Each question: its title, text and answers; a score chosen by its box or by an
            // answer's text enables Next; on the second question Back goes back to the first.
            var subViews = SubViews(chat);
            // Only even scores have answer labels (Answer0, 2, 4, 6), so odd scores go through
            // their check boxes. The nine scores add up to 30, the value plotted at the end.
            int[] scores = { 0, 1, 2, 3, 4, 5, 6, 3, 6 };
            for (int q = 0; q < 9; q++)
            {
                MadrsChatSubView view = null;
                // The container swaps views between questions, so the wait needs both a displayed
                // view and the question's own number.
                Phone.Until(() => (view = subViews.CurrentSubView as MadrsChatSubView) != null && view.Displayed && view.FindByName<Label>("QuestionNumberLabel").Text == $"{q + 1} / 9");
                if (q == 0)
                    Assert.Equal(new[] { "Sadness", "How sad have you felt?", "Not at all", "A little", "Quite a lot", "Nearly all the time" },
                        new[] { "TitleLabel", "InformationText", "Answer0", "Answer2", "Answer4", "Answer6" }.Select(n => view.FindByName<Label>(n).Text));
                var next = view.FindByName<LargeButton>("NextButton");
                Assert.False(next.IsEnabled);
                if (scores[q] % 2 == 0)
                    Tap(view.FindByName<Label>("Answer" + scores[q]));
                else
                    Tap(view.FindByName<CheckBox>("CheckBox" + scores[q]).Button);
                Assert.True(next.IsEnabled);
                Tap(next);
                // On the second question, Next shows the third view and Back returns to this same
                // view object, where Next is tapped again without choosing a score again.
                if (q == 1)
                {
                    Phone.Until(() => subViews.CurrentSubView != view && subViews.CurrentSubView.Displayed);
                    Tap(subViews.CurrentSubView.FindByName<LargeButton>("BackButton"));
                    Phone.Until(() => subViews.CurrentSubView == view);
                    Tap(next);
                }
            }

            // The scores are sent; the results message that follows plots their total.
            var rows = ((ITemplatedItemsView<Cell>)chat.FindByName<ListView>("ChatListView")).TemplatedItems;
            MadrsResultGraphViewCell graph = null;
            Phone.Until(() => (graph = rows.OfType<MadrsResultGraphViewCell>().FirstOrDefault()) != null);
            var result = ((MadrsFeedbackActivityState)((ChatMadrsResultsMessageViewModel)graph.BindingContext).Message.ActivityState).MadrsResults.Single();
            Assert.Equal(scores, result.Scores);
            var line = (LineSeries)graph.FindByName<OxyPlot.Xamarin.Forms.PlotView>("ChartView").Model.Series.Single();
            // The chart holds a single point, at x 0, with the total 30.
            Assert.Equal(new[] { new OxyPlot.DataPoint(0, 30) }, line.Points);
        }
    }
}
