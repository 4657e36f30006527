/*
 * Creates or resumes treatment sessions through the API and keeps the latest one as
 * CurrentSession, built by InitCurrentSession from the server response. Each new controller gets a
 * StateChanged handler that refreshes the schedule when the session finishes and reports every
 * state change to Mixpanel.
 */
using System;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive;


namespace ValbeVel
{
    public class SessionManager
    {
        readonly MainApiClient mainApiClient;
        readonly string language;

        public TreatmentSessionController CurrentSession { get; private set; }
        public MixpanelManager MixpanelManager { get; private set; }
        public ScheduleManager ScheduleManager { get; private set; }

        public SessionManager(MainApiClient apiClient, ScheduleManager scheduleManager, MixpanelManager mixpanelManager, string language)
        {
            this.mainApiClient = apiClient;
            this.language = language;

            MixpanelManager = mixpanelManager;
            ScheduleManager = scheduleManager;
        }

        TreatmentSessionController InitCurrentSession(TreatmentSessionResponseModel sessionResponse)
        {
            // Replaces any earlier controller; the handler attached to that earlier one stays
            // attached.
            CurrentSession = new TreatmentSessionController(sessionResponse.user_session, sessionResponse.activities, mainApiClient);
            CurrentSession.AddMessages(sessionResponse.messages);

            var session = CurrentSession;
            CurrentSession.StateChanged += async (TreatmentSessionControllerState state) => 
            {
                if (state == TreatmentSessionControllerState.Finished)
                {
                    // Both callbacks do nothing; the refresh is for its side effects, the cache
                    // update and the ScheduleUpdated and ReminderReceived events raised by
                    // ScheduleManager.
                    await ScheduleManager.GetSchedule(
                        cachedSchedule => { return; },
                        loadedSchedule => { return; }
                    );
                }

                // Reports the session this handler belongs to, which stays set after
                // ClearCurrentSession or a newer session during the await above.
                MixpanelManager.TrackSessionStatusChanged(session.UserSession.Session.Key, state.ToString(), session.UserSession.Session.Index);
            };

            return CurrentSession;
        }

        public void ClearCurrentSession()
        {
            // Only drops the reference; PauseCurrentSession then does nothing until a session is
            // created or resumed.
            CurrentSession = null;
        }

        public void PauseCurrentSession()
        {
            if (CurrentSession != null)
            {
                CurrentSession.PauseStimulation();
            }
        }

        /// <summary>
        /// Passes the API result through unchanged.
        /// </summary>
        public async Task<string> GetResumableSession(string sessionId)
        {
            return await mainApiClient.GetResumableTreatmentSession(sessionId);
        }

        public async Task<TreatmentSessionController> ResumeSession(string userSessionId, string timezoneName)
        {
            // Reloads the session by its user-session id; unlike CreateSession it sends no
            // language.
            TreatmentSessionResponseModel sessionResponse = await mainApiClient.GetTreatmentSession(userSessionId, timezoneName);
            return this.InitCurrentSession(sessionResponse);
        }

        public async Task<TreatmentSessionController> CreateSession(string timezoneName, string sessionId)
        {
            // Sends the language given to the constructor along with the timezone and session id.
            TreatmentSessionResponseModel sessionResponse = await mainApiClient.CreateTreatmentSession(timezoneName, language, sessionId);
            return this.InitCurrentSession(sessionResponse);
        }
    }
}
