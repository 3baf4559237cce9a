namespace braravex.w7p.mtsbalance
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Navigation;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Shell;

    public partial class App : Application
    {
        /// <summary>
        /// Both singletons are created lazily on first access and live for the process lifetime;
        /// every page reads and writes the same MainViewModel instance through App.ViewModel.
        /// </summary>
        private static MainViewModel viewModel = null;
        private static ApplicationSettings appSettings = null;

        /// <summary>
        /// Not thread-safe: the null check and assignment are unguarded, so first access is
        /// expected on the UI thread.
        /// </summary>
        public static MainViewModel ViewModel
        {
            get
            {
                if (viewModel == null)
                {
                    viewModel = new MainViewModel();
                }

                return viewModel;
            }
        }

        public static ApplicationSettings AppSettings
        {
            get
            {
                if (appSettings == null)
                {
                    appSettings = new ApplicationSettings();
                }

                return appSettings;
            }
        }

        public PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// Order matters: the exception handler is attached before anything can throw, and
        /// InitializeComponent runs before InitializePhoneApplication so the App.xaml resources
        /// exist when the frame is built.
        /// </summary>
        public App()
        {
            // Global handler for uncaught exceptions. 
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            // Show graphics profiling information while debugging.
            if (Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Application.Current.Host.Settings.EnableFrameRateCounter = true;

                // Disable the application idle detection by setting the UserIdleDetectionMode property of the
                // application's PhoneApplicationService object to Disabled.
                // Caution:- Use this under debug mode only. Application that disable user idle detection will continue to run
                // and consume battery power when the user is not using the phone.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }

        }

        // Code to execute on Application Launching (e.g. from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            Uri homePage;
            // A first run (as reported by the view model) goes straight to the phone list so the
            // user can add a number; otherwise the app opens on the balance page. This decision is
            // made only on a fresh launch, never on reactivation.
            if (ViewModel.IsFirstRun)
            {
                homePage = new Uri("/PhonesPage.xaml", UriKind.Relative);
            }
            else
            {
                homePage = new Uri("/MainPage.xaml", UriKind.Relative);
            }

            // This Navigate call raises Navigated, which attaches the frame as RootVisual; until
            // then the splash screen stays up.
            RootFrame.Navigate(homePage);
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {

        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {

        }

        // Code to execute when the application is closing (e.g. user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {

        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            // Guards against building a second frame, which would leave the first one's Navigated
            // handler attached.
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new TransitionFrame();
            // RootVisual is set only after the first navigation completes, so the splash screen
            // covers the time spent loading the first page.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // Set last, so an exception above leaves the flag false.
            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }
}
