using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Akavache;

namespace ValbeVel
{
    /// <summary>
    /// Queues usage events in the local machine cache under a single key and pushes the whole list
    /// to the API, removing it only after a successful upload.
    /// </summary>
    public class EventLogManager
    {
        private const string EVENT_LOG_CACHE_UNSYNCED_KEY = "event-log-unsynced";

        private readonly MainApiClient mainApiClient;
        private readonly IBlobCache cache;

        private readonly UserManager userManager;

        private bool isSyncing = false;

        public EventLogManager(MainApiClient mainApiClient, UserManager userManager)
        {
            cache = BlobCache.LocalMachine;
            this.mainApiClient = mainApiClient;
            this.userManager = userManager;
            this.userManager.UserLogin += OnUserLogIn;
            this.userManager.UserLogOut += OnUserLogOut;
        }

        /// <summary>
        /// Both login and logout trigger a sync, so queued events are flushed before the user
        /// changes.
        /// </summary>
        private void OnUserLogIn(UserModel userModel)
        {
            SyncEvents();
        }

        private void OnUserLogOut(UserModel userModel)
        {
            SyncEvents();
        }

        private string GetEventLogCacheKey()
        {
            return $"{EVENT_LOG_CACHE_UNSYNCED_KEY}";
        }

        /// <summary>
        /// Requires a logged-in user, since CurrentUser.Id is read. The read-append-insert sequence
        /// is not atomic, so concurrent calls can lose an event.
        /// </summary>
        public async Task StoreEvent(string type, float value, string device)
        {
            string cacheKey = GetEventLogCacheKey();

            // Create new event
            EventModel eventModel = new EventModel
            {
                event_id = Guid.NewGuid().ToString(),
                device = device,
                value = value,
                type = type,
                user = userManager.CurrentUser.Id,
                date_logged = Utils.IsoDateTimeString(DateTime.UtcNow)
            };

            // Retrieve cached events or create new list
            List<EventModel> unsyncedEvents;

            // A missing key means nothing is queued yet, so the list starts empty.
            try
            {
                unsyncedEvents = await cache.GetObject<List<EventModel>>(cacheKey);
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                unsyncedEvents = new List<EventModel>();
            }

            // Add event to list
            unsyncedEvents.Add(eventModel);

            // Cache the new list
            await cache.InsertObject(cacheKey, unsyncedEvents);

            // Start/continue syncing
            SyncEvents();
        }

        /// <summary>
        /// Fire-and-forget: returns at once. isSyncing is set inside the task, so two quick calls
        /// can both start a sync.
        /// </summary>
        public void SyncEvents()
        {
            if (!isSyncing)
            {
                Task.Run(async () =>
                {
                    isSyncing = true;

                    List<EventModel> unsyncedEvents = null;

                    string cacheKey = GetEventLogCacheKey();

                    try
                    {
                        unsyncedEvents = await cache.GetObject<List<EventModel>>(cacheKey);
                    }
                    catch (System.Collections.Generic.KeyNotFoundException) { }

                    if (unsyncedEvents != null)
                    {
                        // On ApiClientException the list stays cached and is retried on the next
                        // sync. Events stored between the read and Invalidate are dropped along
                        // with the uploaded ones.
                        try
                        {
                            // Attempt to put events to api
                            LogEventResponseModel response = await mainApiClient.PutEvents(unsyncedEvents);

                            // If successful, invalidate cache
                            await cache.Invalidate(cacheKey);
                        }
                        catch (ApiClientException) { }
                    }

                    // Reached even on failure, because ApiClientException is caught. Other
                    // exceptions leave the flag set and stop later syncs.
                    isSyncing = false;
                });
            }
        }
    }
}
