/*
 * Builds the rows of the program overview list: an empty placeholder row, a section title row and
 * a session row. The session row takes a session model, a completion state and an index, and its
 * constructor turns them into every display string it needs. The text comes from Lang and the
 * background images and color come from Theme, both chosen by session type. Later getters only
 * choose among these stored strings, using either CompletedState or the model's IsCompleted and
 * Startable flags.
 */
using System;
using System.Globalization;
using ValbeVel.Localization;

namespace ValbeVel
{
	/// <summary>
	/// Common base for the rows of the program overview list: placeholders, section titles and
	/// sessions.
	/// </summary>
	public abstract class BaseProgramOverviewViewModel
	{
		/// <summary>
		/// Protected, so a row can only be created as one of the derived types.
		/// </summary>
		protected BaseProgramOverviewViewModel()
		{ }
	}

    /// <summary>
    /// Adds no members, so this row is told apart from the others only by its type.
    /// </summary>
    public class ProgramSessionPlaceholderViewModel : BaseProgramOverviewViewModel
    {
        
    }

	public class ProgramSectionTitleViewModel: BaseProgramOverviewViewModel
    {
        public string Title { get; set; }
    }

    public class ProgramOverviewSessionViewModel : BaseProgramOverviewViewModel
	{
		public TreatmentProgramSessionModel ProgramSession { get; private set; }

        /// <summary>
        /// Passed in separately from ProgramSession.IsCompleted. DateDisplayed and
        /// StatusIconFileName read this value, while the button and status text read the model's
        /// own flags.
        /// </summary>
        public SessionCompletedState CompletedState { get; private set; }

        public int Index { get; private set; }


		public string TitleFormatted { get; private set; }

		public string SubtitleFormatted { get; private set; }
        
        public string DurationFormatted { get; private set; }

        public string ScheduledDateFormatted { get; private set; }

        public string ScheduledDatetimeFormatted { get; private set; }

        public string CompletedDateFormatted { get; private set; }

        public string CompletedDatetimeFormatted { get; private set; }

        /// <summary>
        /// Set only for a session that is not completed, so it stays null otherwise.
        /// </summary>
        public string DaysOffsetFormatted { get; private set; }

        public string StatusFormatted { get; private set; }

        /// <summary>
        /// These three have public setters, so a caller can replace the theme values chosen in the
        /// constructor.
        /// </summary>
        public string BackgroundFileName { get; set; }
        public string SmallBackgroundFileName { get; set; }
		public string BackgroundColor { get; set; }
       
        /// <summary>
        /// A completed session shows its completion date; the next session shows its scheduled date
        /// or else its day offset; an upcoming session shows its offset.
        /// </summary>
        public string DateDisplayed
        {
            get {
                switch (CompletedState) {
                    case SessionCompletedState.Completed:
                        return CompletedDateFormatted;
                    case SessionCompletedState.Next:
                        {
                            if (!IsScheduled)
                                return DaysOffsetFormatted;
                            return ScheduledDateFormatted;
                        }
                    case SessionCompletedState.Upcoming:
                        return DaysOffsetFormatted;
                    default: return String.Empty;
                }
            }
        }

        public string SessionOverviewButtonText
        {
            get {
                // Startable is tested first, so a session that is both startable and completed
                // gets the start text. A session that is neither gets null.
                if (Startable)
                    return Lang.SessionContentPage_Start;
                if (IsCompleted)
                    return Lang.SessionContentPage_Review;
                return null;
            }
        }

        public string StatusIconFileName
        {
            get
            {
				// Only Upcoming and Completed get an icon file. Next and any other state return
				// null.
				switch (CompletedState)
				{
					case SessionCompletedState.Completed:
						return "check_icon.png";
					case SessionCompletedState.Next:
						return null;
					case SessionCompletedState.Upcoming:
						return "lock_white_icon.png";
					default:
						return null;
				}
            }
        }

