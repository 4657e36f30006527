/*
 * Sends analytics events and people properties to Mixpanel through one client, running each call
 * on a background task so callers do not wait. UserId holds the current identity. Signup and login
 * set it, logout clears it, and it can also be assigned from outside. SendEvent attaches UserId
 * when it is set and sends anonymously otherwise, while UserSet does nothing without it. The typed
 * Track methods build anonymous objects that the client serializes with Json.NET. TrackError also
 * reports to App Center Crashes by default.
 */
using System;
using System.Threading.Tasks;
using Mixpanel;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using Microsoft.AppCenter.Crashes;

namespace ValbeVel
{
    //https://developer.mixpanel.com/docs

    public class MixpanelManager
    {
        private readonly MixpanelClient mixpanelClient;

        public string UserId { get; set; }

        public MixpanelManager(string mixpanelToken)
        {
            mixpanelClient = new MixpanelClient(mixpanelToken);

            // These settings go on the shared global config rather than on this client, so they
            // apply to every Mixpanel client in the process.
            var mixpanelConfig = MixpanelConfig.Global;
            mixpanelConfig.ErrorLogFn = LogMixpanelErrors;
            mixpanelConfig.SerializeJsonFn = JsonConvert.SerializeObject;
        }

        public void TrackAppStart(string platform, string appId, string version)
        {
            // The app start event is sent either way, but its people properties are only recorded
            // if UserId is already set.
            SendEvent(TrackingEvent.APP_START, new { user = "1", platform, app_version = version, app_id = appId });
            UserSet(new { Platform = platform, AppVersion = version, AppId = appId });
        }

        public void TrackUserSignup(string userId, string email)
        {
            // UserId is assigned before sending, so the signup event and the properties below both
            // carry the new user.
            UserId = userId;
            SendEvent(TrackingEvent.USER_SIGNUP, new { user = "1" });
            UserSet(new { Email = email, Name = email });
        }

        public void TrackUserLogin(string userId, string email)
        {
            UserId = userId;
            SendEvent(TrackingEvent.USER_LOGIN, new { user = "1" });
            UserSet(new { Email = email, Name = email });
        }

        /// <summary>
        /// The logout event is queued while UserId is still set, and SendEvent reads UserId when
        /// it is called, so clearing it straight after still sends the event for the user.
        /// </summary>
        public void TrackUserLogout(string userId)
        {
            SendEvent(TrackingEvent.USER_LOGOUT, new { });
            UserId = null;
        }

        public void TrackViewShown(string viewName)
        {
            SendEvent(TrackingEvent.VIEW_SHOWN, new { view = viewName });
        }

        public void TrackSessionStatusChanged(string sessionKey, string status, int index)
        {
            SendEvent(TrackingEvent.SESSION_STATUS_CHANGED, new { status, id = sessionKey, index });
        }

        /// <summary>
        /// Passing appCenter as false sends the error to Mixpanel only; the message field holds the
        /// exception's full ToString text.
        /// </summary>
        public void TrackError(Exception ex, bool appCenter = true)
        {
            if (appCenter)
            {
                Crashes.TrackError(ex);
            }
            SendEvent(TrackingEvent.ERROR, new { message = ex.ToString(), stackTrace = ex.StackTrace });
        }

        public void TrackDebugEvent(string eventName, object data)
        {
            // The event name is prefixed: "sync" is sent as "DEBUG: sync", and data is passed on
            // unchanged.
            SendEvent($"DEBUG: {eventName}", data);
        }

        public void TrackStimulation(string device, float duration)
        {
            SendEvent(TrackingEvent.STIMULATION, new { device, duration });

            var peopleSetData = new
            {
                LastStimulationDevice = device
            };

            // Records the last stimulating device as a person property, skipped while no user is
            // set.
            UserSet(peopleSetData);
        }

        public void TrackTingle(string device, float duration)
        {
            SendEvent(TrackingEvent.TINGLE, new { device, duration });

            var peopleSetData = new
            {
                LastTingleDevice = device
            };

            UserSet(peopleSetData);
        }

        public void TrackNotificationsAllowed(bool allowed)
        {
            SendEvent(TrackingEvent.NOTIFICATIONS_ALLOWED, new { allowed });
        }

        public void TrackVideoStart(string videoId)
        {
            SendEvent(TrackingEvent.VIDEO_START, new { videoId });
        }

        public void TrackVideoEnd(string videoId)
        {
            SendEvent(TrackingEvent.VIDEO_END, new { videoId });
        }

        public void TrackHeadsetError(string deviceId, HeadsetErrorCode errorCode)
        {
            // Sends the error code both as its numeric enum value and as its member name.
            SendEvent(TrackingEvent.HEADSET_ERROR, new
            {
                device = deviceId,
                errorCode = (int)errorCode,
                message = errorCode.ToString()
            });
        }

        public void TrackHeadsetStatus(HeadsetStimulationStatus status)
        {
            SendEvent(TrackingEvent.HEADSET_STATUS, new
            {
                status = status.ToString()
            });
        }

        public void SendEvent(TrackingEvent trackingEvent, object data)
        {
            // The event name is the enum member name, so TrackingEvent.APP_START is sent as
            // "APP_START".
            SendEvent(trackingEvent.ToString(), data);
        }

        /// <summary>
        /// UserId is read when this is called, not when the task runs, so a later login or logout
        /// does not change which identity is attached.
        /// </summary>
        public void SendEvent(string eventId, object data)
        {
            string userId = UserId;
            Task.Run(() =>
            {
                if (userId != null)
                {
                    mixpanelClient.Track(eventId, userId, data);
                }
                else
                {
                    // Without an identity the event is tracked anonymously.
                    mixpanelClient.Track(eventId, data);
                }
            });
        }

        /// <summary>
        /// People properties need an identity, so this does nothing while no user is set. The
        /// identity is the one set when this is called.
        /// </summary>
        public void UserSet(object data)
        {
            string userId = UserId;
            if (userId != null)
            {
                Task.Run(() =>
                {
                    mixpanelClient.PeopleSet(userId, data);
                });
            }
        }

        private void LogMixpanelErrors(string message, Exception exception)
        {
            // Only the message is printed; the exception argument is not written out.
            Console.WriteLine($"Mixpanel error: {message}");
        }
    }
}
