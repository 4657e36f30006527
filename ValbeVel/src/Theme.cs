/*
 * Holds shared styling values: hex colour strings without a leading '#', font family names and
 * font sizes. Two lookup methods map a session type string to a colour or to a background image
 * file name. Every field is public static and not readonly, so any code can reassign it at
 * runtime. Fields initialised from other fields copy the value once at type initialisation, so a
 * later change to the source field does not carry over.
 */
namespace ValbeVel
{
    public static class Theme
    {
		/// <summary>
		/// Colour values are plain hex digits with no '#' prefix; most have six digits, while the
		/// timeline and overlay entries have eight.
		/// </summary>
		public static string FlowTealLightColor = "4DBAB9";
		public static string FlowYellowLightColor = "F7BE00";
		public static string FlowRedLightColor = "ED625A";
		public static string FlowGreenLightColor = "1F9C7C";
		public static string FlowBlueColor = "21485B";

		#region Fonts
		public static string DefaultFont = "OpenSans";
		public static string DefaultFontLight = "OpenSans-Light";
		public static string DefaultFontBold = "OpenSans-Bold";
		public static string TitleFont = "BrandonGrotesque-Bold";
		#endregion

		#region Colors
		public static string DefaultFontColor = "333333";
		public static string DefaultBackgroundColorDark = "F3F3F3";
		public static string DefaultBackgroundColorLight = "FFFFFF";

		#region Toolbar
		/// <summary>
		/// Static initialisers run in textual order, so TitleFont is already set when this copy is
		/// taken; reassigning TitleFont later leaves ToolbarFont unchanged.
		/// </summary>
		public static string ToolbarFont = TitleFont;
		public static float ToolbarFontSize = 18;
		#endregion

		#region Button
		/// <summary>
		/// Copies FlowTealLightColor's value at initialisation; the two fields are independent
		/// afterwards.
		/// </summary>
		public static string PrimaryButtonColor = FlowTealLightColor;
		public static string PrimaryButtonDisabledColor = "a3b4b4";

		public static string SecondaryButtonColor = FlowYellowLightColor;
		public static string SecondaryButtonDisabledColor = "d4c698";

		public static string PrimaryButtonTitleColor = "FFFFFF";
		public static string PrimaryButtonDisabledTitleColor = "EFEFEF";

		public static string SecondaryButtonTitleColor = "FFFFFF";
		public static string SecondaryButtonDisabledTitleColor = "EFEFEF";
		#endregion


		#region Timeline
		/// <summary>
		/// Eight hex digits rather than six; TimeLineItemComletedColor below copies this value.
		/// </summary>
		public static string TimeLineColor = "28AB5ADD";
		public static string TimeLineColorFuture = "28AB5A60";
		public static string TimeLineItemComletedColor = TimeLineColor;
		public static string TimeLineItemMissedColor = "CCCCCC";
		#endregion

		#region SessionOverview
		public static string TimeLineOverlayColor = "000000BF";
		public static string SessionOverviewBackgroundColor = "000000E0";

		public static string SessionOverviewItemStartedColor = "FFFFFF";
		public static string SessionOverviewItemUnstartedColor = "EEEEEE";
		public static float SessionOverviewItemFontSize = 13;
		#endregion

		#region ChatView

		public static float ChatBubbleFontSize = 14;
		public static string IncomingBubbleColor = "F2F2F2";
		public static string OutgoingBubbleColor = "4dbab9";
		public static string DeselectedBubbleColor = "a3b4b4";

		#endregion

		/// <summary>
		/// Matching is exact and case-sensitive; any other string, including null, falls to the
		/// default colour.
		/// </summary>
		public static string TreatmentSessionColor(string sessionType)
		{
			switch (sessionType)
			{
				case "behavior":
					return "E8B41F";
				case "nutrition":
					return "E48A45";
				case "sleep":
					return "204758";
				case "meditation":
					return "49B2B0";
				case "exercise":
					return "E15F58";
				default:
					return "1D9678";
			}
		}

		/// <summary>
		/// Prefixes the normal file name, so "sleep" gives "small_bg_sleep.png" and an unknown type
		/// gives "small_bg_general.png".
		/// </summary>
		public static string TreatmentSessionSmallBackground(string sessionType)
		{
			return "small_" + TreatmentSessionBackground(sessionType);
		}

		public static string TreatmentSessionBackground(string sessionType)
		{
			switch (sessionType)
			{
				// The key is "behavior" while the file name is "bg_behaviour.png"; the two
				// spellings must be kept paired if either changes.
				case "behavior":
					return "bg_behaviour.png";
				case "nutrition":
					return "bg_nutrition.png";
				case "sleep":
					return "bg_sleep.png";
				case "meditation":
					return "bg_meditation.png";
				case "exercise":
					return "bg_exercise.png";
				default:
					return "bg_general.png";
			}
		}
		#endregion
	}
}
