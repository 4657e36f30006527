/*
 * Shows one questionnaire question per view, with its title, text, four response labels and seven
 * numbered check boxes valued 0 to 6, at most one of which stays checked. Tapping a response label
 * toggles the check box at twice its index. Next stores the checked value in this question's slot
 * of the shared result. On the last question it responds with the whole result; otherwise it
 * presents a new view for the next index with the same questions and result.
 */
using System;
using System.Collections.Generic;
using ValbeVel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms.Views.ChatSubViews.Madrs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MadrsChatSubView : BaseChatSubView
    {
        private const int AnswersNumber = 4;
        /// <summary>
        /// This is the highest check box value; the loops use &lt;=, so seven boxes, CheckBox0 to
        /// CheckBox6, are set up.
        /// </summary>
        private const int AnswerValuesNumber = 6;

        private int QuestionNumber { get; }
        private IList<MadrsQuestionTextModel> Questions { get; }
        private int CheckValue { get; set; }

        private MadrsResultModel Result { get; }

        public MadrsChatSubView(IList<MadrsQuestionTextModel> questions, MadrsResultModel result, int? questionNumber)
        {
            InitializeComponent();

            Questions = questions;
            // A null question number becomes 0, the first question.
            QuestionNumber = questionNumber.GetValueOrDefault();
            Result = result;

            SetupQuestion();
        }

        private void SetupQuestion()
        {
            NextButton.IsEnabled = false;
            InformationText.Text = Questions[QuestionNumber].Text;
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += OnTapGestureRecognizerTapped;

            for (var i = 0; i < AnswersNumber; i++)
            {
                // The labels are Answer0, Answer2, Answer4 and Answer6. ClassId keeps the response
                // index i so the tap handler can map back to a check box.
                var label = (Label) FindByName("Answer" + (i * 2));
                label.Text = Questions[QuestionNumber].Responses[i].Text;
                label.GestureRecognizers.Clear();
                label.GestureRecognizers.Add(tapGestureRecognizer);
                label.ClassId = i.ToString();
            }

            for (var i = 0; i <= AnswerValuesNumber; i++)
            {
                var checkBox = (CheckBox) FindByName("CheckBox" + i);
                checkBox.Value = i;
                checkBox.Button.Text = i.ToString();
                checkBox.Button.Clicked += HandleIsCheckedChanged;
                checkBox.IsChecked = false;
            }

            TitleLabel.Text = Questions[QuestionNumber].Title;
            // The denominator is fixed text, so index 2 shows "3 / 9".
            QuestionNumberLabel.Text = (QuestionNumber + 1) + " / 9";


            NextButton.Text = QuestionNumber == Questions.Count - 1 ? ValbeVel.Localization.Lang.MadrsChatSubView_NextButton_Finish : ValbeVel.Localization.Lang.MadrsChatSubView_NextButtonClicked_Next;
        }

        private async void NextButtonClicked(object sender, EventArgs e)
        {
            // CheckValue holds the value of the most recently checked box; Next is only enabled
            // while some box is checked.
            Result.Scores[QuestionNumber] = CheckValue;

            //If its the last question
            if (QuestionNumber == Questions.Count - 1)
                await Respond(Result);
            else
            {
                var view = new MadrsChatSubView(Questions, Result, QuestionNumber + 1);
                await PresentSubView(view);
            }
        }

        private async void BackButtonClicked(object sender, EventArgs e) => await Dismiss(SubViewTransition.Slide);

        private void HandleIsCheckedChanged(object sender, EventArgs e)
        {
            // The Clicked event comes from the check box's inner Button, so its Parent is taken as
            // the CheckBox.
            var checkBox = (CheckBox) ((View) sender).Parent;
            ValidateUserInput(checkBox);
        }

        private void OnTapGestureRecognizerTapped(object sender, EventArgs args)
        {
            var tappedLabel = (Label) sender;
            // For example, ClassId "3" selects CheckBox6.
            var answerIndex = Convert.ToInt16(tappedLabel.ClassId) * 2;
            var checkBox = (CheckBox) FindByName($"CheckBox{answerIndex}");
            checkBox.IsChecked = !checkBox.IsChecked;
            ValidateUserInput(checkBox);
        }

        private void ValidateUserInput(CheckBox clickedCheckBox)
        {
            // Unchecking a box leaves CheckValue unchanged, but Next is then disabled below if no
            // box remains checked.
            if (clickedCheckBox.IsChecked)
            {
                for (var i = 0; i <= AnswerValuesNumber; i++)
                {
                    var checkBox = (CheckBox) FindByName($"CheckBox{i}");
                    if (checkBox != clickedCheckBox)
                        checkBox.IsChecked = false;
                }

                CheckValue = clickedCheckBox.Value;
            }

            NextButton.IsEnabled = false;
            for (var i = 0; i <= AnswerValuesNumber; i++)
            {
                if (!((CheckBox) FindByName($"CheckBox{i}")).IsChecked) continue;
                NextButton.IsEnabled = true;
                return;
            }
        }
    }
}
