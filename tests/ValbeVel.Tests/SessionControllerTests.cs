/*
 * Tests TreatmentSessionController on its own, with a fixed four-activity list and session id 7,
 * and with its API client pointed at a port where saves fail. State changes are recorded through
 * StateChanged, time left is checked against the activity durations and the stimulation countdown,
 * and message JSON is checked for how activity state and response values are typed from their type
 * fields.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace ValbeVel.Tests
{
    public class SessionControllerTests
    {
        /// <summary>
        /// Welcome and tingle are started, so tingle is the last started activity; tingle is the
        /// only one left out of the overview, and durations are counted in minutes by the time-left
        /// test.
        /// </summary>
        static readonly List<ActivityModel> Activities = new List<ActivityModel>
        {
            new ActivityModel { Type = "base", Title = "Welcome", Duration = 2, DisplayInOverview = true, Started = true },
            new ActivityModel { Type = "tingle", Title = "Tingle", Duration = 3, Started = true },
            new ActivityModel { Type = "start-stimulation", Title = "Stimulation", Duration = 5, DisplayInOverview = true },
            new ActivityModel { Type = "base", Title = "Goodbye", Duration = 4, DisplayInOverview = true },
        };

        // Nothing listens on the discard port, so status saves fail as the controller allows.
        static TreatmentSessionController NewController(string status = "running") =>
            new TreatmentSessionController(new UserSessionModel { Id = "7", Status = status }, Activities, new MainApiClient("http://127.0.0.1:9/api/"));

        [Fact]
        public async Task StateFollowsStimulationAndStop()
        {
            var controller = NewController();
            var states = new List<TreatmentSessionControllerState>();
            controller.StateChanged += states.Add;
            Assert.Equal(TreatmentSessionControllerState.Started, controller.State);

            // Start, pause, start and then Stop twice; the second Stop records no further state,
            // so exactly four changes are listed.
            controller.StartStimulation();
            controller.PauseStimulation();
            controller.StartStimulation();
            await controller.Stop();
            await controller.Stop();

            Assert.Equal(new[] { TreatmentSessionControllerState.Stimulating, TreatmentSessionControllerState.StimulationPaused,
                TreatmentSessionControllerState.Stimulating, TreatmentSessionControllerState.Stopped }, states);
            Assert.Equal("stopped", controller.UserSessionStatus);
            Assert.True(controller.HasStartedStimulation);
            // After a stop, continuing the dialogue throws.
            Assert.Throws<System.Exception>(() => controller.ContinueDialogue());
        }

        [Fact]
        public async Task FinishedSessionIsReadOnly()
        {
            // A session loaded as finished counts as completed, has no time left, refuses
            // responses and keeps its finished status through Stop.
            var controller = NewController("finished");

            Assert.True(controller.CompletedSessionLoaded);
            Assert.Equal(0, controller.CalculateTimeLeft());
            await Assert.ThrowsAsync<System.Exception>(() => controller.RespondToMessage(new UserMessageModel()));
            await controller.Stop();
            Assert.Equal("finished", controller.UserSessionStatus);
        }

        [Fact]
        public void TimeLeftCountsUnstartedActivitiesUntilStimulation()
        {
            var controller = NewController();
            // Tingle (last started) 3 min, stimulation 5 min and its 30-minute countdown.
            Assert.Equal(3 * 60 + 5 * 60 + 1800, controller.CalculateTimeLeft());

            // Once stimulation has started, only the 1800-second countdown is left, and pausing
            // keeps it there.
            controller.StartStimulation();
            controller.PauseStimulation();
            Assert.Equal(1800, controller.CalculateTimeLeft());
        }

        [Fact]
        public void DisplayActivityIsTheLastVisibleStartedOne()
        {
            // Welcome is the display activity because tingle, though started later, is not shown
            // in the overview.
            Assert.Equal("Welcome", NewController().GetCurrentDisplayActivity().Title);
            Assert.True(NewController().HasStimulationActivity());

            // With no activities there is no display activity; a null API client is accepted for
            // this call.
            var empty = new TreatmentSessionController(new UserSessionModel { Status = "running" }, new List<ActivityModel>(), null);
            Assert.Null(empty.GetCurrentDisplayActivity());
        }

        [Fact]
        public async Task QuickResumeCountsDownOnce()
        {
            var controller = NewController();
            // With WaitTime 100 the test expects about ten countdown seconds for the one second
            // waited; the range of 7 to 12 fails if the quick pause and restart left two
            // countdowns running, which would count about twice that.
            controller.StimulationTimer.WaitTime = 100;

            controller.StartStimulation();
            await Task.Delay(30);
            controller.PauseStimulation();
            controller.StartStimulation();
            await Task.Delay(1000);
            controller.PauseStimulation();

            Assert.InRange(1800 - controller.SecondsLeft, 7, 12);
        }

        [Fact]
        public void MessagesTypeTheirStateAndResponseByTheirTypes()
        {
            // activity_state is a JSON string in the first message and an object in the second,
            // while response_value is an object in the first and a string in the second; both
            // forms must be read.
            var messages = JsonConvert.DeserializeObject<List<UserMessageModel>>(@"[
                { ""id"": ""1"", ""text"": ""When?"", ""response_type"": ""datetime"", ""activity_type"": ""schedule-session"",
                  ""activity_state"": ""{\""min_datetime\"": \""2030-01-01T10:00:00Z\""}"",
                  ""response_value"": { ""datetime"": ""2030-01-02T10:00:00Z"" } },
                { ""id"": ""2"", ""text"": ""How?"", ""response_type"": ""free-text"", ""activity_type"": ""madrs"",
                  ""activity_state"": { ""question_texts"": [ { ""title"": ""Mood"", ""text"": ""Rate it"" } ] },
                  ""response_value"": ""{\""free_text\"": \""fine\""}"" },
                { ""id"": ""3"", ""text"": ""Hi"" } ]");

            // The concrete types follow response_type and activity_type: datetime with
            // schedule-session, and free-text with madrs.
            Assert.Equal(2030, ((ScheduleActivityState)messages[0].ActivityState).MinDatetime.Value.Year);
            Assert.Equal(2, ((DatetimeResponseValueModel)messages[0].ResponseValue).Datetime.Day);
            Assert.Equal("Mood", ((MadrsActivityStateModel)messages[1].ActivityState).QuestionTexts[0].Title);
            Assert.Equal("fine", ((FreeTextResponseValueModel)messages[1].ResponseValue).FreeText);
            Assert.True(messages[1].HasResponse);
            // A message without an activity_type reads as base and needs no response.
            Assert.Equal("base", messages[2].ActivityType);
            Assert.False(messages[2].NeedsResponse);
        }
    }
}