        /// <summary>
        /// All display text is built once here, so later changes to the session model are not
        /// reflected.
        /// </summary>
        public ProgramOverviewSessionViewModel(TreatmentProgramSessionModel programSession, SessionCompletedState completedState, int index)
		{
			ProgramSession = programSession;
			CompletedState = completedState;
			Index = index;

            // Index is printed as given, for example index 3 with title "Sleep" gives "3. Sleep".
            TitleFormatted = String.Format("{0}. {1}", Index, ProgramSession.Title);
            SubtitleFormatted = ProgramSession.Description;
            

            SmallBackgroundFileName = Theme.TreatmentSessionSmallBackground(ProgramSession.Type);
            BackgroundFileName = Theme.TreatmentSessionBackground(ProgramSession.Type);
            // The Theme color is prefixed with "#" here, so it must be given without one.
            BackgroundColor = "#" + Theme.TreatmentSessionColor(ProgramSession.Type);

            // A duration of zero or less leaves DurationFormatted null rather than empty.
            if (ProgramSession.Duration > 0)
            {
                DurationFormatted = String.Format(Lang.ProgramOverviewSessionViewModel_ProgramSessionDuration, ProgramSession.Duration);
            }

            if (!ProgramSession.IsCompleted)
            {
                if (ProgramSession.DaysOffset > 0)
                {
                    var wayAwayText = Lang.ProgramOverviewSessionViewModel_days;

                    if (ProgramSession.DaysOffset == 1) {
                        wayAwayText = Lang.ProgramOverviewSessionViewModel_day;
                    } 

                    // For an offset of 2 this gives "+2" over the localized word for days; an
                    // offset of zero or less shows "Today".
                    DaysOffsetFormatted = String.Format("+{0}\n{1}", ProgramSession.DaysOffset, wayAwayText);
                }
                else {
                    DaysOffsetFormatted = Lang.ProgramOverviewSessionViewModel_Today;
                }
            }
            
            if (IsScheduled) {
                // Custom format: the day number, then the abbreviated month name on a new line in
                // the current culture. For 5 March in an English culture this gives "5\nMar".
                ScheduledDateFormatted = ProgramSession.ScheduledDatetimeLocal?.ToString("d\nMMM");

                // Adds the culture's short time pattern after day and month. With an "HH:mm"
                // pattern, 5 March at 14:30 gives "5 Mar 14:30".
                ScheduledDatetimeFormatted = ProgramSession.ScheduledDatetimeLocal?.ToString("d MMM " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
            }

            if (IsCompleted)
            {
                // Completed sessions read their date from UserSession, which must therefore be
                // present whenever IsCompleted is true.
                CompletedDateFormatted = ProgramSession.UserSession.DateStoppedLocal.ToString("d\nMMM");

                // MMMM writes the full month name, unlike the abbreviated month in the scheduled
                // strings.
                CompletedDatetimeFormatted = ProgramSession.UserSession.DateStoppedLocal.ToString("d MMMM " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);

                // A completed session clears the duration set above, so its duration is no longer
                // shown.
                DurationFormatted = string.Empty;
            }
            
            if (IsCompleted)
            {
                // The localized prefix and the date are joined with no separator added, so any
                // spacing must be part of the prefix.
                StatusFormatted = Lang.ProgramOverviewSessionViewModel_ProgramOverviewSessionViewModel_Completed_on + CompletedDatetimeFormatted;
            }
            else if (!Startable)
            {
                // Not completed and not startable: the session waits for earlier sessions.
                StatusFormatted = Lang.ProgramOverviewSessionViewModel_ProgramOverviewSessionViewModel_Complete_the_previous_sessions_first;
            }
            else if (Startable)
            {
				// A scheduled time takes priority over the day-offset wording.
				if (IsScheduled)
				{
                    StatusFormatted = Lang.ProgramOverviewSessionViewModel_ProgramOverviewSessionViewModel_Planned_on + ScheduledDatetimeFormatted;
				}
                else
                {
                    switch(ProgramSession.DaysOffset)
                    {
                        // An overdue session (offset below zero) is for today too, as its offset
                        // text shows.
                        case <= 0:
                            StatusFormatted = Lang.ProgramOverviewSessionViewModel_ProgramOverviewSessionViewModel_Do_this_session_today;
                            break;
                        case 1:
                            StatusFormatted = Lang.ProgramOverviewSessionViewModel_ProgramOverviewSessionViewModel_It_is_recommended_you_do_this_tomorrow;
                            break;
                        default:
                            // Reached only for offsets of 2 or more, which are inserted into the
                            // localized template.
                            StatusFormatted = String.Format(Lang.ProgramOverviewSessionViewModel_ProgramOverviewSessionViewModel_It_is_recommended_you_do_this_in__0__days, ProgramSession.DaysOffset);
                            break;
                    }
                }	
            }
		}

        /// <summary>
        /// These three read the model on every access, unlike the formatted strings, which were
        /// fixed in the constructor.
        /// </summary>
        public bool IsScheduled => ProgramSession.ScheduledDatetimeLocal.HasValue;

        public bool IsCompleted => ProgramSession.IsCompleted;

        public bool Startable => ProgramSession.Startable;
        
	}
}
