/*
 * Lists the saved phones and lets the user choose the main one, open a phone on the main page,
 * edit it or add a new one. Adding and editing both go to PhoneSettingsPage, and the query key
 * tells that page which mode to use. In trial mode only one phone can be saved, and a further add
 * offers the marketplace page instead.
 */
namespace braravex.w7p.mtsbalance
{
    using System;
    using System.Linq;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Tasks;

    public partial class PhonesPage : PhoneApplicationPage
    {
        public PhonesPage()
        {
            InitializeComponent();

            // Установка источника данных представления страницы на MainViewModel
            DataContext = App.ViewModel;

            // Покажем пользователю главный телефон
            this.lbBalanceInfos.SelectedValue = App.ViewModel.MainPhone;

            // The application bar stays hidden until at least one phone exists.
            this.ApplicationBar.IsVisible = App.ViewModel.BalanceInfos.Count == 0 ? false : true;
        }

        private void ApplicationBarApplicationSettings_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/ApplicationSettingsPage.xaml", UriKind.Relative));
        }

        private static void SwitchMainPhone(BalanceInfo oldMainPhone, BalanceInfo newMainPhone)
        {
            // The view model switches the main phone by number; after saving, the tiles are
            // rebuilt from the new main entry.
            App.ViewModel.ChangeMainPhone(newMainPhone.Phone);

            App.ViewModel.BalanceInfos.Single(c => c == oldMainPhone).Phone = oldMainPhone.Phone;
            App.ViewModel.BalanceInfos.Single(c => c == newMainPhone).Phone = newMainPhone.Phone;
           
            App.ViewModel.SaveSettings();

            App.ViewModel.AppTileUpdater.RegenerateTiles(App.ViewModel.MainBalanceInfo);
        }

        private void btnMakeMain_Click(object sender, RoutedEventArgs e)
        {
            SwitchMainPhone(App.ViewModel.MainBalanceInfo, (BalanceInfo)((FrameworkElement)sender).DataContext);
        }

        private void ApplicationBarAddButton_Click(object sender, EventArgs e)
        {
            // Trial limit: once one phone is saved, no more can be added.
            if (App.ViewModel.IsTrial && App.ViewModel.BalanceInfos.Count > 0)
            {
                if(MessageBox.Show("В демо режиме доступен только один телефон, хотите приобрести полную версию?",
                    "Демо режим", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    var marketplaceDetailTask = new MarketplaceDetailTask();

                    marketplaceDetailTask.ContentType = MarketplaceContentType.Applications;
                    marketplaceDetailTask.ContentIdentifier = "00000000-0000-0000-0000-000000000000";
                    marketplaceDetailTask.Show();
                }

                // Returns whether or not the user accepted, so the settings page never opens for a
                // second phone in trial mode.
                return;
            }

            // The empty "new" value is enough, because PhoneSettingsPage checks only that the key
            // exists.
            NavigationService.Navigate(new Uri("/PhoneSettingsPage.xaml?new=", UriKind.Relative));
        }

        private void rectEdit_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Requires a selected item; its number becomes the "phone" query value that
            // PhoneSettingsPage looks up.
            string phone = ((BalanceInfo)lbBalanceInfos.SelectedItem).Phone;
            NavigationService.Navigate(new Uri("/PhoneSettingsPage.xaml?phone=" + phone, UriKind.Relative));
        }

        private void PhoneApplicationPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            // With no phones left, the tiles are regenerated with null and the back stack is
            // emptied, so Back leaves the app.
            if (App.ViewModel.BalanceInfos.Count == 0)
            {
                App.ViewModel.AppTileUpdater.RegenerateTiles(null);

                while(NavigationService.CanGoBack)
                {
                    NavigationService.RemoveBackEntry();
                }
            }
        }

        private void tbPhoneNumber_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // The tapped TextBlock's text is the phone number, matched exactly against the saved
            // entries by Single.
            var tb = (TextBlock)e.OriginalSource;
            App.ViewModel.SelectedBalanceInfo = App.ViewModel.BalanceInfos.Single(c => c.Phone == tb.Text);
            NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        }

        private void btnAddFirstPhone_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the add handler, which never reads the null event argument.
            ApplicationBarAddButton_Click(sender, null);
        }
    }
}
