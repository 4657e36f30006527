// Stand-in for the Firebase messaging binding: the base class of an app's messaging service. When
// the phone starts the app's services, the library makes this install's registration token and
// hands it to OnNewToken on a background thread, as it does for a new install. No message comes.
using System;
using System.Threading.Tasks;

namespace Firebase.Messaging
{
    public class FirebaseMessagingService : Android.App.Service
    {
        static readonly string token = Guid.NewGuid().ToString("N");

        public override void OnCreate()
        {
            base.OnCreate();
            Task.Run(() => OnNewToken(token));
        }

        public virtual void OnNewToken(string token)
        {
        }
    }
}
