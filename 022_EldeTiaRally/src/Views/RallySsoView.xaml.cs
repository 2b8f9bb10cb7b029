/*
 * Hosts a browser on the single sign-on page and waits for the server to set a ZSESSIONID cookie.
 * After each page load, the page's cookies are read through wininet, HttpOnly ones included. When
 * that cookie appears, its value and the server address go to the auth manager and the window
 * closes. SingleSignonReported links the load handler and OnClosed: if the window closes with it
 * unset, a failure is reported instead, so the manager logs out and stops waiting.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Catel.Windows;
using EldeTia.Rally.ViewModels;
using mshtml;

namespace EldeTia.Rally.Views
{
	/// <summary>
	/// Interaction logic for RallySsoView.xaml
	/// </summary>
    internal partial class RallySsoView
	{
        /// <summary>
        /// Shared with the auth manager; its reported flag is read in OnClosed.
        /// </summary>
        private readonly RallySsoViewModel _viewModel;
                        
        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieData, ref int size, Int32 dwFlags, IntPtr lpReserved);
        const int InternetCookieHttponly = 0x2000; //Requires IE 8.0

        public RallySsoView(RallySsoViewModel viewModel) : base(viewModel, DataWindowMode.Close)
        {
            _viewModel = viewModel;

            InitializeComponent();
            
            // Navigation starts at the view model's sign-on address, and the handlers attached
            // below react to it and to later pages.
            browser.Source = viewModel.SingleSignonUri;

            browser.Navigated += browser_OnNavigated;
            browser.LoadCompleted += browser_LoadCompleted;
        }

        // Disable script errors in the browser:
        private void browser_OnNavigated(object sender, NavigationEventArgs e)
        {
            try
            {
                var webBrowser = (WebBrowser)browser;
                // Reflection reaches the non-public ActiveX object behind the WPF WebBrowser, and
                // setting its Silent property suppresses script error dialogs; a failure only
                // means dialogs may show, so it is ignored.
                var axIWebBrowser2 = webBrowser.GetType().InvokeMember("ActiveXInstance", BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.NonPublic, null, webBrowser, new object[] { });
                axIWebBrowser2.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, axIWebBrowser2, new object[] { true });
            }
            catch (Exception)
            {
                // Nothing to do.
            }
            finally
            {
                // Unsubscribing in finally makes this run once, on the first navigation, whether
                // or not the reflection worked.
                browser.Navigated -= browser_OnNavigated;
            }
        }

        private void browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            try
            {
                mshtml.HTMLDocument doc = ((HTMLDocument)browser.Document);

                if (doc != null)
                {
                    var dUri = new Uri(doc.url);

                    // Get all cookies of the current URL
                    var uriCookies = GetUriCookieContainer(dUri);
                    // A null container means no cookies yet, which ends the check for this page;
                    // the next load tries again.
                    var cookieCollection = uriCookies?.GetCookies(dUri);

                    if (cookieCollection == null)
                    {
                        return;
                    }
                    // For each cookie check Name
                    foreach (System.Net.Cookie singleCookie in cookieCollection)
                    {
                        // The name match ignores case.
                        if (singleCookie.Name.Equals("ZSESSIONID", StringComparison.InvariantCultureIgnoreCase))
                        {
                            WindowState = WindowState.Minimized;

                            // Keeps only the scheme, host and port of the page address, dropping
                            // path and query, as the server passed to authentication.
                            var rallyServer = dUri.GetLeftPart(UriPartial.Authority);
                            
                            _viewModel.ApiAuthManager.ReportSsoResultsToMgr(true, rallyServer, singleCookie.Value);
                            
                            // Set before Close so OnClosed does not also report a failure.
                            _viewModel.SingleSignonReported = true;

                            Close();

                        }
                    }
                }

            }

            catch (Exception)
            {
                // Suppress this exception, since we really don't care if we get an exception
                // because we will handle it as if they didn't login correctly.
            }
        }

        /// <summary>
        /// Returns null when wininet fails or there are no cookies to parse.
        /// </summary>
        public static CookieContainer GetUriCookieContainer(Uri uri)
        {
            CookieContainer cookies = null;
            // Determine the size of the cookie
            int datasize = 131072;
            // Initial buffer; datasize is passed by ref, so after a failed call it can carry the
            // size needed for the retry below.
            StringBuilder cookieData = new StringBuilder(datasize);
            if (!InternetGetCookieEx(uri.ToString(), null, cookieData, ref datasize, InternetCookieHttponly, IntPtr.Zero))
            {
                if (datasize < 0)
                    return null;
                // Allocate stringbuilder large enough to hold the cookie
                cookieData = new StringBuilder(datasize);
                if (!InternetGetCookieEx(uri.ToString(), null, cookieData, ref datasize, InternetCookieHttponly, IntPtr.Zero))
                    return null;
            }
            if (cookieData.Length > 0)
            {
                cookies = new CookieContainer();
                // wininet separates pairs with semicolons, while SetCookies parses a
                // comma-separated header, hence the Replace.
                cookies.SetCookies(uri, cookieData.ToString().Replace(';', ','));

            }
            return cookies;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Any close without a found cookie, including the user shutting the window, reports
            // failure, which makes the manager log out and end the wait.
            if (!_viewModel.SingleSignonReported)
            {
                _viewModel.ApiAuthManager.ReportSsoResultsToMgr(false, string.Empty, string.Empty);
            }

            base.OnClosed(e);
        }

        private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            Owner?.Activate();
        }
    }
}
