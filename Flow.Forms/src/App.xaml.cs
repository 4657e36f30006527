/*
 * Application entry class. The constructor registers platform services, picks a real or mock
 * headset, builds the shared AppManager and picks the first page from login and agreement state,
 * then subscribes to version, logout and reminder events. Lifecycle overrides pass start, resume
 * and sleep to AppManager, and sleep is skipped while an external YouTube activity is showing.
 * Reminder events become local notifications once the reminder permission has been checked and, if
 * needed, requested.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValbeVel;
using Xamarin.Essentials;
using static Microsoft.AppCenter.Analytics.Analytics;
using static Microsoft.AppCenter.Crashes.Crashes;
using Plugin.Multilingual;
using ValbeVel.Localization;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Plugin.LocalNotification;

namespace Flow.Forms
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class App : Application
	{
		public static App Instance { get; private set; }

		public static AppManager AppManager { get; private set; }

		public static PageController PageController { get; private set; }
		
		/// <summary>
		/// Set only for the duration of ShowYouTubeActivity and read by OnSleep.
		/// </summary>
		private bool isShowingExternalActivity = false;

		public App()
		{
			Instance = this;

			InitializeComponent();

			DependencyService.Register<INativePages>();
            DependencyService.Get<ILocalize>().SetSupportedLocale();
			// Emulators and simulators report DeviceType.Virtual and get the MockHeadset, while
			// physical devices use CrossHeadset.
			var headsetBase = DeviceInfo.DeviceType != DeviceType.Virtual ? (BaseHeadset)(new CrossHeadset()) : new MockHeadset();
			var locale = CrossMultilingual.Current.CurrentCultureInfo.Name;
			// AppManager must exist before SetStartPageFromLoginState, which reads its
			// UserManager, and before the event subscriptions below.
			AppManager = new AppManager(Config.MainApiUrl, headsetBase, Config.MixpanelToken, locale);
			SetStartPageFromLoginState();
			AppManager.NewVersionAvailable += AppManager_NewVersionAvailable;
			AppManager.UserManager.UserLogOut += UserManager_UserLogOut;
			AppManager.ScheduleManager.ReminderReceived += ScheduleManager_ReminderReceived;
		}

		void SetStartPageFromLoginState()
        {
			if (AppManager.UserManager.IsLoggedIn)
            {
				// A logged-in user who has not approved the agreements is sent to the sign-up
				// agreement page instead of the overview.
				PageController = AppManager.UserManager.HasApprovedAgreements ? new PageController(new OverviewRootPage()) : new PageController(new SignUpAgreementPage());
			}
            else
            {
				PageController = new PageController(new StartPage());
			}
            MainPage = PageController;
        }

        void UserManager_UserLogOut(UserModel user)
        {
			((PageController)MainPage).ShowStartPage();
		}

		protected override void OnStart()
		{
			// Handle when your app starts
			Microsoft.AppCenter.AppCenter.Start($"android={Config.AndroidAppCenterToken};" +
				  "uwp={Your UWP App secret here};" +
				  "ios={Your iOS App secret here}",
				  typeof(Microsoft.AppCenter.Analytics.Analytics), typeof(Microsoft.AppCenter.Crashes.Crashes));
			AppManager.OnAppStarted(Device.RuntimePlatform, AppInfo.PackageName, AppInfo.BuildString);
		}

		async void AppManager_NewVersionAvailable(string updateLink, bool forceUpdate)
		{
			bool didLeavePlayStore;
			//default is that user always has to update
			if (forceUpdate)
            {
				//code continues after this string, the dialog is just there to show that an update is required
				UserDialogs.Instance.Alert(title: Lang.App_Update_required, message: Lang.App_Update_required_message, okText: Lang.App_Update);
				didLeavePlayStore = true;
			}
			else
            {
				// ConfirmAsync returns true only when the user picks the update button, so "not
				// now" skips opening the link.
				didLeavePlayStore = await UserDialogs.Instance.ConfirmAsync(title: Lang.App_Update_available, message: Lang.App_Update_required_message, okText: Lang.App_Update, cancelText: Lang.App_Not_now);
			}

			if (didLeavePlayStore)
			{
				// In the forced case the alert above is not awaited, so the update link opens
				// while the dialog is still showing.
				Launcher.TryOpenAsync(updateLink);
			}
		}

		protected override async void OnResume()
		{
			await AppManager.OnAppResumed();
		}

		protected override async void OnSleep()
		{
			//When we show YouTube in an external activity, we would send another AppClosed when closig the YouTube Activity (because the app is "closed"), so prevent that
			if(!isShowingExternalActivity)
				await AppManager.OnAppClosed();
		}

		/// <summary>
		/// Returns whether the native player reported the video as finished, or false if it threw.
		/// </summary>
		public async Task<bool> ShowYouTubeActivity(string videoId)
        {
			AppManager.MixpanelManager.TrackVideoStart(videoId);
			var videoFinished = false;
			try
			{
				// Raised before the activity starts, so the OnSleep it triggers does not report
				// the app as closed.
				isShowingExternalActivity = true;
				videoFinished = await DependencyService.Get<INativePages>().PlayYouTubeVideoInActivity(videoId);
			}
			catch (Exception e)
            { 
				Console.WriteLine(e.Message);
				AppManager.MixpanelManager.TrackError(e, true);
			}
			finally
            {
				// Cleared in finally, so a failed playback cannot leave OnSleep suppressed.
				isShowingExternalActivity = false;
			}
			// The end event is tracked even after an error, so each start has a matching end.
			AppManager.MixpanelManager.TrackVideoEnd(videoId);
			return videoFinished;
        }

		private async void ScheduleManager_ReminderReceived(ScheduleItemModel scheduleItem)
		{
			try
            {
				PermissionStatus notificationStatus = await CheckAndRequestNotificationPermission();

				if (notificationStatus == PermissionStatus.Granted)
				{
					try
					{
						//Notification ids have to be ints, so hash the whole network id to one, the same in every run
						int notificationId = scheduleItem.id.Aggregate(17, (hash, c) => unchecked(hash * 31 + c));
						var notification = new NotificationRequest
						{
							NotificationId = notificationId,
							Title = scheduleItem.Title,
							Description = scheduleItem.Text,
							NotifyTime = scheduleItem.LocalDateScheduled.DateTime,
							Android =
							{
								IconName = "flow_white_icon"
							}
						};
						NotificationCenter.Current.Show(notification);
					}
					catch (Exception e)
					{
						AppManager.MixpanelManager.TrackError(e, true);
					}
				}
				else if (notificationStatus != PermissionStatus.Unknown)
				{
					// Any status other than Granted or Unknown, such as a denial, gets this
					// explanation alert.
					await UserDialogs.Instance.AlertAsync(Lang.Permission_reminders_denied, Lang.Permission_required_alert_title, Lang.Alert_ok);
				}
			}
            catch (Exception ex)
            {
				// Any failure in the permission flow or the alerts ends here and is tracked as an
				// error.
				await UserDialogs.Instance.AlertAsync(Lang.UnexpectedErrorAlert_text, Lang.UnexpectedErrorAlert_title, Lang.Alert_ok);
				AppManager.MixpanelManager.TrackError(ex, true);
            }
		}

		/// <summary>
		/// If the permission is not granted, shows the rationale alert when the platform asks for
		/// one, then requests the permission and returns that result in place of the first check.
		/// </summary>
		internal static async Task<PermissionStatus> CheckAndRequestNotificationPermission()
        {
			var permissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Reminders);
			if (permissionStatus != PermissionStatus.Granted)
            {
				if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Reminders))
				{
					await UserDialogs.Instance.AlertAsync(Lang.Permission_reminders, Lang.Permission_required_alert_title, Lang.Alert_ok);
				}
				var status = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Reminders });
				permissionStatus = status[Permission.Reminders];
			}
			return permissionStatus;
		}
	}
}
