// Stand-in for App Center's Analytics and Crashes: the start, the user id and each tracked error
// are recorded in Sent and printed as one line; nothing leaves the machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static ConcurrentQueue<string> Sent { get; } = new ConcurrentQueue<string>();

        public static void Start(string appSecret, params Type[] services) => Record("start " + string.Join(",", Array.ConvertAll(services, s => s.Name)));

        public static void SetUserId(string userId) => Record("user " + userId);

        internal static void Record(string line)
        {
            Sent.Enqueue(line);
            Console.WriteLine("AppCenter: " + line);
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null) =>
            AppCenter.Record("error " + exception.GetType().Name + ": " + exception.Message);
    }
}
