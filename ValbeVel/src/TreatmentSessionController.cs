/*
 * Runs one treatment session: it holds the message list and activities, counts down a 30-minute
 * stimulation with a one-second Timer, and reports session status through MainApiClient. Each
 * state change goes through UpdateState, which raises StateChanged. The usual path is Started,
 * then Stimulating and StimulationPaused as the user starts and pauses, then Finished when the
 * countdown ends, then DialogueContinued and DialogueEnded; Stop can end it earlier. A session
 * loaded with status "finished" becomes CompletedSessionLoaded, which freezes the state and blocks
 * responses and status saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Threading.Tasks;
using ValbeVel;
using ValbeVel.Localization;

namespace ValbeVel
{
	public class TreatmentSessionController
	{
		#region Message Event Subscription
		public delegate void SessionStateChangedEventHandler(TreatmentSessionControllerState state);
		public delegate void MessageAddedEventHandler(IList<UserMessageModel> messages);
		public delegate void NoMoreMessagesEventHandler();
		public delegate void ActivitiesUpdatedEventHandler(IList<ActivityModel> activities);

		public event SessionStateChangedEventHandler StateChanged;
		public event MessageAddedEventHandler MessagesAdded;
        public event ActivitiesUpdatedEventHandler ActivitiesUpdated;
		#endregion

		/// <summary>
		/// Length in seconds (1800); each timer tick removes one.
		/// </summary>
		public const int STIMULATION_LENGTH = 30 * 60;
		/// <summary>
		/// Tick interval in milliseconds, so one tick equals one second of countdown.
		/// </summary>
		public const int TIMER_TICK = 1000;

		public MainApiClient MainApiClient { get; private set; }

		public UserSessionModel UserSession { get; private set; }


		public List<UserMessageModel> Messages { get; private set; }

        public IList<ActivityModel> Activities{ get; private set; }

		public double SecondsLeft => stimulationTimeLeft;

		public Timer StimulationTimer => stimulationTimer;

        /// <summary>
        /// Stored on UserSession, so when SaveSessionStatus replaces UserSession the value comes
        /// from the server's copy.
        /// </summary>
        public bool HasStartedStimulation { 
            get {
                return UserSession.StimulationStarted;
            }
            private set {
                UserSession.StimulationStarted = value;
            }
        }

		public bool HasMoreMessages { get; private set; }

		public bool CompletedSessionLoaded => State == TreatmentSessionControllerState.CompletedSessionLoaded;

		private readonly Timer stimulationTimer;

		public TreatmentSessionControllerState State { get; private set; } = TreatmentSessionControllerState.Undefined;

		public string UserSessionStatus { get; private set; } = "running";

		/// <summary>
		/// Starts at 1800 for every controller; it is not restored from UserSession.
		/// </summary>
		private double stimulationTimeLeft = STIMULATION_LENGTH;


		/// <summary>
		/// The initial state is set here, before any handler can subscribe, so listeners must read
		/// State rather than wait for the first StateChanged.
		/// </summary>
		public TreatmentSessionController(UserSessionModel userSession, IList<ActivityModel> activities, MainApiClient apiClient)
		{
			UserSession = userSession;
            UserSessionStatus = userSession.Status;
			this.MainApiClient = apiClient;
            Activities = activities;
			Messages = new List<UserMessageModel>(50);

			// The timer is created stopped; it starts only in StartStimulation.
			stimulationTimer = new Timer(TIMER_TICK);
			stimulationTimer.Elapsed += StimulationTimer_Elapsed;

			if (UserSessionStatus == "finished")
			{
				UpdateState(TreatmentSessionControllerState.CompletedSessionLoaded);
			}
			else
			{
				UpdateState(TreatmentSessionControllerState.Started);
			}
		}

		/// <summary>
		/// Appends to Messages, then raises MessagesAdded with only the new batch.
		/// </summary>
		public void AddMessages(IList<UserMessageModel> messages)
		{
			Messages.AddRange(messages);

			MessagesAdded?.Invoke(messages);
		}


		/// <summary>
		/// Once the state is CompletedSessionLoaded, every call throws, even for the same state.
		/// Setting an unchanged state raises no event.
		/// </summary>
		private void UpdateState(TreatmentSessionControllerState newState)
		{
			if (State == TreatmentSessionControllerState.CompletedSessionLoaded)
			{
				throw new Exception("Cannot change state of a completed session under review.");
			}

			if(newState != State)
			{
				State = newState;
				StateChanged?.Invoke(State);
			}
		}
        
		/// <summary>
		/// Each tick takes one second off the countdown. At 0 it stops the timer, moves to
		/// Finished, marks the status "finished" and saves it; exactly 1800 ticks are needed from a
		/// fresh start.
		/// </summary>
		private async void StimulationTimer_Elapsed(object sender, EventArgs e)
		{
			stimulationTimeLeft--;
			if (stimulationTimeLeft <= 0)
			{
				stimulationTimer.Stop();
				UpdateState(TreatmentSessionControllerState.Finished);
				UserSessionStatus = "finished";
				await SaveSessionStatus();
			}
		}

		/// <summary>
		/// With 1350 of 1800 seconds left, this gives 1 - 0.75 = 0.25.
		/// </summary>
		public float PercentDone => (float)(1 - (stimulationTimeLeft / STIMULATION_LENGTH));

		public bool IsStimulating()
		{
			return State == TreatmentSessionControllerState.Stimulating;
		}

		public bool IsFinished()
		{
			return State == TreatmentSessionControllerState.Finished;
		}

		public bool IsUserSessionFinished()
		{
			return UserSessionStatus == "finished";
		}

		public bool IsContinueDialogue()
		{
			return State == TreatmentSessionControllerState.DialogueContinued;
		}

		/// <summary>
		/// The timer starts only from Started or StimulationPaused, but HasStartedStimulation is
		/// set in every state. Timer.Start is not awaited; a fresh Start ends any earlier timer
		/// loop.
		/// </summary>
		public void StartStimulation()
		{
			if (State == TreatmentSessionControllerState.StimulationPaused 
			    || State == TreatmentSessionControllerState.Started)
			{
				stimulationTimer.Start();
				UpdateState(TreatmentSessionControllerState.Stimulating);
			}
            HasStartedStimulation = true;

        }

		public void PauseStimulation()
		{
			if (State == TreatmentSessionControllerState.Stimulating)
			{
				stimulationTimer.Stop();
				UpdateState(TreatmentSessionControllerState.StimulationPaused);
			}
		}

		/// <summary>
		/// Does nothing when already Stopped or CompletedSessionLoaded. A status already "finished"
		/// by the countdown is kept and not saved again.
		/// </summary>
		public async Task Stop()
		{
			if (State != TreatmentSessionControllerState.Stopped && State != TreatmentSessionControllerState.CompletedSessionLoaded)
			{
				stimulationTimer.Stop();
				UpdateState(TreatmentSessionControllerState.Stopped);
				if (!IsUserSessionFinished())
				{
					UserSessionStatus = "stopped";
					await SaveSessionStatus();
				}
			}
		}

		/// <summary>
		/// Allowed only from Finished; otherwise it throws.
		/// </summary>
		public void ContinueDialogue()
		{
			if (State == TreatmentSessionControllerState.Finished)
			{
				if(State != TreatmentSessionControllerState.DialogueContinued)
					UpdateState(TreatmentSessionControllerState.DialogueContinued);
			}
			else
			{
				throw new Exception("Cannot continue dialogue if session not finished.");
			}
		}

		/// <summary>
		/// Sends the selected option keys and value to the server. It applies any returned
		/// activities and appends returned messages. When the server sends nothing, or its last
		/// message needs no response, it marks the dialogue over: before stimulation has started
		/// the state becomes Finished, and during DialogueContinued it becomes DialogueEnded.
		/// </summary>
		public async Task RespondToMessage(UserMessageModel message)
		{
			if (CompletedSessionLoaded)
			{
				throw new Exception("Cannot respond to finished session");
			}

			try
			{
				string[] selectedOptions = null;

				if (message.SelectedOptions != null && message.SelectedOptions.Count > 0)
				{
					List<string> selectedOptionKeys = new List<string>(message.SelectedOptions.Count);
					foreach (var option in message.SelectedOptions)
					{
						selectedOptionKeys.Add(option.key);
					}
					selectedOptions = selectedOptionKeys.ToArray();
				}

                SessionMessageResponseModel response;
                if (this.HasStartedStimulation)
                    response = await MainApiClient.RespondToTreatmentSessionMessage(UserSession.Id, message.Id, selectedOptions, message.ResponseValue, (int) SecondsLeft);
                else
                    response = await MainApiClient.RespondToTreatmentSessionMessage(UserSession.Id, message.Id, selectedOptions, message.ResponseValue, -1);

                if (response.activities != null)
                {
                    Activities = response.activities;
                    ActivitiesUpdated?.Invoke(Activities);
                }


                HasMoreMessages = (response.messages != null && response.messages.Count > 0);
                bool noResponseNeeded = false;
                if (HasMoreMessages)
                {
                    AddMessages(response.messages);

                    // Only the last message of the batch decides whether a reply is still
                    // expected.
                    var lastMessage = response.messages[response.messages.Count - 1];
                    noResponseNeeded = !lastMessage.NeedsResponse;
                }

                if (HasMoreMessages == false || noResponseNeeded == true)
                {
					HasMoreMessages = false;

                    if (HasStartedStimulation == false)
                    {
                        UpdateState(TreatmentSessionControllerState.Finished);
						return;
                    }

					if (IsContinueDialogue())
					{
						UpdateState(TreatmentSessionControllerState.DialogueEnded);
					}
                }
            }
			catch (ApiClientException e)
			{

				throw e;
			}
		}

		/// <summary>
		/// Puts the current status and replaces UserSession with the server's copy. An
		/// ApiClientException is swallowed, leaving the local status unsent; other exceptions
		/// propagate.
		/// </summary>
		public async Task SaveSessionStatus()
		{
            if (!CompletedSessionLoaded)
			{
				try
				{
					UserSession = (await MainApiClient.PutTreatmentSessionStatus(UserSession.Id, UserSessionStatus)).user_session;
				}
				catch (ApiClientException)
				{
					
				}
			}
		}

		/**
		 * Calculates how much time is left on the session
		 */
		public int CalculateTimeLeft()
		{
			if (CompletedSessionLoaded)
			    return 0;

			// After stimulation starts, only the countdown counts.
			if (HasStartedStimulation)
			{
				return (int)Math.Round(stimulationTimeLeft);
			}

			// Before stimulation, durations in minutes times 60 are summed: the started activity
			// just before the first unstarted one, then unstarted ones up to the first
			// "start-stimulation", plus the countdown. Example: A started 5 min, B unstarted 10
			// min, C unstarted "start-stimulation" 2 min gives 300 + 600 + 120 + 1800 = 2820.
			double timeLeft = 0;
				
			if (Activities != null)
			{
				ActivityModel lastActivity = null;
				foreach (ActivityModel activity in Activities)
				{
					if (!activity.Started)
					{
						if (lastActivity != null && lastActivity.Started)
						{
							timeLeft += lastActivity.Duration * 60;
							if (lastActivity.Type == "start-stimulation")
							{
								timeLeft += (int)Math.Round(stimulationTimeLeft);
								break;
							}
						}

						timeLeft += activity.Duration * 60;

						if (activity.Type == "start-stimulation")
						{
							timeLeft += (int)Math.Round(stimulationTimeLeft);
							break;
						}
					}

					lastActivity = activity;
				}
			}

			return (int)Math.Round(timeLeft);
		}

		/// <summary>
		/// Defaults to the first activity shown in the overview. On reaching an unstarted or final
		/// activity, it returns the latest displayed activity before it if that one has started. It
		/// returns null for a null or empty list, or when no activity is displayed.
		/// </summary>
		public ActivityModel GetCurrentDisplayActivity()
		{
			if (Activities != null && Activities.Count > 0)
			{
				ActivityModel currentActivity = null;
				ActivityModel lastStartedActivity = null;
				foreach (ActivityModel activity in Activities)
				{
					if (activity.DisplayInOverview && currentActivity == null)
					{
						currentActivity = activity;
					}
					if (!activity.Started || Activities[Activities.Count - 1].Equals(activity))
					{
						if (lastStartedActivity != null && lastStartedActivity.Started)
						{
							currentActivity = lastStartedActivity;
							break;
						}
					}
					if (activity.DisplayInOverview)
					{
						lastStartedActivity = activity;
					}
				}
			    return currentActivity;
			}
			return null;
		}

        /// <summary>
        /// Returns false for a null list, and true as soon as any activity has type
        /// "start-stimulation".
        /// </summary>
        public bool HasStimulationActivity()
		{
            if (Activities != null)
				foreach (ActivityModel activityModel in Activities)
				{
					if (activityModel.Type == "start-stimulation")
						return true;
				}
			return false;
		}
	}
}
