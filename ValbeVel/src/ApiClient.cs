/*
 * Wraps one HttpClient to call a versioned JSON API: each request's URI is ApiBaseUrl plus a
 * resource path, PerformRequest sends it, and a successful body is deserialized with Json.NET.
 * Transport failures, 401 replies and other non-success replies each raise their own event and
 * then throw NetworkException, UnauthorizedException or RequestException. AuthToken is the shared
 * state: it puts a Token authorization header on every later request, and a 401 reply clears it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using System.Net.Cache;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using Akavache;
using System.Reactive.Linq;
using Newtonsoft.Json;


namespace ValbeVel
{
	public class ApiClient
	{
		/// <summary>
		/// Single client reused for every request; its default headers carry the auth token.
		/// </summary>
		HttpClient client;

		public delegate void NetworkErrorEventHandler (NetworkException exception);

		public delegate void RequestErrorEventHandler (RequestException exception);

		public delegate void UnauthorizedErrorEventHandler (UnauthorizedException exception);

		public event NetworkErrorEventHandler NetworkError;

		public event UnauthorizedErrorEventHandler UnauthorizedError;

		public event RequestErrorEventHandler ApiRequestError;

		string authToken;


		/// <summary>
		/// Setting a token makes every later request send "Authorization: Token &lt;value&gt;";
		/// setting null removes the header.
		/// </summary>
		public string AuthToken {
			get {
				return authToken;
			}
			set {
				authToken = value;
				if (authToken != null) {
					client.DefaultRequestHeaders.Authorization = new
					    AuthenticationHeaderValue ("Token", value);
				} else {
					client.DefaultRequestHeaders.Authorization = null;
				}
			}
		}

		public string ApiBaseUrl { get; }

		public string ApiVersion { get; } = "v1";

		public ApiClient (string apiUrl)
		{
			// apiUrl must end with a slash: "base/" becomes "base/v1/", while "base" would become
			// "basev1/".
			ApiBaseUrl = apiUrl + ApiVersion + "/";

			// Replies over 256000 bytes or slower than 15 seconds fail inside PerformRequest's try
			// block, so they surface as NetworkException.
			client = new HttpClient {
				MaxResponseContentBufferSize = 256000,
				Timeout = TimeSpan.FromSeconds (15)
			};
		}

		public Uri GetUri (string resource)
		{
			return new Uri (ApiBaseUrl + resource);
		}

		public Uri GetUri (string resource, Dictionary<string, string> parameters)
		{
			return new Uri (ApiBaseUrl + resource + "?" + EncodeUrlParameters (parameters));
		}

		/// <summary>
		/// Keys are joined as they are and only values are URL-encoded, so {"lang":"en","q":"a b"}
		/// gives "lang=en&amp;q=a+b". An empty dictionary gives an empty string, and GetUri then
		/// ends in a bare "?".
		/// </summary>
		public static string EncodeUrlParameters (Dictionary<string, string> parameters)
		{
			var sb = new StringBuilder ();

			foreach (var entry in parameters) {
				if (sb.Length > 0)
					sb.Append ("&");
				sb.Append (entry.Key + "=" + WebUtility.UrlEncode (entry.Value));
			}

			return sb.ToString ();
		}

		/// <summary>
		/// GET sends requestData as query parameters, so it accepts only a Dictionary&lt;string,
		/// string&gt; or null. POST and PUT send it as a UTF-8 JSON body, or with no body when it
		/// is null. Any other method is rejected.
		/// </summary>
		protected async Task<T> PerformRequest<T> (string resourceUrl, string method, object requestData)
		{
			string resultString = "";
			HttpResponseMessage response;

			try {
				if (method == "GET") {
					if (requestData != null) {
						var dict = requestData as Dictionary<string, string>;
						if (dict == null)
							throw new ApiClientException ("For GET requests requestData must be Dictionary<string, string>", resourceUrl);
						response = await client.GetAsync (GetUri (resourceUrl, dict));
					} else {
						response = await client.GetAsync (GetUri (resourceUrl));
					}
				} else {
					StringContent httpContent = null;
					if (requestData != null) {
						httpContent = new StringContent (JsonConvert.SerializeObject (requestData), Encoding.UTF8, "application/json");
					}
					if (method == "POST") {
						response = await client.PostAsync (GetUri (resourceUrl), httpContent);
					} else if (method == "PUT") {
						response = await client.PutAsync (GetUri (resourceUrl), httpContent);
					} else {
						throw new ApiClientException ("Unsupported method " + method, resourceUrl);
					}
				}

				resultString = await response.Content.ReadAsStringAsync ();

			} catch (Exception ex) {
				var nex = new NetworkException ("Network error: " + ex.Message, resourceUrl, ex);
				NetworkError?.Invoke (nex);
				throw nex;
			}

			// Event handlers run before the exception is thrown, so they see the failure even when
			// the caller catches it.
			if (response != null && response.IsSuccessStatusCode) {
				return JsonConvert.DeserializeObject<T> (resultString);
			} else if (response != null && response.StatusCode == HttpStatusCode.Unauthorized) {
				// Clearing the token also removes the header, so later requests go out
				// unauthenticated until a new token is set.
				AuthToken = null;
				var uex = new UnauthorizedException (resourceUrl, resultString, response);
				UnauthorizedError?.Invoke (uex);
				throw uex;
			} else {
				var rex = new RequestException (resourceUrl, resultString, response);
				ApiRequestError?.Invoke (rex);
				throw rex;
			}
		}

	}

	public class ApiClientException : Exception
	{
		public string ResourceUrl { get; set; }

		public ApiClientException (string message, string resourceUrl) : base (message)
		{
			this.ResourceUrl = resourceUrl;
		}

		public ApiClientException (string message, string resourceUrl, Exception inner) : base (message, inner)
		{
			this.ResourceUrl = resourceUrl;
		}
	}

	public class NetworkException : ApiClientException
	{
		public NetworkException (string message, string resourceUrl, Exception inner) : base (message, resourceUrl, inner)
		{

		}
	}

	public class RequestException : ApiClientException
	{
		public HttpResponseMessage Response { get; }

		/// <summary>
		/// The response body becomes the exception message.
		/// </summary>
		public RequestException (string resourceUrl, string responseString, HttpResponseMessage response) : base(responseString, resourceUrl)
		{
			this.Response = response;
		}
	}

	public class UnauthorizedException : RequestException
	{
		public UnauthorizedException (string resourceUrl, string responseString, HttpResponseMessage response) :
			base (resourceUrl, responseString, response)
		{
		}
	}

	public class StimulationLimitExceededException : RequestException
	{
		public StimulationLimitExceededException (string resourceUrl, string responseString, HttpResponseMessage response) :
			base (resourceUrl, responseString, response)
		{
		}
	}

}
