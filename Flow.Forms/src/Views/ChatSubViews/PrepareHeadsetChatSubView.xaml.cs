using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Plugin.Permissions.Abstractions;

using ValbeVel;
using ValbeVel.Localization;

namespace Flow.Forms.Views.ChatSubViews
{
    /// <summary>
    /// Guides the user in how to prepare the headset
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrepareHeadsetChatSubView : HeadsetChatSubView
    {
        /// <summary>
        /// Constructs the PrepareHeadsetChatSubView
        /// </summary>
        public PrepareHeadsetChatSubView()
        {
            InitializeComponent();
            // Going back is handled only by BackButton_Clicked, so it always moves one step back
            // before leaving the view.
            AllowNativeBackButton = false;
            // The carousel's ItemsSource is bound to "{Binding}" in the XAML, so setting its
            // BindingContext to the list supplies the items.
            Carousel.BindingContext = CarouselItems;
            Carousel.ItemAppearing += this.Carousel_ItemAppearing;
        }

        /// <summary>
        /// Called when the view appears on screen
        /// </summary>
        public override async void OnAppearing()
        {
            base.OnAppearing();
            Carousel.StartCurrentVideo();

            UpdateNextButtonState();

            // Uses ">=" rather than "==" because the view can reappear on any step from
            // PrepareElectrodes on (for example after returning from a presented sub view), and
            // the electrode wait must be re-entered for all of them.
            if (Carousel.SelectedIndex >= (int) CarouselSteps.PrepareElectrodes)
            {
                // We should see if we can start to wait for electrodes
                await StartWaitingForElectrodes();
            }
            else if (Carousel.SelectedIndex == (int)CarouselSteps.CheckBattery)
            {
                // Check if location permissions is needed to be able to show the SSID name
                await HandleAndroidLocationPermissions();
            }
        }

        /// <summary>
        /// Called when the view disappears from screen
        /// </summary>
        public override void OnDisappearing()
        {
            base.OnDisappearing();
            // Stops playback so the video does not keep running while another view is presented on
            // top of this one.
            Carousel.StopCurrentVideo();
        }

        private async Task HandleAndroidLocationPermissions()
        {
            // Check for the location permission needed to see the SSID name (Android only)
            if (Device.RuntimePlatform == Device.Android)
            {
                var permissions = Plugin.Permissions.CrossPermissions.Current;
                var currentStatus = await permissions.CheckPermissionStatusAsync(Permission.LocationWhenInUse);
                
                // A status of Denied gets an explanation first, then still falls through to a new
                // request below. Any other non-granted status is requested without that alert.
                if(currentStatus == PermissionStatus.Denied)
                {
                    await Application.Current.MainPage.DisplayAlert(Lang.Permission_required_alert_title, Lang.Permission_access_location, Lang.Alert_ok);
                }

                if (currentStatus != PermissionStatus.Granted)
                {
                    var result = await permissions.RequestPermissionsAsync(Permission.LocationWhenInUse);
                    // The request result is read back for this one permission; the second alert
                    // appears only when it is still not granted, and the flow carries on either
                    // way.
                    currentStatus = result[Permission.LocationWhenInUse];

                    if (currentStatus != PermissionStatus.Granted)
                    {
                        await Application.Current.MainPage.DisplayAlert(Lang.Permission_required_alert_title, Lang.Permission_access_location_denied, Lang.Alert_ok);
                    }
                }
            }
        }

        private async void Carousel_ItemAppearing(PanCardView.CardsView carousel, PanCardView.EventArgs.ItemAppearingEventArgs args)
        {
            UpdateNextButtonState();

            // Unlike OnAppearing, this uses "==": moving forward past PrepareElectrodes does not
            // restart the wait, which keeps running until a stimulation status change arrives.
            if (Carousel.SelectedIndex == (int)CarouselSteps.PrepareElectrodes)
            {
                // We should see if we can start to wait for electrodes
                await StartWaitingForElectrodes();
            }
            else if (Carousel.SelectedIndex == (int)CarouselSteps.AttachElectrodes)
            {
                // Should the user be alerted that the headset is left in a cradle with a slightly non-zero current?
                if (!Headset.AreElectrodesDetected())
                {
                    var error = await Headset.ReadErrorCode();
                    if (error == HeadsetErrorCode.HighCurrentWhileNotWearing)
                    {
                        await Application.Current.MainPage.DisplayAlert(Lang.ElectrodeDetection_RemoveHeadset_title, Lang.ElectrodeDetection_RemoveHeadset_text, Lang.Alert_close);
                    }
                }
            }
            else if (Carousel.SelectedIndex == (int)CarouselSteps.CheckBattery)
            {
                // Check if location permissions is needed to be able to show the SSID name
                await HandleAndroidLocationPermissions();
            }
        }

        private async void NextButton_Clicked(object sender, EventArgs e)
        {
            switch ((CarouselSteps)Carousel.SelectedIndex)
            {
                case CarouselSteps.CheckBattery:
                    if (Headset.IsConnected)
                    {
                        Carousel.SelectedIndex += 1;
                    }
                    else
                    {
                        // Disable the next button while we try to connect with the new headset
                        NextButton.IsEnabled = false;
                        await PresentHeadsetConnectModal(HeadsetConnectModal_Dismissed);
                    }
                    break;
                case CarouselSteps.CameraPositioning:
                    // The last step opens the tingle sub view instead of moving the carousel, so
                    // SelectedIndex never goes past CameraPositioning.
                    var viewToShow = new TingleChatSubView() { OnlyTingle = OnlyTingle };
                    await PresentSubView(viewToShow);
                    break;
                default:
                    // Only CameraPositioning is handled separately, so "+= 1" never runs from the
                    // last step.
                    Carousel.SelectedIndex += 1;
                    break;
            }
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            if (Carousel.SelectedIndex > 0)
            {
                Carousel.SelectedIndex -= 1;
            }
            else
            {
                // On the first step Back leaves this view, since there is no earlier carousel step
                // to return to.
                await Dismiss(SubViewTransition.Slide);
            }
        }

        private async void HeadsetConnectModal_Dismissed(bool connected)
        {
            if (connected)
            {
                // Move one step forward!
                Carousel.SelectedIndex += 1;
            }
            else
            {
                // User canceled so we abort the whole process
                await RespondWithHeadsetError(0);
            }

        }

        private async Task StartWaitingForElectrodes()
        {
            if (Headset.IsConnected)
            {
                // Wait indefinitely until an headset state change occur
                await EnterWaitForElectrodes();
            }
            else
            {
                await RespondWithHeadsetError(HeadsetErrorCode.LostConnection);
            }
        }

        /// <summary>
        /// One entry per CarouselSteps value, in the same order. The list is static, so every
        /// instance shares it and the Lang strings are read only once, when the type is first used.
        /// </summary>
        private static readonly List<VideoCarouselItemViewModel> CarouselItems = new List<VideoCarouselItemViewModel>()
        {
            new VideoCarouselItemViewModel()
            {
                Caption = Lang.FixHair_title,
                Text = Lang.FixHair_description,
                Video = Octane.Xamarin.Forms.VideoPlayer.VideoSource.FromResource("Movies.fix_hair.mp4")
            },
            new VideoCarouselItemViewModel()
            {
                Caption = Lang.WashForehead_title,
                Text = Lang.WashForehead_description,
                Video = Octane.Xamarin.Forms.VideoPlayer.VideoSource.FromResource("Movies.clean.mp4")
            },
            new VideoCarouselItemViewModel()
            {
                Caption = Lang.CheckBattery_title,
                Text = Lang.CheckBattery_description,
                Video = Octane.Xamarin.Forms.VideoPlayer.VideoSource.FromResource("Movies.turn_on.mp4")
            },
            new VideoCarouselItemViewModel()
            {
                Caption = Lang.PrepareElectrodes_title,
                Text = Lang.PrepareElectrodes_description,
                Video = Octane.Xamarin.Forms.VideoPlayer.VideoSource.FromResource("Movies.prepare_pads.mp4")
            },
            new VideoCarouselItemViewModel()
            {
                Caption = Lang.AttachElectrodes_title,
                Text = Lang.AttachElectrodes_description,
                Video = Octane.Xamarin.Forms.VideoPlayer.VideoSource.FromResource("Movies.mount_pads.mp4")
            },
            new VideoCarouselItemViewModel()
            {
                Caption = Lang.PutOnHeadset_title,
                Text = Lang.PutOnHeadset_description,
                Video = Octane.Xamarin.Forms.VideoPlayer.VideoSource.FromResource("Movies.put_on_headset.mp4")
            },
            new VideoCarouselItemViewModel()
            {
                Caption = Lang.AdjustPosition_title,
                Text = Lang.PutOnHeadset_description,
                Video = Octane.Xamarin.Forms.VideoPlayer.VideoSource.FromResource("Movies.view_in_camera_no_ar.mp4")
            },
            new VideoCarouselItemViewModel()
            {
                Caption = Lang.CameraPositioning_title,
                Text = Lang.CameraPositioning_description_no_ar,
                CameraAssistedHeadsetPositioning = true
            }
        };

        private void UpdateNextButtonState()
        {
            // Enabled the headset connect button when you are on the check battery page and no headset is connected
            if ((Carousel.SelectedIndex == (int)CarouselSteps.CheckBattery) && !Headset.IsConnected)
            {
                NextButton.Text = Lang.ConnectionFlow_NextButton_connect;
            }
            else
            {
                NextButton.Text = Lang.ConnectionFlow_NextButton_default;
            }

            // See if the user should be allowed to start ramp up (if not set the button to disabled)
            if (Carousel.SelectedIndex > (int)CarouselSteps.AttachElectrodes)
            {
                NextButton.IsEnabled = Headset.IsRampUpAllowed();
            }
            else if (Carousel.SelectedIndex == (int)CarouselSteps.AttachElectrodes)
            {
                NextButton.IsEnabled = Headset.AreElectrodesDetected();
            }
            else
            {
                NextButton.IsEnabled = true;
            }
        }

        protected override async void OnStimulationStatusChanged(HeadsetStimulationStatus status)
        {
            // Runs for every status change, whatever the step, because electrode detection and
            // ramp-up permission decide whether Next is enabled on AttachElectrodes and later
            // steps.
            UpdateNextButtonState();
            
            // We are only interested in the status if we are on the wait for electrodes carousel stage
            if(Carousel.SelectedIndex >= (int)CarouselSteps.PrepareElectrodes)
            {
                switch (status)
                {
                    case HeadsetStimulationStatus.Idle:
                        // The user might have taken off the headset
                        await EnterWaitForElectrodes();
                        break;
                    case HeadsetStimulationStatus.ElectrodesDetected:
                        await EnterWaitForUser();
                        break;
                    case HeadsetStimulationStatus.Fault:
                        await RespondWithHeadsetError(Headset.LastError);
                        break;
                }
            }
        }

        /// <summary>
        /// The enum order must match the order of CarouselItems: SelectedIndex is cast to and
        /// compared with these values, and "&gt;=" / "&gt;" checks rely on later steps having
        /// larger numbers. Adding, removing or reordering a step means changing both.
        /// </summary>
        private enum CarouselSteps
        {
            FixHair,
            WashForehead,
            CheckBattery,
            PrepareElectrodes,
            AttachElectrodes,
            PutOnHeadset,
            AdjustPosition,
            CameraPositioning
        }
    }
}
