/*
 * Drives the chat dialogue of a signed-in user's program session on the phone and checks what it
 * shows and, where answers are sent, what reaches the server. Each test signs in with a number of
 * finished sessions and opens a session page. It waits with Phone.Until for an input view to
 * appear and finish fading in, then answers through that view on the main thread. The Input and
 * TapRow helpers read the page's input views and chat list. ReadFastest stores the fastest reading
 * speed before the app is launched again, so that messages follow each other quickly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android.App;
using Flow.Forms.Droid;
using Flow.Forms.Views;
using Flow.Forms.Views.ChatInputViews;
using Flow.Forms.Views.ChatSubViews;
using ValbeVel;
using ValbeVel.Localization;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xunit;
using static Flow.Forms.Tests.Phone;

namespace Flow.Forms.Tests
{
    /// <summary>The chat dialogue of a session started from the overview: its pacing, its input
    /// views, its menu, media and the activities not yet built.</summary>
    public class ChatTests
    {
        [Fact]
        public async Task DialoguePacesMessagesAndSendsEachInputViewsAnswer()
        {
            await SignIn("dialogue@example.org", 2);
            var page = OpenSession(3);
            var shown = new List<string>();
            var changedOffMain = false;
            ChatViewModel scrolledTo = null;
            // The handlers are attached on the main thread. Each change to the chat items records
            // the newest item's text and whether the change came off the main thread, and each
            // scroll request records the item scrolled to.
            Instrumentation.RunOnMainSync(() =>
            {
                ((INotifyCollectionChanged)ChatItems(page)).CollectionChanged += (s, e) =>
                {
                    changedOffMain |= !Xamarin.Essentials.MainThread.IsMainThread;
                    shown.Add(ChatItems(page).Last().Text);
                };
                page.FindByName<ListView>("ChatListView").ScrollToRequested += (s, e) => scrolledTo = (ChatViewModel)((ITemplatedItemsListScrollToRequestedEventArgs)e).Item;
            });

            // Input returns null until the view is both the last input view and fully opaque, so
            // each wait also covers the fade-in.
            Phone.Until(() => Input<SingleOptionChatInputView>(page) != null);
            TapOption(Input<SingleOptionChatInputView>(page), "Skip it for now");
            Phone.Until(() => Input<MultipleOptionsChatInputView>(page) != null);
            var choice = Input<MultipleOptionsChatInputView>(page);
            var ok = choice.FindByName<LargeButton>("ConfirmButton");
            // Four options are tapped, one more than the three allowed, so Confirm stays disabled;
            // tapping "Look at screens" again deselects it, leaving read, walk and other, which
            // enables Confirm.
            Instrumentation.RunOnMainSync(() =>
            {
                Assert.Equal("Select 1 to 3 options", choice.FindByName<Label>("InstructionLabel").Text);
                Assert.False(ok.IsEnabled);
                foreach (var option in new[] { "Look at screens", "Read", "Take a walk", "Something else" })
                    TapOption(choice, option);
                Assert.False(ok.IsEnabled); // four of at most three
                TapOption(choice, "Look at screens");
                Tap(ok);
            });
            Phone.Until(() => Input<DateTimeChatInputView>(page) != null);
            var when = Input<DateTimeChatInputView>(page);
            Instrumentation.RunOnMainSync(() =>
            {
                var date = when.FindByName<DatePicker>("DatePicker");
                // Both limits are compared as dates, so an hour ahead can already be tomorrow: at
                // 23:30 the minimum date is the next day.
                Assert.Equal((DateTime.Now.AddHours(1).Date, DateTime.Now.AddHours(48).Date), (date.MinimumDate, date.MaximumDate));
                // Three days ahead lies past the maximum, so the answer expected below falls on
                // the maximum date at 22:30.
                date.Date = DateTime.Now.AddDays(3); // beyond the limit
                when.FindByName<TimePicker>("TimePicker").Time = new TimeSpan(22, 30, 0);
                Tap(when.FindByName<LargeButton>("ConfirmButton"));
            });
            // "Sleep well!" is the message after the date answer, so once it appears all three
            // answers have been sent.
            Phone.Until(() => ChatItems(page).Any(m => m.Text == "Sleep well!"));

            // The picker's maximum date plus 22.5 hours gives 22:30 on that date. The response
            // text shows it as weekday, day, abbreviated month and the culture's short time.
            var bedtime = DateTime.Now.AddHours(48).Date.AddHours(22.5);
            Assert.Equal(new[] { "Skip it for now", "3 options selected", bedtime.ToString("dddd, d MMM, " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern) },
                Instrumentation.RunOnMainSync(() => ChatItems(page).OfType<ChatResponseViewModel>().Select(r => r.Text).ToArray()));
            // The messages came one at a time, the loading bubble between them, all on the main
            // thread, and the list followed.
            Assert.False(changedOffMain);
            // The comparison starts at the multiple-choice answer and takes seven texts, up to the
            // date question. A "..." between two texts means the loading bubble was the newest
            // item before the next message arrived.
            Assert.Equal(new[] { "3 options selected", "...", "Thanks. Screens and coffee keep you awake; reading and a short walk help you settle.", "...", "", "...", "When should we remind you to start winding down?" },
                shown.SkipWhile(text => text != "3 options selected").Take(7));
            Phone.Until(() => scrolledTo?.Text == "Sleep well!"); // the list scrolls 10 ms after an item is added
            // This is the server's copy of the session; entries 1, 2 and 5 are the messages
            // answered by the three input views.
            var sent = (await Instrumentation.RunOnMainSync(() => App.AppManager.MainApiClient.GetTreatmentSession(CurrentUserSession(), "UTC"))).messages;
            Assert.Equal("skip", sent[1].SelectedOption.key);
            Assert.Equal(new[] { "read", "walk", "other" }, sent[2].SelectedOptions.Select(o => o.key));
            // The picked local bedtime must arrive as the same instant in UTC.
            Assert.Equal(bedtime.ToUniversalTime(), ((DatetimeResponseValueModel)sent[5].ResponseValue).Datetime);
        }

        [Fact]
        public async Task FailedSendOffersRetryAndAPastTimeIsRefused()
        {
            // The phone's clock is kept away from midnight, so that a minute ago is still today
            // and today is still allowed (the earliest time is an hour ahead).
            var (zone, answer) = (Environment.GetEnvironmentVariable("TZ"), UserDialogs.Instance.Answer);
            // Tokyo is UTC+9 and Honolulu UTC−10, so local time stays between 02:00 and 20:59. For
            // example, 08:00 UTC is 17:00 in Tokyo and 13:00 UTC is 03:00 in Honolulu, so an hour
            // ahead is still today.
            Environment.SetEnvironmentVariable("TZ", DateTime.UtcNow.Hour is >= 7 and <= 11 ? "Asia/Tokyo" : "Pacific/Honolulu");
            // The local zone is cached, so the cache is cleared for DateTime.Now to follow the new
            // TZ value.
            TimeZoneInfo.ClearCachedData();
            try
            {
                await RetryAndPastTime();
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
                UserDialogs.Instance.Answer = answer;
            }
        }

        static async Task RetryAndPastTime()
        {
            // Signing in without a relaunch lets the reading speed and a started session be set up
            // before the app starts again.
            await SignIn("retry@example.org", 1, relaunch: false);
            await ReadFastest();
            var app = App.AppManager;
            // Session 2 is created and its last message answered through the API. On launch the
            // app therefore finds an unfinished session and asks whether to resume, and the dialog
            // answer picks Resume.
            var session = await Instrumentation.RunOnMainSync(() => app.SessionManager.CreateSession("UTC", "2"));
            await Instrumentation.RunOnMainSync(() => app.MainApiClient.RespondToTreatmentSessionMessage(session.UserSession.Id, session.Messages.Last().Id, new[] { "answer" }, null));
            UserDialogs.Instance.Answer = d => Lang.ResumeSessionAlert_ResumeButton_title;
            Phone.Launch(fresh: false);
            var page = OpenSession(2);

            // The session's API client points at a port where nothing listens, for one send.
            var controller = App.AppManager.SessionManager.CurrentSession;
            var apiClient = controller.MainApiClient;
            // The property is replaced by reflection. The new client keeps the auth token, so only
            // the unreachable address makes the send fail.
            var property = typeof(TreatmentSessionController).GetProperty(nameof(TreatmentSessionController.MainApiClient));
            property.SetValue(controller, new MainApiClient("http://127.0.0.1:1/api/") { AuthToken = apiClient.AuthToken });
            Phone.Until(() => Input<FreeTextChatInputView>(page) != null);
            var text = Input<FreeTextChatInputView>(page);
            Instrumentation.RunOnMainSync(() =>
            {
                text.FindByName<Editor>("TextInput").Text = "I slept badly.";
                Tap(text.FindByName<LargeButton>("SendButton"));
            });
            // The failed send shows the network error message and a single-option input, whose
            // answer sends the text again.
            Phone.Until(() => ChatItems(page).Last().Text == Lang.ChatNetworkError_message && Input<SingleOptionChatInputView>(page) != null);
            // The working client is put back before the retry is tapped, so the retried send
            // reaches the server.
            property.SetValue(controller, apiClient);
            TapOption(Input<SingleOptionChatInputView>(page), Lang.ChatNetworkError_response);
            Phone.Until(() => Input<DateTimeChatInputView>(page) != null);
            // In the chat the retry answer appears as a response of its own after the text, while
            // on the server the free text is entry 3.
            Assert.Equal(new[] { "Start the questions", "I slept badly.", Lang.ChatNetworkError_response },
                Instrumentation.RunOnMainSync(() => ChatItems(page).OfType<ChatResponseViewModel>().Select(r => r.Text).ToArray()));
            var sent = (await Instrumentation.RunOnMainSync(() => App.AppManager.MainApiClient.GetTreatmentSession(CurrentUserSession(), "UTC"))).messages;
            Assert.Equal("I slept badly.", ((FreeTextResponseValueModel)sent[3].ResponseValue).FreeText);

            // Under the chosen zone a minute ago is still today, so the date picker accepts it and
            // only the confirm check can refuse it.
            var past = DateTime.Now.AddMinutes(-1);
            var when = Input<DateTimeChatInputView>(page);
            Instrumentation.RunOnMainSync(() =>
            {
                when.FindByName<DatePicker>("DatePicker").Date = past.Date;
                when.FindByName<TimePicker>("TimePicker").Time = new TimeSpan(past.Hour, past.Minute, 0);
                Tap(when.FindByName<LargeButton>("ConfirmButton"));
            });
            Phone.Until(() => Instrumentation.Dialogs.Any(d => d.Message == Lang.DateTimeChatInputView_ConfirmButton_Clicked_Set_up_time_in_the_future));
            // Once the refusal alert is shown and the UI is idle, the input must be usable again
            // and no fourth response may have been added.
            Instrumentation.WaitForIdleSync();
            Assert.True(when.IsInputEnabled);
            Assert.Equal(3, Instrumentation.RunOnMainSync(() => ChatItems(page).OfType<ChatResponseViewModel>().Count()));
        }

        [Fact]
        public async Task ChatMenuShowsTimeLeftStepsAndReadingSpeed()
        {
            await SignIn("chat-menu@example.org", 2);
            var page = OpenSession(3);
            var menu = Instrumentation.RunOnMainSync(() => SubViews(page).Children.OfType<ChatMenu>().Single());
            Tap(page.FindByName<Toolbar>("Toolbar").FindByName<BoxView>("ChatMenuButton"));
            Phone.Until(() => menu.IsVisible);
            Instrumentation.RunOnMainSync(() =>
            {
                Assert.Equal("About 10 min left", menu.FindByName<Label>("TimeLeft").Text); // video 6, evenings 3, bedtime 1
                // The steps: painted as the canvas stand-in paints them, on a surface of their size.
                var steps = (SessionStepsIndicator)menu.FindByName<ScrollView>("StepsIndicatorContainer").Content;
                // The bitmap is 720 pixels wide and three times the requested height. The paint
                // handler is called by reflection with a surface that draws into the bitmap's
                // pixels.
                using var bitmap = new SKBitmap(720, (int)(steps.HeightRequest * 3));
                using (var surface = SKSurface.Create(bitmap.Info, bitmap.GetPixels(), bitmap.RowBytes))
                    typeof(SessionStepsIndicator).GetMethod("OnPaintSurface", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(steps, new object[] { new SKPaintSurfaceEventArgs(surface, bitmap.Info) });
                // Runs counts rows where lit turns on after an unlit row, that is, the separate
                // lit bands going down; the circles at x = 30 give one band per step.
                int Runs(Func<int, bool> lit) => Enumerable.Range(1, bitmap.Height - 1).Count(y => lit(y) && !lit(y - 1));
                Assert.Equal(4, Runs(y => bitmap.GetPixel(30, y).Alpha > 128)); // a circle a step
                // The titles lie in columns 60 to 659, and a row counts as lit when any pixel
                // there is more than half opaque.
                Assert.Equal(4, Runs(y => Enumerable.Range(60, 600).Any(x => bitmap.GetPixel(x, y).Alpha > 128))); // and its title
                // The slider's top value 3 is checked after relaunch as a saved multiplier of 0.1.
                menu.FindByName<Slider>("ReadingSpeedSlider").Value = 3; // the fastest
            });

            Phone.Until(() => Input<SingleOptionChatInputView>(page) != null);
            // The timer runs from the answer to the next input view, which at the fastest speed
            // must take under a second.
            var answered = Stopwatch.StartNew();
            TapOption(Input<SingleOptionChatInputView>(page), "Skip it for now");
            Phone.Until(() => Input<MultipleOptionsChatInputView>(page) != null);
            Assert.InRange(answered.ElapsedMilliseconds, 0, 1000); // at the default speed 1500 ms
            // Going home and relaunching shows the slider's speed was saved, compared to three
            // decimal places.
            Instrumentation.PressHome();
            Phone.Launch(fresh: false);
            Assert.Equal(0.1f, App.AppManager.UserManager.CurrentUserSettings.TextTimeoutMultiplier, 3);
        }

        [Fact]
        public async Task TappedMediaPlayOpenOrShowAndAVideoOptionAnswersOnlyWhenWatched()
        {
            await SignIn("media@example.org", 2, relaunch: false);
            await ReadFastest();
            Phone.Launch(fresh: false);
            var page = OpenSession(3);
            Phone.Until(() => Input<SingleOptionChatInputView>(page) != null);
            // The video row opens the YouTube activity, and the app returns to MainActivity
            // without any answer being recorded.
            TapRow(page, m => m.Media?.Provider == "youtube");
            Phone.Until(() => Instrumentation.CurrentActivity is YouTubeActivity);
            Phone.Until(() => Instrumentation.CurrentActivity is MainActivity);

            TapOption(Input<SingleOptionChatInputView>(page), "Watch the video");
            Phone.Until(() => Instrumentation.CurrentActivity is YouTubeActivity);
            // The video is left before its end, so the option must not count as answered: the
            // input is enabled again and no response exists.
            Instrumentation.PressBack(); // left before the end
            Phone.Until(() => Input<SingleOptionChatInputView>(page).IsInputEnabled);
            Assert.DoesNotContain(ChatItems(page), m => m is ChatResponseViewModel);
            // Tapped again and not left early, the option is recorded as the single response and
            // the next input follows.
            TapOption(Input<SingleOptionChatInputView>(page), "Watch the video");
            Phone.Until(() => Input<MultipleOptionsChatInputView>(page) != null);
            Assert.Equal("Watch the video", ChatItems(page).OfType<ChatResponseViewModel>().Single().Text);

            var choice = Input<MultipleOptionsChatInputView>(page);
            Instrumentation.RunOnMainSync(() =>
            {
                TapOption(choice, "Read");
                Tap(choice.FindByName<LargeButton>("ConfirmButton"));
            });
            Phone.Until(() => Input<DateTimeChatInputView>(page) != null);
            // The link row hands its address on to another app; the last intent handed on carries
            // it.
            TapRow(page, m => m.Media?.Provider == "link");
            Instrumentation.WaitForIdleSync();
            Assert.Equal("https://example.org/sleep-tips", Instrumentation.HandedOnIntents.Last().Data.ToString());
            // Confirming with the pickers as they are answers the date question and ends the
            // session.
            Tap(Input<DateTimeChatInputView>(page).FindByName<LargeButton>("ConfirmButton"));
            Phone.Until(() => ChatItems(page).Any(m => m.Text == "Sleep well!"));

            // Session 4 asks for an image choice. Its image row opens a full-size view, which
            // closes when the image is tapped.
            Phone.Launch(fresh: false);
            page = OpenSession(4);
            Phone.Until(() => Input<SingleImageChatInputView>(page) != null);
            TapRow(page, m => m.Media?.Provider == "image-store");
            var container = SubViews(page);
            Phone.Until(() => container.CurrentSubView is ImageViewSubView);
            var image = (ImageViewSubView)container.CurrentSubView;
            Assert.EndsWith("/media/plate.png", ((UriImageSource)image.FindByName<Image>("Image").Source).Uri.ToString());
            Tap(image.FindByName<View>("Image"));
            Phone.Until(() => container.CurrentSubView == null);

            // The second image of the choice is tapped; its option key is what the media response
            // carries.
            Tap(Input<SingleImageChatInputView>(page).FindByName<StackLayout>("ImagesStackLayout").Children[1]);
            Phone.Until(() => ChatItems(page).Any(m => m.Text.StartsWith("Good choice.")));
            Assert.Equal("vegetables", ((ChatMediaResponseViewModel)ChatItems(page).Single(m => m is ChatMediaResponseViewModel)).Message.SelectedOption.key);
        }

        [Fact]
        public async Task TimedAndGameActivitiesShowNotImplementedAndClose()
        {
            await SignIn("notyet@example.org", 4, relaunch: false);
            await ReadFastest();
            // Sessions 5 and 6 start a timed activity and a game, each from its own start option.
            foreach (var (session, start) in new[] { (5, "Start the timer"), (6, "Play") })
            {
                Phone.Launch(fresh: false);
                var page = OpenSession(session);
                Phone.Until(() => Input<SingleOptionChatInputView>(page) != null);
                TapOption(Input<SingleOptionChatInputView>(page), start);
                var container = SubViews(page);
                Phone.Until(() => container.CurrentSubView is NotImplementedChatSubView);
                var notYet = container.CurrentSubView;
                Assert.Contains(Lang.NotImplemented_message, Instrumentation.RunOnMainSync(() => notYet.Descendants().OfType<Label>().Select(l => l.Text).ToList()));
                Tap(notYet.FindByName<LargeButton>("CloseButton"));
                // Closed, it leaves the question open to another answer.
                Phone.Until(() => container.CurrentSubView == null && Input<SingleOptionChatInputView>(page).IsInputEnabled);
                Assert.DoesNotContain(ChatItems(page), m => m is ChatResponseViewModel);
                // The session is finished on the server so that the next pass can open the
                // following session.
                await Instrumentation.RunOnMainSync(() => App.AppManager.MainApiClient.PutTreatmentSessionStatus(CurrentUserSession(), "finished"));
            }
        }

        /// <summary>The user reads at the fastest speed, saved in their settings.</summary>
        static Task ReadFastest()
        {
            // 0.1 is also the multiplier saved by the chat menu's fastest speed. It is set in
            // memory and then saved on the main thread.
            App.AppManager.UserManager.CurrentUserSettings.TextTimeoutMultiplier = 0.1f;
            return Instrumentation.RunOnMainSync(() => App.AppManager.UserManager.SaveUserSettings());
        }

        static string CurrentUserSession() => App.AppManager.SessionManager.CurrentSession.UserSession.Id;

        /// <summary>The input view shown: the last one added, once it has faded in.</summary>
        static T Input<T>(ChatSessionPage page) where T : BaseChatInputView =>
            InputViews(page).LastOrDefault() is T view && view.Opacity == 1 ? view : null;

        /// <summary>
        /// FindIndex gives the position of the first chat message the predicate matches, or −1 if
        /// none does, and the list raises its row tap for that position as a user's tap would.
        /// </summary>
        static void TapRow(ChatSessionPage page, Func<ChatMessageViewModel, bool> row) => Instrumentation.RunOnMainSync(() =>
            page.FindByName<ListView>("ChatListView").NotifyRowTapped(ChatItems(page).ToList().FindIndex(m => m is ChatMessageViewModel message && row(message)), null));
    }
}
