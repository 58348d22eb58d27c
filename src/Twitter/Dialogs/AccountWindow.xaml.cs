/*
 * Shows whether the user is signed in to Twitter and offers one button that signs in or out. On
 * load and after each sign-in or sign-out, SetControlStateAsync reads AuthenticationManager's
 * shared state and sets the label and button text to match. The screen name is fetched only when
 * an internet connection is found. Closing the window while still signed out cancels any
 * authentication still pending.
 */
using CommonManagedRes;
using PluginCommon.Utils;
using Tweetinvi;
using Tweetinvi.Models;

using System;
using System.ComponentModel;
using System.Windows;

namespace Twitter.Dialogs
{
    public partial class AccountWindow : Window
    {
        /// <summary>
        /// When true, a successful sign-in closes the window instead of refreshing its controls.
        /// </summary>
        private readonly bool _autoClose;
        private readonly string _productDisplayName;

        public AccountWindow(bool autoClose, string productDisplayName)
        {
            _autoClose = autoClose;
            _productDisplayName = productDisplayName;
            InitializeComponent();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await SetControlStateAsync().ConfigureAwait(false);
        }

        private async System.Threading.Tasks.Task SetControlStateAsync()
        {
            if (AuthenticationManager.IsAuthenticated())
            {
                // The loading text stays in place if the machine is offline, the fetch throws, or
                // no user is returned; the screen name replaces it only when the fetch succeeds.
                AccountNameLabel.Text = PluginResources.Twitter_LoadingAccountNameLabelText;
                if (NativeMethods.IsConnectedToInternet())
                {
                    try
                    {
                        IAuthenticatedUser authenticatedUser = await AuthenticationManager.AuthenticatedClient.Users.GetAuthenticatedUserAsync();
                        if (authenticatedUser != null)
                        {
                            AccountNameLabel.Text = authenticatedUser.ScreenName;
                        }
                    }
                    // Bury exceptions so we don't crash the host application; the user can still sign out
                    catch (Exception)
                    {
                    }
                }

                SignInOutButton.Content = PluginResources.ButtonTextSignOutNoAccel;
            }
            else
            {
                AccountNameLabel.Text = PluginResources.NotSignedIn;
                SignInOutButton.Content = PluginResources.ButtonTextSignInNoAccel;
            }
        }

        private async void SignInOutButtonClick(object sender, RoutedEventArgs e)
        {
            if (AuthenticationManager.IsAuthenticated())
            {
                // Clearing first makes the refresh below take the signed-out branch.
                AuthenticationManager.ClearAuthentication();
                await SetControlStateAsync().ConfigureAwait(false);
            }
            else
            {
                // ConfigureAwait(true) resumes on the UI thread, so bringing the window forward
                // and closing it run there; a false result leaves the window as it is.
                bool result = await AuthenticationManager.AuthenticateAsync(_productDisplayName).ConfigureAwait(true);
                this.ForegroundAndActivate();
                if (result)
                {
                    if (_autoClose)
                    {
                        Close();
                    }
                    else
                    {
                        await SetControlStateAsync().ConfigureAwait(false);
                    }
                }
            }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // A signed-in user is left alone; only an unfinished sign-in is cancelled.
            if (!AuthenticationManager.IsAuthenticated())
            {
                AuthenticationManager.CancelAuthentication();
            }
        }
    }
}
