/*
 * Shows a front-camera preview once camera permission is granted, and otherwise a localized error
 * label. The constructor starts Init, which checks permission and then either builds the preview
 * or shows the label and hides the activity indicator. The preview sits inside a clipping
 * AbsoluteLayout, and its width is reset when the camera reports that it has opened.
 */
using ValbeVel.Localization;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CameraMirrorView : ContentView
    {
        /// <summary>
        /// Null until permission is granted and InitCameraView runs; the opened handler reads it.
        /// </summary>
        CameraView cameraView;

        public CameraMirrorView()
        {
            InitializeComponent();
            Init();
        }

        private async Task Init()
        {
            if (await CheckCameraPermissions())
            {
                InitCameraView();
            }
            else
            {
                PermissionNeededLabel.Text = Lang.CameraPositioning_camera_error;
                PermissionNeededLabel.IsVisible = true;
                ActivityIndicator.IsVisible = false;
            }
        }

        private void InitCameraView()
        {
            PermissionNeededLabel.IsVisible = false;
            ActivityIndicator.IsVisible = false;

            cameraView = new CameraView
            {
                HorizontalOptions = LayoutOptions.Fill,
                Camera = CameraOptions.Front
            };

            cameraView.CameraOpened += CameraView_CameraOpened;

            AbsoluteLayout.SetLayoutFlags(cameraView, AbsoluteLayoutFlags.All);
            // Proportional bounds centred at 0.5,0.5 that fill the layout until the camera opens.
            AbsoluteLayout.SetLayoutBounds(cameraView, new Rectangle(0.5f, 0.5f, 1f, 1f));

            var absoluteLayout = new AbsoluteLayout() { IsClippedToBounds = true };

            absoluteLayout.Children.Add(cameraView);

            Content = absoluteLayout;
        }

        private void CameraView_CameraOpened(object? sender, EventArgs e)
        {
            // Width is proportional to the layout: for a 300-wide layout, 4/3 gives 400, placed at
            // (300-400)*0.5 = -50, so the clipping layout trims 50 from each side.
            var width = cameraView.IsSupportingSquarePreview
                ? 1
                : 4d / 3;

            AbsoluteLayout.SetLayoutBounds(cameraView, new Rectangle(0.5f, 0.5f, width, 1f));
        }

        private static async Task<bool> CheckCameraPermissions()
        {
            var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);

            // A denied status only adds an explanatory alert; the request below still runs, since
            // Denied is not Granted.
            if (status == PermissionStatus.Denied)
            {
                await Application.Current.MainPage.DisplayAlert(Lang.Permission_required_alert_title, Lang.CameraMirrorView_CheckCameraPermissions_Allow_to_access_the_camera, Lang.Alert_ok);
            }

            if (status != PermissionStatus.Granted)
            {
                var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Camera);

                return results[Permission.Camera] == PermissionStatus.Granted;
            }

            return true;
        }
    }
}
