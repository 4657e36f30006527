/*
 * Shows the user's treatment program as a grouped list of completed, next and upcoming sessions,
 * numbered in one run across the groups. The constructor starts loading the program and the
 * schedule but does not await either. The program load shows a loading indicator and hands cached
 * and loaded results to callbacks, and each callback rebuilds the groups and scrolls. Tapping a
 * session opens its content modally, and a flag blocks repeated taps while that happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using ValbeVel;
using ValbeVel.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Flow.Forms
{
   [XamlCompilation(XamlCompilationOptions.Compile)]
   public partial class ProgramOverviewPage : BasePage
   {
      /// <summary>
      /// Rebuilt on each program result, holding in order the completed, next and upcoming groups,
      /// each added only when it has sessions.
      /// </summary>
      List<SessionStatusGroup> SessionGroups { get; set; }
      private bool isListEnabled = true;

      public ProgramOverviewPage()
      {
         InitializeComponent();
         // Both tasks are discarded, so the constructor returns before any data arrives.
         LoadProgram();
         LoadSchedule();
      }

      private async Task LoadProgram()
      {
         var loading = UserDialogs.Instance.Loading("", maskType: MaskType.Clear);
         loading.Show();

         // The cached-program callback scrolls without animation, and the loaded-program callback
         // animates the scroll.
         await App.AppManager.UserProgramManager.GetUserProgram(cachedProgram =>
         {
            Console.WriteLine("Cached program items: " + cachedProgram.UpcomingSessions.Count);
            InitViewModels(cachedProgram);
            ScrollToNextSession(false);
         }, loadedProgram =>
         {
            Console.WriteLine("Loaded program items: " + loadedProgram.UpcomingSessions.Count);
            InitViewModels(loadedProgram);
            ScrollToNextSession(true);
         });

         // The indicator is disposed only after GetUserProgram's task completes.
         loading.Dispose();
      }

      private async void ProgramOverviewListItemTapped(object sender, ItemTappedEventArgs e)
      {
         if (e.Item is ProgramOverviewSessionViewModel selectedItem)
         {
            switch (selectedItem.CompletedState)
            {
               case SessionCompletedState.Completed:
               case SessionCompletedState.Next:
               case SessionCompletedState.Upcoming:
               {
                  // A tap while the flag is false returns here and does not reset it; the tap that
                  // set it does that after its delay.
                  if (!isListEnabled) return;
                  isListEnabled = false;
                  await Navigation.PushModalAsync(new SessionContentPage(selectedItem));
                  break;
               }
               default:
                  // Any other state throws, including states added to the enum later.
                  throw new ArgumentOutOfRangeException(nameof(selectedItem.CompletedState), selectedItem.CompletedState, "button");
            }
         }

         // Keeps taps blocked for 100 ms after the modal push returns; taps on non-session items
         // skip the switch and also land here.
         await Task.Delay(100);
         isListEnabled = true;
      }

      private void InitViewModels(GetUserTreatmentProgramModel userTreatmentProgram)
      {
         // Empties the old list, which is still the list's ItemsSource, before a new list replaces
         // it.
         SessionGroups?.Clear();
         SessionGroups = new List<SessionStatusGroup>(3);

         if (userTreatmentProgram.CompletedSessions != null && userTreatmentProgram.CompletedSessions.Count > 0)
         {
            var completedSessions = new SessionStatusGroup(Lang.TreatmentOverviewPage_Completed);
            completedSessions.AddRange(userTreatmentProgram.CompletedSessions.Select(session =>
            {
               // Each number is the group's Count plus one when that element is projected during
               // AddRange.
               return new ProgramOverviewSessionViewModel(session, SessionCompletedState.Completed, completedSessions.Count + 1);
            }));
            SessionGroups.Add(completedSessions);
         }

         if (userTreatmentProgram.NextSession != null)
         {
            // Only the completed group can exist here, so the next session follows it: with 4
            // completed it gets 5.
            int completedCount = 0;
            if (SessionGroups.Count > 0)
            {
               if (SessionGroups[0]?.Count != null)
               {
                  completedCount = SessionGroups[0].Count;
               }
            }

            var nextSession = new SessionStatusGroup(Lang.TreatmentOverviewPage_Next_session) {new ProgramOverviewSessionViewModel(userTreatmentProgram.NextSession, SessionCompletedState.Next, completedCount + 1)};
            SessionGroups.Add(nextSession);
         }

         if (userTreatmentProgram.UpcomingSessions != null && userTreatmentProgram.UpcomingSessions.Any())
         {
            int previousIndex = 0;
            if (SessionGroups.Count > 0)
            {
               // Counts every earlier group: 4 completed plus 1 next gives 5, so upcoming sessions
               // start at 6.
               previousIndex = SessionGroups.Sum(group => group.Count);
            }

            var upcomingSessions = new SessionStatusGroup(Lang.TreatmentOverviewPage_Upcoming);
            upcomingSessions.AddRange(userTreatmentProgram.UpcomingSessions.Select(session =>
            {
               return new ProgramOverviewSessionViewModel(session, SessionCompletedState.Upcoming, upcomingSessions.Count + previousIndex + 1);
            }));
            SessionGroups.Add(upcomingSessions);
         }
         ProgramOverviewList.ItemsSource = SessionGroups;
      }

      async void ScrollToNextSession(bool animate)
      {
         await Task.Delay(10);

         // There are more than two groups only when all three exist, so with no upcoming sessions
         // there is no scroll.
         if (SessionGroups.Count > 2)
         {
            // there are some completed sessions -> scroll to the last completed session
            var completedGroup = SessionGroups[0];
            // Scrolls to the last completed session, which sits just before the next session.
            var item = completedGroup[completedGroup.Count - 1];
            ProgramOverviewList.ScrollTo(item, completedGroup, ScrollToPosition.Center, animate);
         }
      }

      private async Task LoadSchedule()
      {
         // The schedule results are only logged and are not shown on this page.
         await App.AppManager.ScheduleManager.GetSchedule(cachedSchedule =>
         {
            Console.WriteLine("Cached schedule items: " + cachedSchedule.ScheduleItems.Count);
         }, loadedSchedule =>
         {
            Console.WriteLine("Loaded schedule items: " + loadedSchedule.ScheduleItems.Count);
         });
      }
   }

   /// <summary>
   /// A list of session view models with a status name, used as one group in the grouped list.
   /// </summary>
   class SessionStatusGroup : List<ProgramOverviewSessionViewModel>
   {
      public string SessionStatusName { get; }

      internal SessionStatusGroup(string sessionStatusName)
      {
         SessionStatusName = sessionStatusName;
      }
   }
}
