/*
 * Exposes each API endpoint as one async method over ApiClient.PerformRequest. Each method builds
 * a resource path and body, sends them, and returns the deserialized reply or one field of it.
 * Authorize stores the returned token in AuthToken, and that token then authenticates all later
 * requests from this client. The two treatment-session calls turn a 412 reply into
 * StimulationLimitExceededException; every other failure propagates as the base class throws it.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Net.NetworkInformation;
using Akavache;
using System.Reactive.Linq;
using Newtonsoft.Json;

namespace ValbeVel
{
	public class MainApiClient : ApiClient
	{
		public MainApiClient (string apiUrl) : base(apiUrl)
		{
		}

		public async Task<AuthResponseModel> Authorize (string email, string password)
		{
			var postData = new Dictionary<string, string> {
				{ "username", email },
				{ "password", password }
			};

			var result = await PerformRequest<AuthResponseModel> ("auth/", "POST", postData);
			// If the reply has no token, this sets null and so removes any previous Authorization
			// header.
			AuthToken = result.token;

			return result;
		}

		public async Task<RegisterResponseModel> Register (string email, string password)
		{
			var postData = new Dictionary<string, string> {
				{ "email", email },
				{ "password", password }
			};

			return await PerformRequest<RegisterResponseModel> ("register/", "POST", postData);
		}

		public async Task<object> SetAgreements ()
		{
			// Both flags are always sent as true. A bool dictionary works here because POST bodies
			// are serialized as JSON, unlike GET parameters.
			var postData = new Dictionary<string, bool> {
				{ "privacy", true },
				{ "terms_of_use", true },
			};

			return await PerformRequest<object> ("agreements/", "POST", postData);
		}

		public async Task<object> ResetPassword (string email)
		{
			// The email is lower-cased before sending, so a null email throws
			// NullReferenceException here, before any request goes out.
			var postData = new Dictionary<string, string> {
				{ "email", email.ToLower() }
			};

			return await PerformRequest<object>("reset_password/", "POST", postData);
		} 

		public async Task<TreatmentSessionResponseModel> CreateTreatmentSession (string timezoneName, string lang, string sessionId)
		{
			var postData = new Dictionary<string, string> {
				{ "timezone", timezoneName },
				{ "lang", lang },
				{ "session_id", sessionId },
			};

            try {
				return await PerformRequest<TreatmentSessionResponseModel>("treatment_session/", "POST", postData);
            } catch(RequestException ex) {
                if (ex.Response.StatusCode == HttpStatusCode.PreconditionFailed)
                {
                    // ex.Message is the response body, so the new exception keeps the server's
                    // reply text.
                    throw new StimulationLimitExceededException(ex.ResourceUrl, ex.Message, ex.Response);
                }
                throw ex;
            }
		}

		public async Task<TreatmentSessionResponseModel> GetTreatmentSession (string userSessionId, string timezoneName)
		{
			// For this GET the dictionary becomes the query string, e.g.
			// "treatment_session/<id>/?timezone=UTC".
			var postData = new Dictionary<string, string> {
				{ "timezone", timezoneName },
			};

			try
            {
				string url = String.Format("treatment_session/{0}/", userSessionId);
				return await PerformRequest<TreatmentSessionResponseModel>(url, "GET", postData);
			}
            catch (RequestException ex)
            {
				if (ex.Response.StatusCode == HttpStatusCode.PreconditionFailed)
				{
					throw new StimulationLimitExceededException(ex.ResourceUrl, ex.Message, ex.Response);
				}
				throw ex;
			}
		}

		/// <summary>
		/// Builds the path step by step: session "s1", message "m2", option keys ["a","b"] and
		/// stimulationTimeLeft 30 give "treatment_session/s1/m2/response/a,b/?stl=30". The default
		/// of -1 leaves out the stl query, and responseValue is sent as the JSON body.
		/// </summary>
		public async Task<SessionMessageResponseModel> RespondToTreatmentSessionMessage(string sessionId, string userMessageId, string[] optionKeys, object responseValue, int stimulationTimeLeft = -1) {

			var url = String.Format("treatment_session/{0}/{1}/response/", sessionId, userMessageId);

			if (optionKeys != null) {
				url = String.Format("{0}{1}/", url, String.Join(",", optionKeys));
			}

			if (stimulationTimeLeft != -1) {
				url = String.Format("{0}?stl={1}", url, stimulationTimeLeft);
			}

			return await PerformRequest<SessionMessageResponseModel>(url, "PUT", responseValue);
		}

		public async Task<PutSessionStatusResponseModel> PutTreatmentSessionStatus (string sessionId, string status)
		{
			var postData = new Dictionary<string, string> {
				{ "status", status },
			};

			var url = String.Format("treatment_session/{0}/status/", sessionId);
			return await PerformRequest<PutSessionStatusResponseModel>(url, "PUT", postData);
		}

		public async Task<String> GetResumableTreatmentSession (string sessionId)
		{
			var url = "treatment_session/resumable/";
			// A null sessionId requests "treatment_session/resumable/" without naming a session.
			if (sessionId != null) {
				url = String.Format ("{0}{1}/", url, sessionId);
			}
			var result = await PerformRequest<GetResumableTreatmentSessionResponseModel> (url, "GET", null);
			return result.SessionId;
		}

		public async Task<GetScheduleResponseModel> GetSchedule ()
		{
			return await PerformRequest<GetScheduleResponseModel>("schedule/", "GET", null);
		}

		public async Task<LogEventResponseModel> PutEvents(List<EventModel> events)
		{
			// The whole events list is sent as a JSON array body.
			return await PerformRequest<LogEventResponseModel>("events/", "PUT", events);
		}

		public async Task<Boolean> GetStimulationAllowed(string deviceId, string timezoneName)
		{
			var url = String.Format("stimulation-limit/{0}/", deviceId);
			var dic = new Dictionary<string, string>()
			{
				{ "timezone", timezoneName },
			};

			// Unlike the GET calls above, this one sends the timezone in a JSON POST body.
			var result = await PerformRequest<StimulationLimitResponseModel>(url, "POST", dic);

			return result.Allowed;
		}

		public async Task<GetUserTreatmentProgramModel> GetUserTreatmentProgram(string lang=null)
		{
            string url;
			// lang goes into the query as given, e.g. "program/?lang=en".
			if (lang != null)
			{
				url = String.Format("program/?lang={0}", lang);
			}
			else
			{
				url = "program/";
			}
			return await PerformRequest<GetUserTreatmentProgramModel>(url, "GET", null);
		}

		public async Task<AppVersionCheckResponseModel> RegisterAppInstance(AppInstanceModel appInstance)
		{
			// A null field in appInstance is serialized as a JSON null, not dropped.
			var postData = new Dictionary<string, string> {
				{ "platform", appInstance.Platform },
				{ "app_version", appInstance.AppVersion },
				{ "app_id", appInstance.AppId },
				{ "fcm_token", appInstance.FcmToken },
				{ "apn_token", appInstance.ApnToken },
			};

			return await PerformRequest<AppVersionCheckResponseModel>("app_instance/", "POST", postData);
		}
	}
}
