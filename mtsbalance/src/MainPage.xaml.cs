/*
 * Code-behind for the main pivot page, bound to the shared view model. It starts balance refreshes
 * on tap or automatically on load, stops trial users after the limit, opens the phones page, lets
 * the user mail unparsed counter text, and toggles which counters are shown. OnNavigatedTo runs
 * before Loaded and records whether this arrival is a new navigation, which the Loaded handler
 * needs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Controls;
using System.Windows.Resources;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;

namespace braravex.w7p.mtsbalance
{
    public partial class MainPagePivot : PhoneApplicationPage
    {
        private bool IsNewPage;

        public MainPagePivot()
        {
            InitializeComponent();
            DataContext = App.ViewModel;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            IsNewPage = (e.NavigationMode == NavigationMode.New);
            base.OnNavigatedTo(e);
        }

        private void rectReload_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // A refresh is blocked once TrialCount refreshes have been made, as the message says.
            if (App.ViewModel.IsTrial && App.ViewModel.TrialCounter >= ApplicationSettings.TrialCount)
            {
                MessageBoxResult mbr = MessageBox.Show("Демо версия приложения обновляет информацию только 7 раз. Если Вам понравилось это приложение, приобретите полную версию.", "Окончание демо", MessageBoxButton.OKCancel);
                if (mbr == MessageBoxResult.OK)
                {
                    MarketplaceDetailTask m = new MarketplaceDetailTask();
                    m.ContentIdentifier = "YOUR-MARKETPLACE-APP-ID";
                    m.ContentType = MarketplaceContentType.Applications;
                    m.Show();
                }
                return;
            }

            // The refresh targets whichever balance is selected in the pivot, not always the main
            // one.
            App.ViewModel.StartUpdating((BalanceInfo)pivotBalanceInfo.SelectedItem);
        }

        private void rectSettings_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/PhonesPage.xaml", UriKind.Relative));
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // An automatic refresh needs a new navigation outside the first run and a main-balance
            // reload more than ten minutes old: a reload 11 minutes back triggers it, 9 does not.
            if (IsNewPage && !App.ViewModel.IsFirstRun)
            {
                if (DateTime.Now.Subtract(App.ViewModel.MainBalanceInfo.LastReload).TotalMinutes > 10.0)
                {
                    // The tap handler is reused so the trial limit still applies; it never reads
                    // its event argument, so null is passed.
                    rectReload_Tap(this, null);
                }
            }            
        }

        private void PhoneApplicationPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            while (NavigationService.CanGoBack == true)
            {
                // Every back-stack entry is removed and the event is not cancelled, so back has no
                // earlier page here to return to.
                NavigationService.RemoveBackEntry();
            }
        }

        private void btnSendCountersWarning_Click(object sender, RoutedEventArgs e)
        {
            var selBI = (BalanceInfo)pivotBalanceInfo.SelectedItem;

            EmailComposeTask ect = new EmailComposeTask();
            ect.Subject = "MyBalance. Unparsed counters.";
            // RawValues holds the account-status text the parser stored, so the mail carries what
            // failed to match.
            ect.Body = selBI.RawValues;
            ect.To = "feedback@mybalance.example";
            ect.Show();
        }

        private void cCounter_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var border = (FrameworkElement)sender;
            var counter = (Counter)border.DataContext;

            // Clearing a selection is always allowed. A new one is refused once six counters of
            // the selected balance have Selected set.
            if (counter.IsSelected != true)
            {
                if (App.ViewModel.SelectedBalanceInfo.Counters.Where(c => c.Selected == true).Count() == 6) return;
            }
                        
            counter.IsSelected = !counter.IsSelected;
            // Tiles are rebuilt only when the change concerns the main balance.
            if (App.ViewModel.SelectedBalanceInfo == App.ViewModel.MainBalanceInfo)
            {
                App.ViewModel.AppTileUpdater.RegenerateTiles(App.ViewModel.MainBalanceInfo);
            }
        }
    }
}
