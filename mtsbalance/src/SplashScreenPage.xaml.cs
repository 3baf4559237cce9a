/*
 * Splash page that shows the app version taken from the assembly name, then routes to the phones
 * page on the first run and to the main page otherwise.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using System.Reflection;

namespace braravex.w7p.mtsbalance
{
    public partial class SplashScreenPage : PhoneApplicationPage
    {

        private string appVersion;

        public SplashScreenPage()
        {
            var v = Assembly.GetExecutingAssembly().FullName.Split('=')[1];
            appVersion = v.Split(',')[0];
            // Major and minor are kept: the search for the second dot starts after the first.
            // A second dot must exist or Substring throws.
            appVersion = "v" + appVersion.Substring(0, appVersion.IndexOf('.', appVersion.IndexOf('.') + 1));
            InitializeComponent();
        }

        private void InitComplete()
        {
            Uri target;
            if (App.ViewModel.IsFirstRun)
            {
                target = new Uri("/PhonesPage.xaml", UriKind.Relative);
            }
            else
            {
                target = new Uri("/MainPage.xaml", UriKind.Relative);
            }
            NavigationService.Navigate(target);
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            tbVersionWhite.Text = appVersion;
            tbVersionRed.Text = appVersion;

            // Binding and navigation are queued on the dispatcher, so they run after the Loaded
            // handler returns.
            Dispatcher.BeginInvoke(() => 
                {
                    this.DataContext = App.ViewModel;
                    InitComplete();
                }

                );
        }
    }
}
