// Stand-in for Plugin.LocalNotification: the notifications the app schedules are recorded in
// Scheduled; none is shown.
using System;
using System.Collections.Concurrent;

namespace Plugin.LocalNotification
{
    public class NotificationRequest
    {
        public int NotificationId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public DateTime? NotifyTime { get; set; }

        public AndroidOptions Android { get; set; } = new AndroidOptions();
    }

    public class AndroidOptions
    {
        public string IconName { get; set; }
    }

    public class NotificationCenter
    {
        public static NotificationCenter Current { get; } = new NotificationCenter();

        public ConcurrentQueue<NotificationRequest> Scheduled { get; } = new ConcurrentQueue<NotificationRequest>();

        /// <summary>
        /// NotifyTime is never read here, while the plugin uses it as the time to show the
        /// notification.
        /// </summary>
        public void Show(NotificationRequest request) => Scheduled.Enqueue(request);
    }
}
