/*
 * A date and time input for a scheduling message. When a message is set, its activity state's
 * minimum, maximum and recommended datetimes set the pickers' bounds and starting values. The
 * confirm button joins the picked date and time into UTC. It then either reports the value through
 * NotifyOptionSelected or, if the value is not in the future, shows an alert and lets the user try
 * again.
 */
using ValbeVel;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Multilingual;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DateTimeChatInputView : BaseChatInputView
    {
        public override bool IsInputEnabled { 
            get => DatePicker.IsEnabled;
            set
            {
                DatePicker.IsEnabled = value;
                TimePicker.IsEnabled = value;
                ConfirmButton.IsEnabled = value;
            }
        }

        public DateTimeChatInputView()
        {
            InitializeComponent();
            // Keeps past days unselectable until a message's MinDatetime replaces this bound.
            DatePicker.MinimumDate = DateTime.Now;
        }

        public override void OnMessageSet()
        {
            NeededHeight = 50;

            // This is an explicit cast, so an activity state of another type throws here. A null
            // state passes through, and then only the time default is applied.
            var activityState = (ScheduleActivityState)Message.ActivityState;
            SetDatesAndTimes(activityState);
        }

        private void SetDatesAndTimes(ScheduleActivityState activityState) {
            // Sends the three datetimes along with the exception, so a value the pickers reject is
            // recorded instead of ending the method.
            void ReportDatesInCrash(Exception ex) {
                Crashes.TrackError(ex, new Dictionary<string, string> { 
                    {"MinDatetime", $"{ activityState.MinDatetime}" }, 
                    {"MaxDatetime", $"{activityState.MaxDatetime}" }, 
                    {"RecommendedDatetime", $"{ activityState.RecommendedDatetime}" } 
                });
            }

            if(activityState != null) {
                if (activityState.MinDatetime != null) {
                    try {
                        DatePicker.MinimumDate = activityState.MinDatetime.Value.LocalDateTime;
                    } catch(ArgumentException ex) {
                        ReportDatesInCrash(ex);
                    }
                }
                if (activityState.MaxDatetime != null) {
                    try {
                        DatePicker.MaximumDate = activityState.MaxDatetime.Value.LocalDateTime;
                    } catch (ArgumentException ex) {
                        ReportDatesInCrash(ex);
                    }
                }
            }
            if (activityState?.RecommendedDatetime != null) {
                try {
                    DatePicker.Date = activityState.RecommendedDatetime.Value.LocalDateTime;
                    TimePicker.Time = activityState.RecommendedDatetime.Value.LocalDateTime.TimeOfDay;
                } catch (ArgumentException ex) {
                    ReportDatesInCrash(ex);
                }
            } else {
                // Without a recommendation only the time gets a default, two hours ahead of now;
                // e.g. at 14:10 it becomes 16:10 while the date stays as it was.
                TimePicker.Time = DateTime.Now.ToLocalTime().AddHours(2).TimeOfDay;
            }
        }

        private void DatePicker_OnDateSelected(object sender, DateChangedEventArgs e)
        {
            TimePicker.Focus();
        }

        private void ConfirmButton_Clicked(object sender, EventArgs e)
        {
            var date = DatePicker.Date;
            var time = TimePicker.Time;

            // Seconds are set to zero, and the value has Unspecified kind, which ToUniversalTime
            // treats as local; e.g. picking 9:45 at 9:45:20 gives 9:45:00, which is not in the
            // future and is rejected.
            DateTime utcDateTime = new DateTime(date.Year, date.Month, date.Day, time.Hours, time.Minutes, 0).ToUniversalTime();

            var response = new DatetimeResponseValueModel() { Datetime = DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc) };

            // Disabled first so a second tap cannot submit again; the else branch turns input back
            // on.
            IsInputEnabled = false;
            // Compares a UTC value with local now as DateTimeOffsets, which convert local now with
            // the device's UTC offset, so the two instants are compared whatever the time zone.
            if ( response.Datetime > DateTime.Now)
                NotifyOptionSelected(null, response);
            else {
                // DisplayAlert is not awaited, so the time reset and the re-enabling happen while
                // the alert is still shown.
                Application.Current.MainPage.DisplayAlert(ValbeVel.Localization.Lang.DateTimeChatInputView_ConfirmButton_Clicked_Try_again, ValbeVel.Localization.Lang.DateTimeChatInputView_ConfirmButton_Clicked_Set_up_time_in_the_future, ValbeVel.Localization.Lang.DateTimeChatInputView_ConfirmButton_Clicked_OK);
                TimePicker.Time = DateTime.Now.ToLocalTime().TimeOfDay;
                IsInputEnabled = true;
            }
        }
    }
}
