/*
 * Builds the app's service objects around one API client and one headset, restores any stored
 * login while being constructed, and forwards login, API-error and headset events to analytics and
 * the usage event log. The constructor creates the API client first, then the managers in
 * dependency order. It finishes UserManager.Init synchronously before attaching its own handlers.
 * OnAppStarted creates AppInstance, which SetFcmToken and RegisterAppInstance then read, so it has
 * to run before either of them. Device registration happens only when a user is logged in and an
 * FCM token is known, either passed in or reloaded from secure storage.
 */
using System;
using Akavache;
using System.Collections.Generic;
using Xamarin.Essentials;
using System.Threading.Tasks;
using System.Reactive.Linq;

namespace ValbeVel
{
    public class AppManager
    {
        /// <summary>
        /// Secure blob cache key for the FCM token: SetFcmToken writes it and GetStoredFcmToken
        /// reads it back.
        /// </summary>
        private const string FcmTokenStorageKey = "FcmToken";

        /// <summary>
        /// Raised by RegisterAppInstance only when the server response reports a newer version,
        /// passing its link and force flag through unchanged.
        /// </summary>
        public delegate void NewVersionAvailableEventHandler(string updateLink, bool forceUpdate);
        public event NewVersionAvailableEventHandler NewVersionAvailable;

        /// <summary>
        /// Null until OnAppStarted assigns it.
        /// </summary>
        public AppInstanceModel AppInstance { get; private set; }

        public string Language { get; private set; }

        public string ApiUrlBase { get; private set; }

        public bool RunningInSimulator
        {
            get
            {
                return DeviceInfo.DeviceType == DeviceType.Virtual;
            }
        }

        public BaseHeadset Headset { get; private set; }

        public MainApiClient MainApiClient { get; private set; }

        public UserManager UserManager { get; private set; }

        public SessionManager SessionManager { get; private set; }

        public ScheduleManager ScheduleManager { get; private set; }

        public UserProgramManager UserProgramManager { get; private set; }

        public EventLogManager EventLogManager { get; private set; }

        public MixpanelManager MixpanelManager { get; private set; }

        public AppManager(string apiBaseUrl, BaseHeadset headset, string mixPanelToken, string language)
        {
            Console.WriteLine($"App language: {language}");
            Console.WriteLine($"API base url: {apiBaseUrl}");

            ApiUrlBase = apiBaseUrl;
            Headset = headset;
            Language = language;

            // The suffix is appended as is, so apiBaseUrl must end in a slash: "x/" gives "x/api/"
            // but "x" gives "xapi/".
            MainApiClient = new MainApiClient(ApiUrlBase + "api/");
            // Subscribed before any manager exists, so request errors raised during the
            // construction and Init below are tracked as well.
            MainApiClient.ApiRequestError += MainApiClient_ApiRequestError;

            StorageManager.InitStorage();

            MixpanelManager = new MixpanelManager(mixPanelToken);

            // Creation order follows the constructor arguments: UserManager before the managers
            // that take it, and ScheduleManager before SessionManager.
            UserManager = new UserManager(MainApiClient);
            ScheduleManager = new ScheduleManager(MainApiClient, UserManager);
            SessionManager = new SessionManager(MainApiClient, ScheduleManager, MixpanelManager, language);
            UserProgramManager = new UserProgramManager(MainApiClient, UserManager, language);
            EventLogManager = new EventLogManager(MainApiClient, UserManager);

            // Initialize user manager and log in if user data is stored
            bool usedStoredUserData = Task.Run(async () => await UserManager.Init()).Result;

            // Load cached user program if logged in
            if (UserManager.IsLoggedIn)
            {
                // A restored login raises nothing that reaches UserManager_UserLogin, because it
                // is attached later, so the identity and token are copied here by hand.
                MixpanelManager.UserId = UserManager.CurrentUser.Id;
                MainApiClient.AuthToken = UserManager.AuthToken;

                GetUserTreatmentProgramModel cachedProgramModel = Task.Run(async () => await UserProgramManager.LoadCachedProgram()).Result;
            }

            // Attached only after Init has finished, so no login event raised during Init reaches
            // these handlers.
            UserManager.UserLogin += UserManager_UserLogin;
            UserManager.UserLogOut += UserManager_UserLogOut;

            MainApiClient.UnauthorizedError += MainApiClient_UnauthorizedError;

            Headset.StimulationRampDown += Headset_StimulationRampDown;
            Headset.OnError += Headset_OnError;
            Headset.StimulationStatusChanged += Headset_StimulationStatusChanged;
        }

        /// <summary>
        /// Each call replaces AppInstance with a new model and drops any FCM token set earlier;
        /// RegisterAppInstance then reloads that token from storage.
        /// </summary>
        public void OnAppStarted(string platform, string appId, string version)
        {
            MixpanelManager.TrackAppStart(platform, appId, version);
            AppInstance = new AppInstanceModel
            {
                Platform = platform,
                AppId = appId,
                AppVersion = version
            };

            // Uploads any events still queued from an earlier run.
            EventLogManager.SyncEvents();
        }

