// Stand-in for the treatment service that the app calls at {MainApiUrl}api/v1/, and for its
// sign-up documents at {MainApiUrl}app/sign_up/. A small working replacement, all in memory:
// users and tokens, agreements, the program from program.json with the user's progress, user
// sessions that walk through each session's dialogue, the schedule, stored events with the
// stimulation limit, the app version check and headset tickets.
// Start: dotnet run --project stubs/TreatmentServer -- --urls http://127.0.0.1:5080
// Settings (command line, e.g. --LatestAppVersion 2.0, or configuration): LatestAppVersion,
// UpdateLink, ForceUpdate, NoStimulationLimit (e-mails, comma-separated), ProgramFile.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TreatmentServer
{
    public static class Program
    {
        public static void Main(string[] args) => TreatmentServerHost.Build(args).Run();
    }

    public record Credentials(string username, string password);
    public record Registration(string email, string password);
    public record EmailBody(string email);
    public record AgreementsBody(bool privacy, bool terms_of_use);
    public record NewSession(string timezone, string lang, string session_id);
    public record StatusBody(string status);
    public record TimezoneBody(string timezone);
    public record AppInstanceBody(string platform, string app_version, string app_id, string fcm_token, string apn_token);
    public record EventBody(string user, string event_id, string device, string type, string date_logged, double value, JsonNode data);

    public static class TreatmentServerHost
    {
        // An 8x6 pixel PNG, served for every image path that program.json names.
        static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAgAAAAGCAIAAABxZ0isAAAAEUlEQVR42mOYc+IZVsQwkBIAJTZt4aWZdmMAAAAASUVORK5CYII=");

        static IResult Error(int status, string detail) => Results.Json(new { detail }, statusCode: status);

        // The app sends its build number (e.g. "1"), so a lone number reads as a version too.
        static Version AsVersion(string s) => Version.TryParse(s != null && !s.Contains('.') ? s + ".0" : s, out var v) ? v : null;

        static string BaseUrl(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

        static User Me(HttpContext c) => (User)c.Items["user"];

        static JsonObject SessionJson(UserSession us, IEnumerable<Delivered> messages) => new()
        {
            ["user_session"] = us.Json(),
            ["messages"] = new JsonArray(messages.Select(d => (JsonNode)d.Json()).ToArray()),
            ["activities"] = Store.Activities(us.Program, us),
        };

        /// <summary>Builds the server; start it with Run() or StartAsync() (e.g. with --urls http://127.0.0.1:0, then read Urls).</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var config = app.Configuration;
            var store = new Store(config["ProgramFile"] ?? Path.Combine(Path.GetDirectoryName(typeof(Store).Assembly.Location), "program.json"),
                (config["NoStimulationLimit"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries));
            string latestVersion = config["LatestAppVersion"] ?? "1";
            string updateLink = config["UpdateLink"] ?? "https://example.org/app";
            bool forceUpdate = string.Equals(config["ForceUpdate"], "true", StringComparison.OrdinalIgnoreCase);

            var api = app.MapGroup("/api/v1");

            api.MapPost("/register/", (Registration b) =>
            {
                if (b.email == null || !b.email.Contains('@') || (b.password ?? "").Length < 6)
                    return Error(400, "An e-mail address and a password of at least 6 characters are needed.");
                lock (store.Gate)
                {
                    var user = store.Register(b.email, b.password);
                    return user == null ? Error(409, "This e-mail address is already registered.") : Results.Json(new { email = user.Email }, statusCode: 201);
                }
            });

            api.MapPost("/auth/", (Credentials b) =>
            {
                lock (store.Gate)
                {
                    var token = store.Login(b.username, b.password);
                    return token == null ? Error(400, "Unable to log in with this e-mail address and password.") : Results.Json(new { user = store.Tokens[token].Json(), token });
                }
            });

            // Nothing can be mailed from here: a known address is answered as done.
            api.MapPost("/reset_password/", (EmailBody b) =>
            {
                lock (store.Gate)
                    return store.Users.Any(u => u.Email == b.email?.Trim().ToLowerInvariant())
                        ? Results.Json(new { email = b.email.Trim().ToLowerInvariant() }) : Error(404, "No user has this e-mail address.");
            });

            // Everything else needs "Authorization: Token <token>".
            var secure = api.MapGroup("").AddEndpointFilter(async (context, next) =>
            {
                var header = context.HttpContext.Request.Headers.Authorization.ToString();
                User user = null;
                if (header.StartsWith("Token "))
                    lock (store.Gate)
                        store.Tokens.TryGetValue(header.Substring(6).Trim(), out user);
                if (user == null)
                    return Error(401, "Invalid token.");
                context.HttpContext.Items["user"] = user;
                return await next(context);
            });

            secure.MapPost("/agreements/", (HttpContext c, AgreementsBody b) =>
            {
                lock (store.Gate)
                {
                    Me(c).PrivacyApproved = b.privacy;
                    Me(c).TermsApproved = b.terms_of_use;
                    return Results.Json(new { user = Me(c).Json() });
                }
            });

            // The program's sentences are in one language, so ?lang= does not change them.
            secure.MapGet("/program/", (HttpContext c) =>
            {
                lock (store.Gate)
                    return Results.Json(store.ProgramOf(Me(c)));
            });

            secure.MapPost("/treatment_session/", (HttpContext c, NewSession b) =>
            {
                lock (store.Gate)
                {
                    var ps = store.ProgramSession(b.session_id);
                    if (ps == null)
                        return Error(404, "No program session has this id.");
                    if (ps != store.NextSession(Me(c)))
                        return Error(403, "Only the next session of the program can be started.");
                    if (store.Limited(Me(c), ps, b.timezone))
                        return Error(412, "There has already been a stimulation today.");
                    var sent = new List<Delivered>();
                    var us = store.Start(Me(c), ps, BaseUrl(c), sent);
                    return Results.Json(SessionJson(us, sent));
                }
            });

            secure.MapGet("/treatment_session/{id:int}/", (HttpContext c, int id, string? timezone) =>
            {
                lock (store.Gate)
                {
                    var us = store.Find(Me(c), id);
                    if (us == null)
                        return Error(404, "No such session.");
                    if (us.Status != "finished" && !us.StimulationStarted && store.Limited(Me(c), us.Program, timezone))
                        return Error(412, "There has already been a stimulation today.");
                    return Results.Json(SessionJson(us, us.Messages));
                }
            });

            // The body is the response value as JSON (or empty); the keys of the chosen options
            // are the last path segment, comma-separated.
            secure.MapPut("/treatment_session/{sid:int}/{mid:int}/response/{keys?}", async (HttpContext c, int sid, int mid, string? keys, int? stl) =>
            {
                JsonNode value;
                try
                {
                    var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
                    value = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
                }
                catch (JsonException)
                {
                    return Error(400, "The body is not JSON.");
                }
                lock (store.Gate)
                {
                    var us = store.Find(Me(c), sid);
                    if (us == null)
                        return Error(404, "No such session.");
                    var d = us.Messages.LastOrDefault();
                    if (d == null || d.Id != mid || !d.NeedsResponse || d.Answered != null)
                        return Error(400, "This message is not waiting for a response.");
                    var sent = new List<Delivered>();
                    var error = store.Respond(us, d, (keys ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries), value, stl, BaseUrl(c), sent);
                    if (error != null)
                        return Error(400, error);
                    return Results.Json(new JsonObject
                    {
                        ["messages"] = new JsonArray(sent.Select(m => (JsonNode)m.Json()).ToArray()),
                        ["activities"] = Store.Activities(us.Program, us),
                    });
                }
            });

            secure.MapPut("/treatment_session/{id:int}/status/", (HttpContext c, int id, StatusBody b) =>
            {
                if (b.status is not ("running" or "stopped" or "finished"))
                    return Error(400, "The status must be running, stopped or finished.");
                lock (store.Gate)
                {
                    var us = store.Find(Me(c), id);
                    if (us == null)
                        return Error(404, "No such session.");
                    store.SetStatus(us, b.status);
                    return Results.Json(new { user_session = us.Json() });
                }
            });

            secure.MapGet("/treatment_session/resumable/{programSessionId?}", (HttpContext c, string? programSessionId) =>
            {
                lock (store.Gate)
                {
                    var us = store.Sessions.LastOrDefault(s => s.UserId == Me(c).Id && s.Status != "finished"
                        && (programSessionId == null || (string)s.Program["id"] == programSessionId));
                    return Results.Json(new { session_id = us?.Id.ToString() });
                }
            });

            secure.MapGet("/schedule/", (HttpContext c) =>
            {
                lock (store.Gate)
                    return Results.Json(new { schedule_items = store.Schedule(Me(c)) });
            });

            // Events are kept for the user of the token; one sent again (same event_id) is kept once.
            secure.MapPut("/events/", (HttpContext c, List<EventBody> events) =>
            {
                lock (store.Gate)
                {
                    int stored = 0;
                    foreach (var e in events.Where(e => e != null))
                    {
                        if (e.event_id != null && store.Events.Any(x => x.Id == e.event_id))
                            continue;
                        var logged = DateTimeOffset.TryParse(e.date_logged, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : DateTimeOffset.UtcNow;
                        store.Events.Add(new Event(Me(c).Id, e.event_id, e.device, e.type, logged, e.value, e.data));
                        stored++;
                    }
                    return Results.Json(new { stored });
                }
            });

            secure.MapPost("/stimulation-limit/{deviceId}/", (HttpContext c, string deviceId, TimezoneBody b) =>
            {
                lock (store.Gate)
                {
                    bool allowed = Me(c).NoStimulationLimit || !store.StimulatedToday(Me(c), deviceId, b.timezone);
                    return Results.Json(new { allowed, days_until_stimulation = allowed ? 0 : 1 });
                }
            });

            secure.MapPost("/app_instance/", (AppInstanceBody b) =>
            {
                Version latest = AsVersion(latestVersion), current = AsVersion(b.app_version);
                bool newer = latest != null && current != null ? latest > current : latestVersion != b.app_version;
                return Results.Json(new { new_version_available = newer, update_link = updateLink, force_update = newer && forceUpdate });
            });

            // checksum = userId XOR sequence_number XOR time (unsigned 32-bit).
            secure.MapGet("/ticket/{userId}/", (HttpContext c, uint userId) =>
            {
                lock (store.Gate)
                {
                    if (userId != Me(c).Id)
                        return Error(403, "Tickets are only issued for one's own user id.");
                    store.Tickets.TryGetValue(Me(c).Id, out uint sequence);
                    store.Tickets[Me(c).Id] = ++sequence;
                    uint time = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    return Results.Json(new { ticket = new { userId, sequence_number = sequence, time, checksum = userId ^ sequence ^ time } });
                }
            });

            // The documents are in one language; {lang} (e.g. en-US) picks none.
            app.MapGet("/app/sign_up/{document}/{lang}", (string document, string lang) =>
                store.Data["documents"]?[document] is JsonObject d
                    ? Results.Content($"<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode((string)d["title"])}</title></head>"
                        + $"<body><h1>{WebUtility.HtmlEncode((string)d["heading"])}</h1><p>{WebUtility.HtmlEncode((string)d["text"])}</p></body></html>", "text/html; charset=utf-8")
                    : Results.NotFound());

            app.MapGet("/media/{name}", (string name) =>
                store.DataText.Contains($"\"/media/{name}\"") ? Results.File(Png, "image/png") : Results.NotFound());

            return app;
        }
    }
}
