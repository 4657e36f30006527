// Stand-in for the Mixpanel analytics client: each event or people update is serialized with
// MixpanelConfig.Global.SerializeJsonFn, recorded in Sent and printed as one line; nothing leaves
// the machine.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Mixpanel
{
    public class MixpanelConfig
    {
        public static MixpanelConfig Global { get; } = new MixpanelConfig();

        public Func<object, string> SerializeJsonFn { get; set; }

        public Action<string, Exception> ErrorLogFn { get; set; }
    }

    public class MixpanelClient
    {
        /// <summary>Everything sent by any client, oldest first: "track EVENT DATA" or "people_set ID DATA".</summary>
        public static ConcurrentQueue<string> Sent { get; } = new ConcurrentQueue<string>();

        public MixpanelClient(string token)
        {
        }

        public Task<bool> Track(string @event, object properties) => Send("track " + @event, properties);

        public Task<bool> Track(string @event, object distinctId, object properties) => Send("track " + @event + " " + distinctId, properties);

        public Task<bool> PeopleSet(object distinctId, object properties) => Send("people_set " + distinctId, properties);

        static Task<bool> Send(string what, object properties)
        {
            try
            {
                var line = what + " " + MixpanelConfig.Global.SerializeJsonFn(properties);
                Sent.Enqueue(line);
                Console.WriteLine("Mixpanel: " + line);
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                MixpanelConfig.Global.ErrorLogFn?.Invoke(what, e);
                return Task.FromResult(false);
            }
        }
    }
}
