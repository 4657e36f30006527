/*
 * Response shapes that Json.NET fills from the API's replies. Lower-case properties match the JSON
 * names directly, and JsonProperty attributes map snake_case names onto PascalCase members.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValbeVel
{
	public class AuthResponseModel
	{
		public UserModel user { get; set; }

		public string token { get; set; }
	}

	public class RegisterResponseModel
	{
		public string email { get; set; }
	}

	/// <summary>
	/// Returned both when a session is created and when an existing one is fetched.
	/// </summary>
	public class TreatmentSessionResponseModel
	{
		public UserSessionModel user_session { get; set; }
		public IList<UserMessageModel> messages { get; set; }
		public IList<ActivityModel> activities { get; set; }
	}

	public class SessionMessageResponseModel
	{
		public IList<UserMessageModel> messages { get; set; }
		public IList<ActivityModel> activities { get; set; }
	}

	public class PutSessionStatusResponseModel
	{
		public UserSessionModel user_session { get; set; }
	}

	public class GetScheduleResponseModel
	{
		[JsonProperty("schedule_items")]
		public IList<ScheduleItemModel> ScheduleItems { get; set; }
	}

	/// <summary>
	/// Has no members; PerformRequest still deserializes the reply into it, so callers learn only
	/// whether the call succeeded.
	/// </summary>
	public class LogEventResponseModel
	{

	}

	/// <summary>
	/// These are public fields, not properties, and Json.NET fills them the same way through the
	/// attributes. GetStimulationAllowed reads only Allowed.
	/// </summary>
	public class StimulationLimitResponseModel
	{
		[JsonProperty("allowed")]
		public bool Allowed;

		[JsonProperty("days_until_stimulation")]
		public int DaysUntilStimulation;
	}

	public class GetResumableTreatmentSessionResponseModel
	{
		[JsonProperty("session_id")]
		public String SessionId { get; set; }
	}

	public class GetTicketResponseModel
	{
		[JsonProperty("ticket")]
		public HeadsetTicket Ticket { get; set; }
	}

	public class GetUserTreatmentProgramModel
	{
		[JsonProperty("completed_sessions")]
		public IList<TreatmentProgramSessionModel> CompletedSessions { get; set; }

		[JsonProperty("next_session")]
		public TreatmentProgramSessionModel NextSession { get; set; }

        [JsonProperty("upcoming_sessions")]
		public IList<TreatmentProgramSessionModel> UpcomingSessions { get; set; }
	}

    /// <summary>
    /// Returned by RegisterAppInstance.
    /// </summary>
    public class AppVersionCheckResponseModel
    {
        [JsonProperty("new_version_available")]
        public bool NewVersionAvailable { get; set; }

        [JsonProperty("update_link")]
        public string UpdateLink { get; set; }

        [JsonProperty("force_update")]
        public bool ForceUpdate { get; set; }
    }


}
