/*
 * Adds one call that fetches a user's headset ticket from "ticket/<userId>/" and returns the
 * reply's Ticket field.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using Akavache;
using System.Reactive.Linq;
using Newtonsoft.Json;

namespace ValbeVel
{
	public class TicketApiClient : ApiClient
	{
		public TicketApiClient (string apiUrl) : base(apiUrl)
		{
		}

		// Throws an exception if not found.
		public async Task<HeadsetTicket> GetTicket (string userId)
		{
			var url = String.Format ("ticket/{0}/", userId);
			// Failures propagate as the base class's exceptions.
			var result = await PerformRequest<GetTicketResponseModel> (url, "GET", null);
			return result.Ticket;
		}
	}
}
