using Android.App;
using Firebase.Messaging;

namespace Flow.Forms.Droid
{
    /// <summary>
    /// Receives the device's push token and hands it to the app, which registers its instance with
    /// the server. The app has started before a token arrives.
    /// </summary>
    [Service]
    public class PushTokenService : FirebaseMessagingService
    {
        public override void OnNewToken(string token)
        {
            base.OnNewToken(token);
            App.AppManager.SetFcmToken(token);
        }
    }
}
