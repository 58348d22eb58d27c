/*
 * Opens the authorization URL in the browser on load and watches each navigation; one starting
 * with the success URL is cancelled, its address kept in FinalUrl, and the dialog closes with a
 * true result.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Navigation;
using OutputUtils;
using Tweetinvi.Models;

namespace Twitter.Dialogs {
    public partial class LoginDialog {
        private readonly IAuthenticationContext _authContext;
        private readonly string _successUrl;
        public string FinalUrl { get; private set; }

        public LoginDialog(IAuthenticationContext context, string successUrl) {
            _authContext = context;
            _successUrl = successUrl;
            InitializeComponent();
            UtilityMethods.SuppressCookiePersistence(this);
        }

        private void OnLoaded(object sender, RoutedEventArgs e) {
            Browser.Navigate(_authContext.AuthorizationURL);
        }

        private void OnNavigating(object sender, NavigatingCancelEventArgs e) {
            // Stored before the prefix check, so a dialog closed any other way still holds the
            // last attempted URL.
            FinalUrl = e.Uri.AbsoluteUri;
            if(!FinalUrl.StartsWith(_successUrl))
                return;
            e.Cancel = true;
            DialogResult = true;
            Close();
        }
    }
}