        public async Task OnAppClosed()
        {
            // The current session is paused before the user settings are saved.
            SessionManager.PauseCurrentSession();
            await UserManager.SaveUserSettings();
        }

        public async Task OnAppResumed()
        {
            // Refresh headset status
            if (Headset != null && Headset.IsConnected)
            {
                // Status is only read while a headset is present and connected.
                await Headset.ReadStimulationStatus();
            }
        }

        private async void UserManager_UserLogin(UserModel userModel)
        {
            Console.WriteLine("User logged in " + userModel.Email);

            // TrackUserLogin sets the Mixpanel UserId first, so the UserSet call after it already
            // has an identity to attach the properties to.
            MixpanelManager.TrackUserLogin(userModel.Id, userModel.Email);
            MixpanelManager.UserSet(new { ApiUrlBase });

            Microsoft.AppCenter.AppCenter.SetUserId(userModel.Email);

            await RegisterAppInstance();
        }

        private void UserManager_UserLogOut(UserModel userModel)
        {
            // A null user tracks nothing and leaves the Mixpanel UserId as it is.
            if (userModel != null)
            {
                MixpanelManager.TrackUserLogout(userModel.Id);
            }
        }

        private void MainApiClient_ApiRequestError(RequestException ex)
        {
            MixpanelManager.TrackError(ex);
        }

        private void MainApiClient_UnauthorizedError(UnauthorizedException exception)
        {
            MixpanelManager.TrackError(exception);
        }

        /// <summary>
        /// Null or empty tokens are ignored. Otherwise the token is persisted before registering,
        /// so later registrations can reload it from storage.
        /// </summary>
        public async void SetFcmToken(string fcmToken)
        {
            Console.WriteLine("SetFcmToken");

            if (!string.IsNullOrEmpty(fcmToken))
            {
                // Insert storage cache
                await BlobCache.Secure.InsertObject(FcmTokenStorageKey, fcmToken);
                AppInstance.FcmToken = fcmToken;

                await RegisterAppInstance();
            }
        }

        private async Task<string> GetStoredFcmToken()
        {
            string deviceToken = null;

            try
            {
                // A missing key throws KeyNotFoundException, which is caught, so the method
                // returns null.
                deviceToken = await BlobCache.Secure.GetObject<string>(FcmTokenStorageKey);
            }
            catch (System.Collections.Generic.KeyNotFoundException) { }

            return deviceToken;
        }

        /// <summary>
        /// Returns the server response, or null when no user is logged in, no token is found, or an
        /// ApiClientException is thrown; a logged-in user with no stored token gets null and no API
        /// call.
        /// </summary>
        public async Task<AppVersionCheckResponseModel> RegisterAppInstance()
        {
            if (string.IsNullOrWhiteSpace(AppInstance.FcmToken))
            {
                AppInstance.FcmToken = await GetStoredFcmToken();
            }

            if (UserManager.IsLoggedIn && !string.IsNullOrWhiteSpace(AppInstance.FcmToken))
            {
                try
                {
                    var response = await MainApiClient.RegisterAppInstance(AppInstance);
                    if (response.NewVersionAvailable)
                    {
                        NewVersionAvailable?.Invoke(response.UpdateLink, response.ForceUpdate);
                    }
                    return response;
                }
                catch (ApiClientException) { }
            }

            return null;
        }

        #region Headset
        private void Headset_StimulationStatusChanged(HeadsetStimulationStatus status)
        {
            MixpanelManager.TrackHeadsetStatus(status);
        }

        private void Headset_OnError(HeadsetErrorCode error)
        {
            MixpanelManager.TrackHeadsetError(Headset.DeviceSerialNumber, error);
        }

        /// <summary>
        /// StoreEvent reads CurrentUser.Id, so ramp-downs are only logged while a user is logged
        /// in.
        /// </summary>
        private async void Headset_StimulationRampDown()
        {
            if (UserManager.IsLoggedIn)
            {
                await LogStimulationStopEvent();
            }
        }

        private async Task LogStimulationStopEvent()
        {
            // Seconds from the stimulation start to now, in local time: a start 90.5 s ago gives
            // 90.5.
            float duration = (float)DateTime.Now.Subtract(Headset.StimulationStartedDateTime).TotalSeconds;

            // Starts as STIMULATION and switches to TINGLE when the headset reports tingling;
            // Mixpanel and the event log both get the chosen kind and the same duration.
            string eventType = EventModel.EventTypes.STIMULATION;

            if (Headset.IsTingling)
            {
                eventType = EventModel.EventTypes.TINGLE;
                // Mixpanel track tingle event
                MixpanelManager.TrackTingle(Headset.DeviceSerialNumber, duration);
            }
            else
            {
                // Mixpanel track stimulation event
                MixpanelManager.TrackStimulation(Headset.DeviceSerialNumber, duration);
            }

            await EventLogManager.StoreEvent(eventType, duration, Headset.DeviceSerialNumber);
        }

        #endregion
    }
}
