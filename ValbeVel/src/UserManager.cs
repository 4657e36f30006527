/*
 * Keeps the logged-in user and auth token in Akavache's secure blob cache, restoring them in Init,
 * writing them on login and removing them on logout. Per-user settings are stored under a key
 * built from the user's Id, so loading and saving them only happen while both a user and a token
 * are held. Login and logout update the cache before raising their events. An unauthorized error
 * reported by the API client triggers a logout.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Akavache;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;

namespace ValbeVel
{
    public class UserManager
    {
        public delegate void UserLogOutEventHandler(UserModel userModel);

        public delegate void UserLogInEventHandler(UserModel userModel);

        private const string USER_KEY = "user";
        private const string AUTH_TOKEN_KEY = "authToken";

        private readonly IBlobCache cache;
        private readonly MainApiClient mainApiClient;

        public event UserLogOutEventHandler UserLogOut;

        public event UserLogInEventHandler UserLogin;

        public UserModel CurrentUser { get; private set; }
        public string AuthToken { get; private set; }
        /// <summary>
        /// Both values are required, so a cached user without a token counts as logged out.
        /// </summary>
        public bool IsLoggedIn => CurrentUser != null && AuthToken != null;
        public bool HasApprovedAgreements => CurrentUser != null && CurrentUser.PrivacyApproved && CurrentUser.TermsOfUseApproved;

        public UserSettings CurrentUserSettings { get; private set; }

        public UserManager(MainApiClient mainApiClient)
        {
            cache = BlobCache.Secure;
            this.mainApiClient = mainApiClient;

            mainApiClient.UnauthorizedError += OnUnauthorizedError;
        }

        public async Task<bool> Init()
        {
            try
            {
                // If either key is missing, the catch below resets both values and returns false,
                // so a half-restored login is never kept; settings are then not loaded.
                CurrentUser = await cache.GetObject<UserModel>(USER_KEY);
                AuthToken = await cache.GetObject<string>(AUTH_TOKEN_KEY);

                await LoadUserSettings();
            }
            catch (KeyNotFoundException)
            {
                CurrentUser = null;
                AuthToken = null;

                return false;
            }

            return true;
        }

        private String GetCurrentUserSettingsKey()
        {
            // A user with Id 42 maps to "user-settings-42". CurrentUser must not be null here;
            // every caller checks IsLoggedIn first.
            return "user-settings-" + CurrentUser.Id;
        }

        public async Task SaveUserSettings()
        {
            if (IsLoggedIn)
            {
                await cache.InsertObject(this.GetCurrentUserSettingsKey(), this.CurrentUserSettings);
                // Flush pushes the pending insert to storage instead of leaving it buffered.
                await cache.Flush();
            }
        }

        public async Task LoadUserSettings()
        {
            // don't bother to load user settings if there is no logged-in
            // user

            if (IsLoggedIn)
            {
                try
                {
                    // Any failure, not only a missing key, falls back to fresh default settings.
                    CurrentUserSettings = await cache.GetObject<UserSettings>(GetCurrentUserSettingsKey());
                }
                catch (Exception)
                {
                    // if there are no user settings stored for this user,
                    // we use the default user settings

                    CurrentUserSettings = new UserSettings();
                }
            }
        }

        public async Task<LoginUserResult> LoginUser(string email, string password)
        {
            try
            {
                var response = await mainApiClient.Authorize(email.Trim().ToLower(), password);
                CurrentUser = response.user;
                AuthToken = response.token;

                // The user and token are persisted and the settings loaded before UserLogin fires,
                // so handlers see the complete logged-in state.
                await cache.InsertObject(USER_KEY, CurrentUser);
                await cache.InsertObject(AUTH_TOKEN_KEY, AuthToken);
                await cache.Flush();

                await LoadUserSettings();

                UserLogin?.Invoke(CurrentUser);

                // Exceptions other than NetworkException and RequestException propagate to the
                // caller.
                return LoginUserResult.Success;
            }
            catch (NetworkException)
            {
                return LoginUserResult.NetworkError;
            }
            catch (RequestException)
            {
                return LoginUserResult.Failure;
            }
        }

        public async Task<RegisterUserResult> RegisterUser(string email, string password)
        {
            try
            {
                await mainApiClient.Register(email.Trim().ToLower(), password);
                return RegisterUserResult.Success;
            }
            catch (NetworkException)
            {
                return RegisterUserResult.NetworkError;
            }
            catch (RequestException exc)
            {
                // A 409 maps to AlreadyRegistered, a 500 to ServerFailure, and any other status to
                // Failure.
                if (exc.Response.StatusCode == HttpStatusCode.Conflict)
                {
                    return RegisterUserResult.AlreadyRegistered;
                } else if (exc.Response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    return RegisterUserResult.ServerFailure;
                }
                else
                {
                    return RegisterUserResult.Failure;
                }
            }

        }

        public async Task<bool> SetAgreements()
        {
            try
            {
                await mainApiClient.SetAgreements();

                // The local flags are set only after the server call succeeds, and the updated
                // user is written back so the flags survive Init.
                if (CurrentUser != null)
                {
                    CurrentUser.PrivacyApproved = true;
                    CurrentUser.TermsOfUseApproved = true;

                    await cache.InsertObject(USER_KEY, CurrentUser);
                }

                return true;
            }
            catch (Exception e)
            {
                // Any failure is reported to App Center Crashes instead of being thrown, and the
                // method returns false.
                Crashes.TrackError(e);
            }

            return false;
        }

        public async Task LogoutUser()
        {
            if (IsLoggedIn)
            {
                // Settings must be saved first because their key depends on CurrentUser.Id, which
                // is cleared next.
                await SaveUserSettings();

                var oldUser = CurrentUser;

                CurrentUser = null;
                AuthToken = null;
                // The API client's token is cleared as well, so later requests go out without it.
                mainApiClient.AuthToken = null;
                await cache.InvalidateObject<UserModel>(USER_KEY);
                await cache.InvalidateObject<string>(AUTH_TOKEN_KEY);

                // Handlers receive the user who was logged in, since CurrentUser is already null.
                UserLogOut?.Invoke(oldUser);
            }
        }

        private async void OnUnauthorizedError(UnauthorizedException exception)
        {
            // When nobody is logged in, LogoutUser does nothing, so repeated unauthorized errors
            // are harmless.
            await LogoutUser();
        }

        public void AssertUserLoggedIn()
        {
            if (!IsLoggedIn) {
                throw new UserNotLoggedInException();
            }
        }
    }
}
