/*
 * Declares the data shapes exchanged with the server API as JSON through Newtonsoft.Json. Most
 * members use JsonProperty names, and a few map by their own property names. Several classes add
 * read-only properties that convert stored offsets to local time or sum up state. UserMessageModel
 * keeps its activity_state and response_value payloads raw and, once deserialization completes,
 * turns them into typed objects chosen by its ActivityType and ResponseType strings. HeadsetTicket
 * also packs into and out of a fixed 16-byte binary layout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValbeVel
{
    public class ActivityModel
    {
        [JsonProperty("started")]
        public bool Started { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("duration")]
        public double Duration { get; set; }

        [JsonProperty("in_overview")]
        public bool DisplayInOverview { get; set; }
    }

    /// <summary>
    /// Only AppId has an explicit JSON name; the other properties are matched by their property
    /// names as written, such as AppVersion.
    /// </summary>
    public class AppInstanceModel
    {
        [JsonProperty("app_id")]
        public string AppId { get; set; }

        public string AppVersion { get; set; }

        public string Platform { get; set; }

        public string FcmToken { get; set; }

        public string ApnToken { get; set; }
    }

    /// <summary>
    /// Property names are lowercase on purpose so they match the JSON keys directly without
    /// JsonProperty attributes.
    /// </summary>
    public class EventModel
    {
        public static class EventTypes
        {
            public const string STIMULATION = "stimulation";
            public const string TINGLE = "tingle";
        }

        public string user { get; set; }
        public string event_id { get; set; }
        public string device { get; set; }
        public string type { get; set; }
        public string date_logged { get; set; }
        public float value { get; set; }
        public Object data { get; set; }
    }

    /// <summary>
    /// Four unsigned 32-bit fields laid out back to back form the 16-byte binary ticket; the byte
    /// order is that of BitConverter, which follows the running machine's endianness.
    /// </summary>
    public class HeadsetTicket
    {
        [JsonProperty("userId")]
        public uint UserId; // 4 bytes
        [JsonProperty("sequence_number")] 
        public uint SequenceNumber; // 4 bytes
        [JsonProperty("time")]
        public uint Time; // 4 bytes
        [JsonProperty("checksum")]
        public uint Checksum; // 4 bytes

        public HeadsetTicket()
        {
        }

        /// <summary>
        /// Needs at least 12 bytes, because the first three reads take offsets 0, 4 and 8, and
        /// BitConverter throws if fewer are left. A 12-byte array leaves Checksum at 0; only an
        /// array of exactly 16 bytes fills it from offset 12.
        /// </summary>
        public HeadsetTicket(byte[] bytes)
        {
            UserId = BitConverter.ToUInt32(bytes, 0);
            SequenceNumber = BitConverter.ToUInt32(bytes, 4);
            Time = BitConverter.ToUInt32(bytes, 8);

            if (bytes.Length == 16) {
                Checksum = BitConverter.ToUInt32(bytes, 12);
            }
        }

        /// <summary>
        /// Writes each field into its own 4-byte slot in the same order the byte constructor reads
        /// them, so passing the result back to that constructor gives equal fields.
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] bytes = new byte[16];
            Array.Copy(BitConverter.GetBytes(UserId), 0, bytes, 0, 4);
            Array.Copy(BitConverter.GetBytes(SequenceNumber), 0, bytes, 4, 4);
            Array.Copy(BitConverter.GetBytes(Time), 0, bytes, 8, 4);
            Array.Copy(BitConverter.GetBytes(Checksum), 0, bytes, 12, 4);
            return bytes;
        }

        public override string ToString()
        {
            return string.Format("[HeadsetTicket] UserId: {0}, SeqNumber: {1}, Time: {2}, Checksum: {3}", UserId, SequenceNumber, Time, Checksum);
        }
    }

    /// <summary>
    /// The lowercase id has no attribute and is matched to the JSON key "id" by name.
    /// </summary>
    public class ScheduleItemModel
    {

        public string id { get; set; }

        [JsonProperty("item_type")]
        public string ItemType { get; set; }

        [JsonProperty("completed")]
        public bool Completed { get; set; }

        [JsonProperty("remind")]
        public bool Remind { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("date_scheduled")]
        public DateTimeOffset DateScheduled { get; set; }
        /// <summary>
        /// Same instant as DateScheduled, re-expressed in the device's local offset for display; it
        /// is computed on each read and not serialized separately.
        /// </summary>
        public DateTimeOffset LocalDateScheduled
        {
            get {
                return DateScheduled.ToLocalTime();
            }
        }
    }


    /// <summary>
    /// Uses lowercase snake_case property names so the JSON keys map directly, and questions holds
    /// the per-question breakdown behind total_score.
    /// </summary>
    public class SelfTestModel
    {
        public int total_score { get; set; }

        public DateTimeOffset date_responded { get; set; }

        public DateTimeOffset LocalDateResponded
        {
            get {
                return date_responded.ToLocalTime();
            }
        }

        public IList<SelfTestQuestionModel> questions { get; set; }
    }

    public class SelfTestQuestionModel
    {
        public string question_text { get; set; }
        public string question_key { get; set; }
        public string response_text { get; set; }
        public string response_key { get; set; }
        public int score { get; set; }
    }

    public class UserMessageModel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("options")]
        public IList<MessageResponseOptionModel> Options { get; set; }

        [JsonProperty("response_options")]
        public IList<MessageResponseOptionModel> SelectedOptions { get; set; }

        [JsonProperty("media")]
        public MessageMediaContent Media;

        /// <summary>
        /// Returns the first entry of SelectedOptions, or null when that list is null or empty, so
        /// callers that expect one answer need not index the list.
        /// </summary>
        public MessageResponseOptionModel SelectedOption
        {
            get
            {
                if (SelectedOptions != null && SelectedOptions.Count > 0)
                    return SelectedOptions[0];
                return null;
            }
        }

        /// <summary>
        /// The lower bound is MinNumResponses raised to at least 1, and a MaxNumResponses of -1
        /// means no upper bound. With both at their -1 defaults, 0 fails and 1 or 50 pass; with min
        /// 2 and max 3, 1 fails, 2 and 3 pass, 4 fails; with min 0, 0 still fails.
        /// </summary>
        public bool ValidateNumResponses(int numResponses)
        {
            return numResponses >= Math.Max(MinNumResponses, 1) && (numResponses <= MaxNumResponses || MaxNumResponses == -1);
        }

        public UserMessageModel RetryMessage { get; set; }

        public bool HasResponded { get; set; }

        public bool HasResponse
        {
            // && binds tighter than ||, so this is true when at least one selected option exists,
            // or when ResponseValue was set, whatever the options hold.
            get => SelectedOptions != null && SelectedOptions.Count > 0 || ResponseValue != null;
        }

        public bool NeedsResponse
        {
            // Only the default "default-options" type can need no response, and only when it
            // offers no options; any other ResponseType always needs one.
            get => ResponseType != "default-options" || (Options != null && Options.Count > 0);
        }

        [JsonProperty("response_type")]
        public string ResponseType { get; set; } = "default-options";


        /// <summary>
        /// Receives the raw response_value JSON, which may be a nested object or a string holding
        /// JSON; DeserializeResponseValue converts it into ResponseValue.
        /// </summary>
        [JsonProperty("response_value")]
        public Object _responseValue { get; set; }

        public Object ResponseValue { get; set; }


        [JsonProperty("activity_type")]
        public string ActivityType { get; set; } = "base";

        /// <summary>
        /// Receives the raw activity_state JSON in either object or string form;
        /// DeserializeActivityState converts it into ActivityState.
        /// </summary>
        [JsonProperty("activity_state")]
        public Object _activity_state { get; set; }

        public Object ActivityState { get; set; }

        [JsonProperty("min_num_responses")]
        public int MinNumResponses { get; set; } = -1;

        [JsonProperty("max_num_responses")]
        public int MaxNumResponses { get; set; } = -1;


        /// <summary>
        /// A string payload is parsed again into a JObject, while any other payload is cast to
        /// JObject. The typed class is picked by ActivityType, and an unmatched type leaves
        /// ActivityState as it was. Any exception from parsing, casting or conversion, such as a
        /// JSON array in the payload, is caught and ActivityState is left unchanged.
        /// </summary>
        private void DeserializeActivityState()
        {
            if (_activity_state != null)
            {
                try
                {
                    JObject stateJson;

                    if (_activity_state is string)
                    {
                        stateJson = JsonConvert.DeserializeObject<JObject>((string)_activity_state);
                    }
                    else
                    {
                        stateJson = (JObject)_activity_state;
                    }

                    // Three activity types share one state shape carrying the min, max and
                    // recommended datetimes.
                    if (ActivityType == "schedule-session" || ActivityType == "schedule-exercise" || ActivityType == "reminder")
                    {
                        ActivityState = stateJson.ToObject<ScheduleActivityState>();
                    }
                    else if (ActivityType == "game-nback")
                    {
                        ActivityState = stateJson.ToObject<GameActivityState>();
                    } 
                    else if (ActivityType == "timed")
                    {
                        ActivityState = stateJson.ToObject<TimedActivityState>();
                    } 
                    else if (ActivityType == "madrs")
                    {
                        ActivityState = stateJson.ToObject<MadrsActivityStateModel>();
                    } 
                    else if (ActivityType == "madrs-feedback")
                    {
                        ActivityState = stateJson.ToObject<MadrsFeedbackActivityState>();
                    }

                }
                catch (ArgumentNullException)
                {

                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Works like DeserializeActivityState but keys off ResponseType: only "datetime" and
        /// "free-text" produce a typed ResponseValue, other types leave it unset, and any
        /// conversion error is swallowed the same way.
        /// </summary>
        private void DeserializeResponseValue()
        {
            if (_responseValue != null)
            {
                try
                {
                    JObject valueJson;

                    if (_responseValue is string)
                    {
                        valueJson = JsonConvert.DeserializeObject<JObject>((string)_responseValue);
                    }
                    else
                    {
                        valueJson = (JObject)_responseValue;
                    }

                    if (ResponseType == "datetime")
                    {
                        ResponseValue = valueJson.ToObject<DatetimeResponseValueModel>();
                    }
                    else if (ResponseType == "free-text")
                    {
                        ResponseValue = valueJson.ToObject<FreeTextResponseValueModel>();
                    }

                }
                catch (ArgumentNullException)
                {

                }
                catch (Exception)
                {

                }
            }
        }


        /// <summary>
        /// Newtonsoft.Json calls this after every JSON property is filled in, so ActivityType and
        /// ResponseType are already known whatever order their keys had in the JSON.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            DeserializeActivityState();
            DeserializeResponseValue();
        }
    }

    public class ScheduleActivityState
    {
        [JsonProperty("min_datetime")]
        public DateTimeOffset? MinDatetime { get; set; }

        [JsonProperty("max_datetime")]
        public DateTimeOffset? MaxDatetime { get; set; }

        [JsonProperty("recommended_datetime")]
        public DateTimeOffset? RecommendedDatetime { get; set; }
    }

    public class GameActivityState
    {
        [JsonProperty("num_rounds")]
        public int NumRounds { get; set; }

        [JsonProperty("game_type")]
        public string GameType { get; set; }
    }

    public class TimedActivityState
    {
        [JsonProperty("length")]
        public int Length { get; set; }
    }

    public class MadrsActivityStateModel
    {
        [JsonProperty("question_texts")]
        public IList<MadrsQuestionTextModel> QuestionTexts { get; set; }
    }

    public class MadrsFeedbackActivityState
    {
        [JsonProperty("madrs_results")]
        public IList<MadrsResultModel> MadrsResults { get; set; }
    }


    public class MadrsQuestionTextModel
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        /// <summary>
        /// Responses reuses this same type, so answer choices carry their own title and text and
        /// could nest further.
        /// </summary>
        [JsonProperty("responses")]
        public IList<MadrsQuestionTextModel> Responses { get; set; }
    }

    public class MadrsResultModel
    {
        [JsonProperty("datetime")]
        public DateTimeOffset Datetime { get; set; }

        [JsonProperty("total_score")]
        public int TotalScore { get; set; }

        /// <summary>
        /// The nine-zero default stands only when the JSON has no "scores" key; a supplied array
        /// replaces it at whatever length it has.
        /// </summary>
        [JsonProperty("scores")]
        public int[] Scores { get; set; } = new int[9];
    }

    public class MessageResponseOptionModel
    {
        public string key { get; set; }

        public string text { get; set; }

        /// <summary>
        /// order, primary and the other lowercase members map to JSON keys by name, and keep the
        /// defaults shown when the key is absent.
        /// </summary>
        public int order { get; set; } = 0;

        public bool primary { get; set; } = false;

        [JsonProperty("start_external")]
        public bool StartExternal { get; set; } = false;

        [JsonProperty("media")]
        public MessageMediaContent Media;
    }
    public class MessageMediaContent
    {
	    [JsonProperty("key")]
	    public string Key { get; set; }

	    [JsonProperty("title")]
	    public string Title { get; set; }

	    [JsonProperty("description")]
	    public string Description { get; set; }

	    [JsonProperty("provider")]
	    public string Provider { get; set; }

	    [JsonProperty("provider_id")]
	    public string ProviderId { get; set; }

	    [JsonProperty("url")]
	    public string Url { get; set; }

	    [JsonProperty("thumbnail_url")]
	    public string ThumbnailUrl { get; set; }

        /// <summary>
        /// Only the "youtube" provider counts as video; the comparison is exact and case-sensitive.
        /// </summary>
        public bool IsVideo
        {
            get {
                return Provider == "youtube";
            }
        }

        /// <summary>
        /// True for exactly three provider strings; any other or null provider leaves the media
        /// non-tappable.
        /// </summary>
        public bool IsTappable
        {
            get {
                return Provider == "youtube" || Provider == "link" || Provider == "image-store";
            }
        }

    }

    public class ConnectHeadsetResponseValueModel
    {
        [JsonProperty("connected")]
        public bool Connected { get; set; }

        [JsonProperty("device_id")]
        public string DeviceId { get; set; }

        [JsonProperty("battery_level")]
        public int BatteryLevel { get; set; }

        [JsonProperty("error_code")]
        public int ErrorCode { get; set; }
    }

    public class FreeTextResponseValueModel
    {
        [JsonProperty("free_text")]
        public string FreeText { get; set; }
    }

    public class DatetimeResponseValueModel
    {
        [JsonProperty("datetime")]
        public DateTimeOffset Datetime { get; set; }
    }

    public class UserModel
    {
        /// <summary>
        /// String values of the stimulation_mode field; GetHeadsetStimulationMode maps them onto
        /// HeadsetStimulationModes.
        /// </summary>
        public static class UserStimulationModes
        {
            public const string ACTIVE = "active";
            public const string LOW_ACTIVE = "low-active";
            public const string ZERO = "zero";
            public const string SHAM = "sham";
            public const string NONE = "none";
        }
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("privacy_approved")]
        public bool PrivacyApproved { get; set; }

        [JsonProperty("terms_of_use_approved")]
        public bool TermsOfUseApproved { get; set; }

        [JsonProperty("no_stimulation_limit")]
        public bool NoStimulationLimit { get; set; }

        [JsonProperty("stimulation_mode")]
        public string StimulationMode { get; set; } = UserStimulationModes.ACTIVE;

        /// <summary>
        /// False only for the "none" mode; callers should check this before
        /// GetHeadsetStimulationMode, which throws on that mode.
        /// </summary>
        public bool ShouldStimulate
        {
            get => StimulationMode != UserStimulationModes.NONE;
        }

        /// <summary>
        /// The three named modes map to their headset counterparts and "none" throws. Any other
        /// string, including "active", an unknown value or null, falls through to Active.
        /// </summary>
        public HeadsetStimulationModes GetHeadsetStimulationMode () {
            switch (StimulationMode) {
                case UserStimulationModes.LOW_ACTIVE:
                    return HeadsetStimulationModes.LowActive;
                case UserStimulationModes.ZERO:
                    return HeadsetStimulationModes.Zero;
                case UserStimulationModes.SHAM:
                    return HeadsetStimulationModes.Sham;
                case UserStimulationModes.NONE:
                    throw new Exception("User should not stimulate (StimulationMode is NONE)");
                default:
                    return HeadsetStimulationModes.Active;
            }
        }
    }

    public class TreatmentSessionModel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("index")]
        public int Index { get; set; }
    }


    public class UserSessionModel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("session")]
        public TreatmentSessionModel Session { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("index")]
        public int Index { get; set; }

        [JsonProperty("stimulation_started")]
        public bool StimulationStarted { get; set; }

        [JsonProperty("date_started")]
        public DateTimeOffset DateStartedUtc { get; set; }

        [JsonProperty("date_stopped")]
        public DateTimeOffset? DateStoppedUtc { get; set; }


        public DateTimeOffset DateStartedLocal
        {
            get => DateStartedUtc.ToLocalTime();
        }

        /// <summary>
        /// A null stop date becomes DateTimeOffset.MinValue before local conversion, so callers get
        /// a value instead of null and must treat MinValue as "not stopped".
        /// </summary>
        public DateTimeOffset DateStoppedLocal
        {
            get => DateStoppedUtc.GetValueOrDefault(DateTimeOffset.MinValue).ToLocalTime();
        }
    }


    public class TreatmentProgramSessionModel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("index")]
        public int Index { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("duration")]
        public int Duration { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("startable")]
        public bool Startable { get; set; }

        [JsonProperty("user_session")]
        public UserSessionModel UserSession { get; set; }

        /// <summary>
        /// A session counts as completed whenever the server attached a user session, whatever that
        /// session's own status says.
        /// </summary>
        public bool IsCompleted
        {
            get => UserSession != null;
        }

        /// <summary>
        /// Scheduled means not yet completed and holding a scheduled datetime, so a completed
        /// session is never reported as scheduled even if it still has a date.
        /// </summary>
        public bool IsScheduled
        {
            get => !IsCompleted && ScheduledDatetimeUtc.HasValue;
        }

        [JsonProperty("activities")]
        public IList<ActivityModel> Activities { get; set; }

        [JsonProperty("scheduled_datetime")]
        public DateTimeOffset? ScheduledDatetimeUtc { get; set; }

        public DateTimeOffset? ScheduledDatetimeLocal
        {
            // Null stays null; otherwise the UTC value is shown in the device's local offset.
            get => ScheduledDatetimeUtc?.ToLocalTime();
        }


        [JsonProperty("days_offset")]
        public int DaysOffset { get; set; }
    }

    public class UserStatsModel
    {
        public IList<MadrsResultModel> MadrsResults { get; set; }
    }

    public class MadrsTestResultModel
    {
        [JsonProperty("score")]
        public int Score { get; set; }

        [JsonProperty("test_datetime")]
        public DateTimeOffset TestDatetime { get; set; }

        public DateTimeOffset TestDatetimeLocal
        {
            get => TestDatetime.ToLocalTime();
        }
    }
}
