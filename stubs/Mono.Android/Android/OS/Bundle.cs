// Stand-in for Android's Bundle (Mono.Android): the string values that intents carry as extras.
using System.Collections.Generic;

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public string GetString(string key) => strings.TryGetValue(key, out var value) ? value : null;

        public void PutString(string key, string value) => strings[key] = value;
    }
}
