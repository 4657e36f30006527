// Stand-in for the treatment service (see Program.cs): its state, held in memory, and the walk
// through a program session's dialogue. The program comes from program.json beside the server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace TreatmentServer
{
    public class User
    {
        public int Id;
        public string Email;
        public byte[] Salt, Hash;
        public bool PrivacyApproved, TermsApproved, NoStimulationLimit;

        public JsonObject Json() => new()
        {
            ["id"] = Id.ToString(), ["email"] = Email, ["privacy_approved"] = PrivacyApproved,
            ["terms_of_use_approved"] = TermsApproved, ["no_stimulation_limit"] = NoStimulationLimit,
            ["stimulation_mode"] = "active",
        };
    }

    /// <summary>One message of a dialogue as it was sent in a user session, with the answer.</summary>
    public class Delivered
    {
        public int Id;
        public int Index;           // position in the program session's messages
        public JsonObject Message;  // as served, "id" being this delivery's id
        public string[] Keys;
        public JsonNode Value;
        public int? Stl;
        public DateTimeOffset? Answered;
        // The schedule item of a date answer has an id of its own, a UUID: the app makes the
        // number of its notification from the whole id.
        public readonly string ScheduleItemId = Guid.NewGuid().ToString();

        public string Activity => (string)Message["activity_type"] ?? "base";
        public List<JsonNode> Options => (Message["options"] as JsonArray)?.ToList() ?? new List<JsonNode>();

        // As UserMessageModel.NeedsResponse: a default-options message needs one only when it
        // offers options.
        public bool NeedsResponse => ((string)Message["response_type"] ?? "default-options") != "default-options" || Options.Count > 0;

        public JsonObject Json()
        {
            var m = (JsonObject)Message.DeepClone();
            if (Answered != null)
            {
                m["response_options"] = new JsonArray(Keys.Select(k => Options.First(o => (string)o["key"] == k).DeepClone()).ToArray());
                m["response_value"] = Value?.DeepClone();
            }
            return m;
        }
    }

    public class UserSession
    {
        public int Id, UserId, Index;
        public JsonObject Program;
        public string Status = "running";
        public bool StimulationStarted;
        public DateTimeOffset Started = DateTimeOffset.UtcNow;
        public DateTimeOffset? Stopped;
        public List<Delivered> Messages = new();

        public JsonObject Json() => new()
        {
            ["id"] = Id.ToString(), ["session"] = Store.Pick(Program, "id", "key", "type", "title", "index"),
            ["status"] = Status, ["index"] = Index, ["stimulation_started"] = StimulationStarted,
            ["date_started"] = Started, ["date_stopped"] = Stopped,
        };
    }

    public record Event(int UserId, string Id, string Device, string Type, DateTimeOffset Logged, double Value, JsonNode Data);

    public class Store
    {
        public readonly object Gate = new();
        public readonly string DataText;
        public readonly JsonObject Data;
        public readonly List<User> Users = new();
        public readonly Dictionary<string, User> Tokens = new();
        public readonly List<UserSession> Sessions = new();
        public readonly List<Event> Events = new();
        public readonly Dictionary<int, uint> Tickets = new();
        readonly string[] noLimit;
        int lastId;

        public Store(string dataFile, string[] noStimulationLimitEmails)
        {
            DataText = File.ReadAllText(dataFile);
            Data = JsonNode.Parse(DataText).AsObject();
            noLimit = noStimulationLimitEmails.Select(e => e.Trim().ToLowerInvariant()).ToArray();
        }

        public JsonArray Program => Data["sessions"].AsArray();

        public int NewId() => ++lastId;

        public static JsonObject Pick(JsonObject o, params string[] keys) =>
            new(keys.Where(o.ContainsKey).Select(k => KeyValuePair.Create(k, o[k]?.DeepClone())));

        static JsonNode Field(JsonNode v, string key) => v is JsonObject o ? o[key] : null;

        static bool IsTrue(JsonNode v) => v is JsonValue x && x.TryGetValue(out bool b) && b;

        static DateTimeOffset? Date(JsonNode v) =>
            v is JsonValue x && x.TryGetValue(out string s) && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;

        // Users and tokens

        static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);

        public User Register(string email, string password)
        {
            email = email.Trim().ToLowerInvariant();
            if (Users.Any(u => u.Email == email))
                return null;
            var user = new User { Id = NewId(), Email = email, Salt = RandomNumberGenerator.GetBytes(16), NoStimulationLimit = noLimit.Contains(email) };
            user.Hash = Hash(password, user.Salt);
            Users.Add(user);
            return user;
        }

        public string Login(string email, string password)
        {
            var user = Users.FirstOrDefault(u => u.Email == email?.Trim().ToLowerInvariant());
            if (user == null || password == null || !CryptographicOperations.FixedTimeEquals(user.Hash, Hash(password, user.Salt)))
                return null;
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
            Tokens[token] = user;
            return token;
        }

        // The program and the user's progress through it

        public JsonObject ProgramSession(string id) => Program.OfType<JsonObject>().FirstOrDefault(p => (string)p["id"] == id);

        JsonObject SessionAfter(JsonObject ps)
        {
            int i = Program.IndexOf(ps) + 1;
            return i < Program.Count ? Program[i].AsObject() : null;
        }

        public UserSession Find(User u, int id) => Sessions.FirstOrDefault(s => s.Id == id && s.UserId == u.Id);

        UserSession LatestFinished(User u, JsonObject ps) =>
            Sessions.Where(s => s.UserId == u.Id && s.Program == ps && s.Status == "finished").OrderBy(s => s.Stopped).LastOrDefault();

        public JsonObject NextSession(User u) => Program.OfType<JsonObject>().FirstOrDefault(ps => LatestFinished(u, ps) == null);

        // An activity counts as started once the dialogue has delivered the message it starts at.
        public static JsonArray Activities(JsonObject ps, UserSession us)
        {
            var reached = us?.Messages.Select(d => (string)ps["messages"][d.Index]["id"]).ToHashSet() ?? new HashSet<string>();
            return new JsonArray(ps["activities"].AsArray().Select(a =>
            {
                var activity = Pick(a.AsObject(), "type", "title", "duration", "in_overview");
                activity["started"] = reached.Contains((string)a["from"]);
                return (JsonNode)activity;
            }).ToArray());
        }

        public JsonObject ProgramOf(User u)
        {
            var now = DateTimeOffset.UtcNow;
            var plans = Planned(u).Where(p => p.target != null).ToList();
            var completed = new JsonArray();
            var upcoming = new JsonArray();
            JsonObject next = null;
            DateTimeOffset? lastDone = null;
            int offset = 0;
            foreach (JsonObject ps in Program)
            {
                var o = Pick(ps, "id", "key", "index", "title", "description", "duration", "type", "days_offset");
                var done = LatestFinished(u, ps);
                o["activities"] = Activities(ps, done);
                o["startable"] = done == null && next == null;
                var plan = plans.LastOrDefault(p => p.target == ps);
                if (plan.d != null)
                    o["scheduled_datetime"] = plan.at;
                if (done != null)
                {
                    o["user_session"] = done.Json();
                    completed.Add(o);
                    lastDone = done.Stopped;
                    continue;
                }
                // days_offset in the data counts from the session before; the next session's
                // count runs from when the last one was finished, later ones add up from there.
                int days = (int)ps["days_offset"];
                offset = next == null ? Math.Max(0, days - (int)(now - (lastDone ?? now)).TotalDays) : offset + days;
                o["days_offset"] = offset;
                if (next == null)
                    next = o;
                else
                    upcoming.Add(o);
            }
            return new JsonObject { ["completed_sessions"] = completed, ["next_session"] = next, ["upcoming_sessions"] = upcoming };
        }

        // The dialogue

        public UserSession Start(User u, JsonObject ps, string baseUrl, List<Delivered> sent)
        {
            var us = new UserSession { Id = NewId(), UserId = u.Id, Program = ps, Index = Sessions.Count(s => s.UserId == u.Id && s.Program == ps) + 1 };
            Sessions.Add(us);
            Advance(us, 0, baseUrl, sent);
            return us;
        }

        public void SetStatus(UserSession us, string status)
        {
            us.Status = status;
            us.Stopped = status == "running" ? null : DateTimeOffset.UtcNow;
        }

        // A message or an option may name the message it leads to in "next"; otherwise the
        // dialogue goes on with the following message. An unknown name ends it.
        static int Next(JsonArray messages, int i, JsonNode option)
        {
            var to = (string)option?["next"] ?? (string)messages[i]["next"];
            return to == null ? i + 1 : messages.ToList().FindIndex(m => (string)m["id"] == to);
        }

        // Sends messages from index i on, up to and including the first that needs a response.
        void Advance(UserSession us, int i, string baseUrl, List<Delivered> sent)
        {
            var messages = us.Program["messages"].AsArray();
            for (; i >= 0 && i < messages.Count; i = Next(messages, i, null))
            {
                var d = new Delivered { Id = NewId(), Index = i, Message = Serve(us, messages[i].AsObject(), baseUrl) };
                d.Message["id"] = d.Id.ToString();
                us.Messages.Add(d);
                sent.Add(d);
                if (d.NeedsResponse)
                    return;
            }
            // The dialogue is over. Without stimulation that ends the session (the client reports
            // "finished" only when a stimulation's time runs out).
            if (!us.StimulationStarted && us.Status != "finished")
                SetStatus(us, "finished");
        }

        JsonObject Serve(UserSession us, JsonObject source, string baseUrl)
        {
            var m = (JsonObject)source.DeepClone();
            var now = DateTimeOffset.UtcNow;
            if ((string)m["response_type"] == "datetime" && m["activity_state"] is JsonObject state)
            {
                JsonNode In(string key) => state[key] == null ? null : now.AddHours((double)state[key]);
                m["activity_state"] = new JsonObject
                {
                    ["min_datetime"] = In("min_hours"), ["max_datetime"] = In("max_hours"), ["recommended_datetime"] = In("recommended_hours"),
                };
            }
            if ((string)m["activity_type"] == "madrs-feedback")
                m["activity_state"] = new JsonObject { ["madrs_results"] = MadrsResults(us.UserId) };
            // Media paths in the data point at this server.
            var media = ((m["options"] as JsonArray)?.Select(o => o["media"]) ?? Enumerable.Empty<JsonNode>()).Append(m["media"]);
            foreach (var item in media.OfType<JsonObject>())
                foreach (var key in new[] { "url", "thumbnail_url" })
                    if ((string)item[key] is string path && path.StartsWith('/'))
                        item[key] = baseUrl + path;
            return m;
        }

        // The client sends a madrs answer as MadrsResultModel with only "scores" filled in; the
        // total and the date are made here.
        JsonArray MadrsResults(int userId) => new(
            (from us in Sessions where us.UserId == userId
             from d in us.Messages where d.Activity == "madrs" && Field(d.Value, "scores") is JsonArray
             orderby d.Answered
             let scores = d.Value["scores"].AsArray().Select(s => (int)s).ToArray()
             select (JsonNode)new JsonObject
             {
                 ["datetime"] = d.Answered, ["total_score"] = scores.Sum(), ["scores"] = new JsonArray(scores.Select(s => (JsonNode)s).ToArray()),
             }).ToArray());

        /// <summary>Records the answer to message d and sends what follows; returns an error or null.</summary>
        public string Respond(UserSession us, Delivered d, string[] keys, JsonNode value, int? stl, string baseUrl, List<Delivered> sent)
        {
            var chosen = keys.Select(k => d.Options.FirstOrDefault(o => (string)o["key"] == k)).ToList();
            string type = (string)d.Message["response_type"];
            if (chosen.Contains(null) || keys.Distinct().Count() != keys.Length)
                return "The message has no such option.";
            if (type == "multiple-choice")
            {
                int min = Math.Max((int?)d.Message["min_num_responses"] ?? 1, 1), max = (int?)d.Message["max_num_responses"] ?? -1;
                if (keys.Length < min || (max != -1 && keys.Length > max))
                    return $"Choose from {min} to {max} options.";
            }
            else if (d.Options.Count > 0 && keys.Length != 1)
                return "Choose one option.";
            if (type == "datetime" && Date(Field(value, "datetime")) == null)
                return "A date and time is needed.";
            if (type == "free-text" && !(Field(value, "free_text") is JsonValue text && text.TryGetValue(out string s) && s.Trim() != ""))
                return "A text is needed.";
            if (d.Activity == "madrs" && value != null &&
                !(Field(value, "scores") is JsonArray scores && scores.All(s => s is JsonValue x && x.TryGetValue(out int n) && n >= 0 && n <= 6)))
                return "The scores must be whole numbers from 0 to 6.";

            d.Keys = keys;
            d.Value = value;
            d.Stl = stl;
            d.Answered = DateTimeOffset.UtcNow;
            bool connected = IsTrue(Field(value, "connected"));
            if (d.Activity == "start-stimulation" && connected)
                us.StimulationStarted = true;
            // A headset step that did not connect is asked again.
            var option = chosen.Count == 1 ? chosen[0] : null;
            bool retry = d.Activity is "tingle" or "start-stimulation" && IsTrue(option?["start_external"]) && !connected;
            Advance(us, retry ? d.Index : Next(us.Program["messages"].AsArray(), d.Index, option), baseUrl, sent);
            return null;
        }

        // Schedule items: the user's date answers to schedule-session, schedule-exercise and
        // reminder messages. A schedule-session answer plans the program session after this one.
        IEnumerable<(Delivered d, DateTimeOffset at, JsonObject target)> Planned(User u) =>
            from us in Sessions where us.UserId == u.Id
            from d in us.Messages where d.Activity is "schedule-session" or "schedule-exercise" or "reminder"
            let at = Date(Field(d.Value, "datetime")) where at != null
            orderby d.Answered
            select (d, at.Value, d.Activity == "schedule-session" ? SessionAfter(us.Program) : null);

        public JsonArray Schedule(User u) => new(Planned(u).Select(p => (JsonNode)new JsonObject
        {
            ["id"] = p.d.ScheduleItemId, ["item_type"] = p.d.Activity,
            ["title"] = (string)p.target?["title"] ?? (string)p.d.Message["schedule_item"]?["title"],
            ["text"] = (string)p.d.Message["schedule_item"]?["text"],
            ["date_scheduled"] = p.at, ["remind"] = true,
            ["completed"] = p.target != null ? LatestFinished(u, p.target) != null : p.at <= DateTimeOffset.UtcNow,
        }).ToArray());

        // Stimulation limit: one stimulation a day, the day counted in the given time zone, or in
        // UTC when the name is no known zone (the client sends a zone's display name).

        public bool StimulatedToday(User u, string device, string timezone)
        {
            TimeZoneInfo zone;
            try { zone = TimeZoneInfo.FindSystemTimeZoneById(timezone); }
            catch (Exception) { zone = TimeZoneInfo.Utc; }
            var today = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).Date;
            return Events.Any(e => e.Type == "stimulation" && (e.UserId == u.Id || (device != null && e.Device == device))
                && TimeZoneInfo.ConvertTime(e.Logged, zone).Date == today);
        }

        // Only sessions that stimulate are held back by the limit.
        public bool Limited(User u, JsonObject ps, string timezone) =>
            !u.NoStimulationLimit && ps["activities"].AsArray().Any(a => (string)a["type"] == "start-stimulation") && StimulatedToday(u, null, timezone);
    }
}
