using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Akavache;

namespace ValbeVel
{
    /// <summary>
    /// Queues usage events in the local machine cache under a single key and pushes the whole list
    /// to the API, removing the uploaded events only after a successful upload.
    /// </summary>
    public class EventLogManager
    {
        private const string EVENT_LOG_CACHE_UNSYNCED_KEY = "event-log-unsynced";

        private readonly MainApiClient mainApiClient;
        private readonly IBlobCache cache;

        private readonly UserManager userManager;

        private bool isSyncing = false;

        // One change of the queued list at a time, for every manager, since they share the key.
        private static readonly SemaphoreSlim cacheLock = new SemaphoreSlim(1);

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
        /// holds the cache lock, so concurrent calls and a sync's removal lose no event.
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

            await cacheLock.WaitAsync();
            try
            {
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
            }
            finally
            {
                cacheLock.Release();
            }

            // Start/continue syncing
            SyncEvents();
        }

        /// <summary>
        /// Fire-and-forget: returns at once. isSyncing is set before the task starts, so a second
        /// call meanwhile starts no second sync.
        /// </summary>
        public void SyncEvents()
        {
            if (!isSyncing)
            {
                isSyncing = true;
                Task.Run(async () =>
                {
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
                        // sync. Events stored during the upload stay queued for the next sync.
                        try
                        {
                            // Attempt to put events to api
                            LogEventResponseModel response = await mainApiClient.PutEvents(unsyncedEvents);

                            // If successful, remove the uploaded events, and the key once none is left
                            await cacheLock.WaitAsync();
                            try
                            {
                                List<EventModel> queuedEvents = await cache.GetObject<List<EventModel>>(cacheKey);
                                queuedEvents.RemoveAll(e => unsyncedEvents.Exists(u => u.event_id == e.event_id));
                                if (queuedEvents.Count > 0)
                                    await cache.InsertObject(cacheKey, queuedEvents);
                                else
                                    await cache.Invalidate(cacheKey);
                            }
                            finally
                            {
                                cacheLock.Release();
                            }
                        }
                        catch (ApiClientException) { }
                        // Another manager's sync of the same events emptied the key meanwhile.
                        catch (System.Collections.Generic.KeyNotFoundException) { }
                    }

                    // Reached even on failure, because ApiClientException is caught. Other
                    // exceptions leave the flag set and stop later syncs.
                    isSyncing = false;
                });
            }
        }
    }
}
