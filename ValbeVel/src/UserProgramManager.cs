/*
 * Serves the user's treatment program from three layers: an in-memory copy, the Akavache
 * LocalMachine blob cache keyed per user id, and a fresh fetch from MainApiClient. Subscribing to
 * UserManager.UserLogin clears the memory copy on each login and reloads it from disk for the new
 * user. GetUserProgram hands the cached program to one callback first, then fetches, and after a
 * successful fetch updates memory and disk and raises UserTreatmentProgramUpdated.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Akavache;

namespace ValbeVel
{

    public class UserProgramManager
    {
        /// <summary>
        /// Format string for the per-user cache key; user id "42" gives "42-user-program", so
        /// programs of different users never share an entry.
        /// </summary>
        private const string USER_PROGRAM_CACHE_KEY = "{0}-user-program";
        private readonly MainApiClient mainApiClient;
        private readonly IBlobCache cache;
        private readonly UserManager userManager;
        private readonly string language;

        private GetUserTreatmentProgramModel cachedUserProgramResponses;

        public delegate void UserProgramUpdatedEventHandler(GetUserTreatmentProgramModel userTreatmentProgram);
        public event UserProgramUpdatedEventHandler UserTreatmentProgramUpdated;

        public UserProgramManager(MainApiClient mainApiClient, UserManager userManager, string language)
        {
            this.cache = BlobCache.LocalMachine;
            this.mainApiClient = mainApiClient;
            this.userManager = userManager;
            this.language = language;

            this.userManager.UserLogin += OnUserLogIn;
        }

        /// <summary>
        /// Drops the previous user's in-memory program so LoadCachedProgram reads the disk entry
        /// under the new user's key.
        /// </summary>
        private async void OnUserLogIn(UserModel userModel) {
            cachedUserProgramResponses = null;
            await LoadCachedProgram();
        }

        private string GetCacheKey ()
        {
            userManager.AssertUserLoggedIn();
            return string.Format(USER_PROGRAM_CACHE_KEY, userManager.CurrentUser.Id);
        }

        /// <summary>
        /// Looks only at the in-memory copy, so it stays false until a load or fetch has filled it.
        /// </summary>
        public bool HasFinishedSessions ()
        {
            return this.cachedUserProgramResponses != null && this.cachedUserProgramResponses.CompletedSessions != null && this.cachedUserProgramResponses.CompletedSessions.Count > 0;
        }

        public async Task<GetUserTreatmentProgramModel> LoadCachedProgram ()
        {

            // Checked before GetCacheKey, which asserts login, so logged-out callers simply get
            // null.
            if (!userManager.IsLoggedIn) return null;

            // first, see if in-memory data is available, otherwise try loading from database
            if (cachedUserProgramResponses == null)
            {
                string cacheKey = GetCacheKey();

                try
                {
                    cachedUserProgramResponses = await cache.GetObject<GetUserTreatmentProgramModel>(cacheKey);
                }
                catch (KeyNotFoundException)
                {
                    cachedUserProgramResponses = null;
                }
            }

            return cachedUserProgramResponses;
        }


        public async Task GetUserProgram(Action<GetUserTreatmentProgramModel> cachedCallback, Action<GetUserTreatmentProgramModel> loadedCallback)
        {
            if (!userManager.IsLoggedIn) return;

            // This local shadows the field, which is why the field is written through "this."
            // below.
            var cachedUserProgramResponses = await LoadCachedProgram();

            if (cachedUserProgramResponses != null)
            {
                cachedCallback(cachedUserProgramResponses);
            }

            try
            {

                var userTreatmentProgram = await mainApiClient.GetUserTreatmentProgram(language);

                // The loaded callback runs before memory and disk are updated, so an exception it
                // throws skips caching and the update event.
                loadedCallback(userTreatmentProgram);
                this.cachedUserProgramResponses = userTreatmentProgram;

                var cacheKey = GetCacheKey();

                await cache.InsertObject<GetUserTreatmentProgramModel>(cacheKey, userTreatmentProgram);
                UserTreatmentProgramUpdated?.Invoke(userTreatmentProgram);
            }
            catch (ApiClientException)
            {
            }
            catch (UserNotLoggedInException)
            {

            }
        }
    }
}
