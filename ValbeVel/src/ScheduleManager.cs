/*
 * Keeps the current user's schedule in memory and in the local machine's blob cache, and refreshes
 * it from the API. GetSchedule first hands back any cached copy, then fetches, stores and
 * announces the fresh one through ScheduleUpdated and a ReminderReceived event for each item that
 * qualifies. A UserLogin event drops the in-memory copy so the next read loads the new user's
 * entry.
 */
using Akavache;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace ValbeVel
{
    public class ScheduleManager
    {
        /// <summary>
        /// Format pattern filled with the user Id, e.g. Id 42 gives "42-schedule", so each user's
        /// schedule is stored under its own key.
        /// </summary>
        const string SCHEDULE_CACHE_KEY = "{0}-schedule";

        public event ReminderReceivedEventHandler ReminderReceived;
        public delegate void ReminderReceivedEventHandler(ScheduleItemModel scheduleItem);

        public event ScheduleUpdatedEventHandler ScheduleUpdated;
        public delegate void ScheduleUpdatedEventHandler(GetScheduleResponseModel schedule);

        readonly MainApiClient mainApiClient;
        readonly IBlobCache cache;
        readonly UserManager userManager;

        /// <summary>
        /// In-memory copy shared by LoadCachedSchedule and GetSchedule; null means it must be read
        /// from the blob cache again.
        /// </summary>
        GetScheduleResponseModel cachedScheduleResponses;

        public ScheduleManager(MainApiClient mainApiClient, UserManager userManager)
        {
            cache = BlobCache.LocalMachine;

            this.mainApiClient = mainApiClient;
            this.userManager = userManager;
            this.userManager.UserLogin += OnUserLogIn;
        }

        async void OnUserLogIn(UserModel userModel)
        {
            // Cleared first so LoadCachedSchedule does not return the previous user's schedule.
            cachedScheduleResponses = null;

            await LoadCachedSchedule();
        }

        string GetScheduleCacheKey()
        {
            userManager.AssertUserLoggedIn();

            return String.Format(SCHEDULE_CACHE_KEY, userManager.CurrentUser.Id);
        }

        public async Task<GetScheduleResponseModel> LoadCachedSchedule()
        {
            // The blob cache is read only while the in-memory copy is null; a missing entry or no
            // logged-in user leaves it null, so the next call tries again.
            if (cachedScheduleResponses == null)
            {
                try
                {
                    cachedScheduleResponses = await cache.GetObject<GetScheduleResponseModel>(GetScheduleCacheKey());
                }
                catch (UserNotLoggedInException)
                {
                    cachedScheduleResponses = null;
                }
                catch (KeyNotFoundException)
                {
                    cachedScheduleResponses = null;
                }
            }

            return cachedScheduleResponses;
        }

        public async Task GetSchedule(Action<GetScheduleResponseModel> cachedCallback, Action<GetScheduleResponseModel> loadedCallback)
        {
            GetScheduleResponseModel scheduleResponse = await LoadCachedSchedule();
            if (scheduleResponse != null)
            {
                cachedCallback(scheduleResponse);
            }

            try
            {
                scheduleResponse = await mainApiClient.GetSchedule();

                loadedCallback(scheduleResponse);

                // The in-memory copy is set before the blob cache write, so a read made during
                // that await already sees the new schedule.
                cachedScheduleResponses = scheduleResponse;
                await cache.InsertObject(GetScheduleCacheKey(), scheduleResponse);

                ScheduleUpdated?.Invoke(scheduleResponse);

                if (scheduleResponse.ScheduleItems != null)
                {
                    foreach (ScheduleItemModel scheduleItem in scheduleResponse.ScheduleItems)
                    {
                        // Only items not yet completed and flagged to remind raise
                        // ReminderReceived, once per item on every successful refresh.
                        if (!scheduleItem.Completed && scheduleItem.Remind)
                        {
                            ReminderReceived?.Invoke(scheduleItem);
                        }
                    }
                }
            }
            catch (ApiClientException)
            {
                //Failed to refresh schedule from server, this is fine, since we showed cached above
            }
            catch (UserNotLoggedInException)
            {
                //Failed to refresh schedule from server because we're truely not logged in
            }
        }
    }
}
