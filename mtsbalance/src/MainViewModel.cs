/*
 * Keeps the list of tracked phone balances, the main phone number and a trial counter, loading
 * them from App.AppSettings when constructed and writing them back after each successful update.
 * Before loading, the constructor reads the license state and prepares the counters file in
 * isolated storage, possibly starting a check for a newer one. StartUpdating hands one phone, or
 * all of them, to a UniversalUpdater. uu_OnUpdateComplete merges each result on the UI thread,
 * saves settings and regenerates tiles. IsBusy blocks overlapping runs until a result flagged as
 * last arrives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO.IsolatedStorage;
using braravex.w7p.mtsbalance.resources;
using System.Windows;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using braravex.w7p.mtsbalance.classes.common;
using Microsoft.Phone.Shell;
using System.Windows.Resources;
using Microsoft.Phone.Net.NetworkInformation;

namespace braravex.w7p.mtsbalance
{
    public class MainViewModel : DependencyObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for SelectedBalanceInfo; assigning it directly raises no change
        /// notification.
        /// </summary>
        public BalanceInfo _SelectedBalanceInfo;
        public string MainPhone { get; set; }
        public ObservableCollection<BalanceInfo> BalanceInfos { get; set; }
        public int TrialCounter { get; set; }
        public bool IsTrial { get; set; }
        public TileUpdater AppTileUpdater { get; private set; }

        public MainViewModel()
        {
            var license = new Microsoft.Phone.Marketplace.LicenseInformation();
            IsTrial = license.IsTrial();
            InitCounterBase();
            LoadSettings();

            // LoadSettings leaves BalanceInfos null when nothing was saved, and MainBalanceInfo
            // would throw on a null list, so an empty collection is put in first.
            if (BalanceInfos == null)
                BalanceInfos = new ObservableCollection<BalanceInfo>();
            // Null when no saved entry matches MainPhone, including on first run.
            SelectedBalanceInfo = MainBalanceInfo;

            AppTileUpdater = new TileUpdater(IsTrial, AppResources.AppTitle, AppResources.DemoString);
        }

        public BalanceInfo MainBalanceInfo
        {
            get
            {
                // Null when nothing matches or MainPhone is null; SingleOrDefault throws if two
                // entries share the same number.
                return BalanceInfos.SingleOrDefault(c => c.Phone == MainPhone);
            }
        }

        public BalanceInfo SelectedBalanceInfo
        {
            get { return _SelectedBalanceInfo; }
            set { _SelectedBalanceInfo = value; NotifyPropertyChanged("SelectedBalanceInfo"); }
        }

        public void ChangeMainPhone(string phoneNumber)
        {
            MainPhone = phoneNumber;
            NotifyPropertyChanged("MainPhone");
            // The tiles are rebuilt from the new main entry, which is null if no tracked phone has
            // this number.
            App.ViewModel.AppTileUpdater.RegenerateTiles(MainBalanceInfo);
        }

        public void SaveSettings()
        {
            // ToList stores a separate list, so later changes to the observable collection do not
            // alter what was handed over here.
            App.AppSettings.BalanceInfos = BalanceInfos.ToList();
            App.AppSettings.MainPhone = MainPhone;
            App.AppSettings.TrialCounter = TrialCounter;
        }

        public void LoadSettings()
        {
            var savedBalanceInfos = App.AppSettings.BalanceInfos;
            // A null list is passed on as null; the constructor replaces it with an empty
            // collection.
            if (savedBalanceInfos == null)
                BalanceInfos = null;
            else
                BalanceInfos = new ObservableCollection<BalanceInfo>(savedBalanceInfos);
            MainPhone = App.AppSettings.MainPhone;
            TrialCounter = App.AppSettings.TrialCounter;
        }

        void InitCounterBase()
        {
            // Whole days, truncated: 2.9 days since the last update counts as 2.
            var daysPastLastUpdate = (int)(DateTime.Now.Subtract(App.AppSettings.LastCountersFileUpdate).TotalDays);

            var isoFile = IsolatedStorageFile.GetUserStoreForApplication();

            using (isoFile)
            {
                // On first run the bundled resource is copied to isolated storage under the same
                // relative path.
                if (!isoFile.FileExists(ApplicationSettings.CountersFilePath))
                {
                    var countersBaseResource = Application.GetResourceStream(new Uri(ApplicationSettings.CountersFilePath, UriKind.Relative));
                    var countersBaseFile = isoFile.CreateFile(ApplicationSettings.CountersFilePath);
                    countersBaseResource.Stream.CopyTo(countersBaseFile);
                    countersBaseFile.Close();
                    countersBaseResource.Stream.Close();

                    // daysPastLastUpdate was already computed from the earlier timestamp, so this
                    // reset only affects later runs.
                    App.AppSettings.LastCountersFileUpdate = DateTime.MinValue;
                }

                // The check needs a network. After a warning result, NeedNewCountersBase is set
                // and CountersFileUpdatePeriod is the threshold; otherwise
                // CountersFileUpdatePermanentPeriod is. The days must strictly exceed the
                // threshold.
                if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                    if (App.AppSettings.NeedNewCountersBase)
                    {
                        if (daysPastLastUpdate > ApplicationSettings.CountersFileUpdatePeriod)
                        {
                            var newCountersUpdater = new CountersFileUpdater();
                            newCountersUpdater.CheckForUpdate();
                        }
                    }
                    else
                    {
                        if (daysPastLastUpdate > ApplicationSettings.CountersFileUpdatePermanentPeriod)
                        {
                            var newCountersUpdater = new CountersFileUpdater();
                            newCountersUpdater.CheckForUpdate();
                        }
                    }
            }
        }

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        // Used to notify Silverlight that a property has changed.
        private void NotifyPropertyChanged(String propertyName)
        {
            // The handler is copied once, so the null test and the call use the same delegate even
            // if a subscriber detaches in between.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// As a dependency property, IsBusy reaches bindings without NotifyPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register("IsBusy", typeof(bool), typeof(MainViewModel), null);

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public bool IsFirstRun
        {
            get { return BalanceInfos.Count == 0; }
            // The value is ignored; setting it only raises the notification, so bindings reread
            // the count-based getter.
            set { NotifyPropertyChanged("IsFirstRun"); }
        }

        public bool IsWiFiConnected
        {
            // Only a Wi-Fi connection gives true; cellular or no connection gives false.
            get { return Microsoft.Phone.Net.NetworkInformation.NetworkInterface.NetworkInterfaceType == Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType.Wireless80211; }
        }

        public void StartUpdating(BalanceInfo bi)
        {
            // A call made while an update is running is ignored, not queued.
            if (!IsBusy)
            {
                IsBusy = true;
                // With RefreshAllPhones set, bi is ignored and a snapshot array of all entries is
                // updated.
                if (App.AppSettings.RefreshAllPhones)
                {
                    var uu = new UniversalUpdater(App.ViewModel.BalanceInfos.ToArray(), false);
                    uu.OnUpdateComplete += uu_OnUpdateComplete;
                    uu.StartUpdating();
                }
                else
                {
                    var uu = new UniversalUpdater(new[] { bi }, false);
                    uu.OnUpdateComplete += uu_OnUpdateComplete;
                    uu.StartUpdating();
                }
            }
        }

        void uu_OnUpdateComplete(WebStepsResultArgs result)
        {
            // The updater may report from a background thread, while the bound objects and
            // MessageBox need the UI thread.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var bi = result.BalanceInfoObject;
                if (!result.IsError)
                {
                    bi.LastReload = System.DateTime.Now;
                    bi.Balance = result.Balance;
                    bi.Limit = result.Limit;
                    bi.TarifPlan = result.TarifPlan;
                    bi.Warning = result.IsWarning;

                    foreach (var c in result.Counters)
                    {
                        // Counters are matched by Code. Known ones are refreshed in place; new
                        // ones are appended.
                        var counter = bi.Counters.SingleOrDefault(e => e.Code == c.Code);
                        if (counter != null)
                            counter.RefreshCounter(c);
                        else
                        {
                            bi.Counters.Add(c);
                            // The new counter is not yet selected when counted, so with four
                            // selected it becomes the fifth, and with five it stays off.
                            if (bi.Counters.Where(bp => bp.IsSelected).Count() < 5)
                                c.IsSelected = true;
                        }
                    }
                    // Counters whose Refreshed flag is still false after the merge are dropped.
                    // The flags are then cleared so the next merge starts fresh.
                    var unrefreshedCounters = bi.Counters.Where(c => !c.Refreshed).ToList();
                    foreach (var unrefreshedCounter in unrefreshedCounters)
                    {
                        bi.Counters.Remove(unrefreshedCounter);
                    }
                    foreach (var counter in bi.Counters)
                    {
                        counter.Refreshed = false;
                    }
                    bi.SortCounters();
                    bi.RedrawCounters();

                    // Incremented once per successful phone result, so refreshing three phones
                    // adds three.
                    App.ViewModel.TrialCounter++;

                    if (result.IsWarning)
                        App.AppSettings.NeedNewCountersBase = true;

                    SaveSettings();

                    App.ViewModel.AppTileUpdater.RegenerateTiles(App.ViewModel.MainBalanceInfo);

                }
                else
                {
                    if (result.ShowWarningPage)
                    {
                        if (MessageBox.Show(result.ErrorText, result.ErrorType + " (" +
                            result.BalanceInfoObject.Phone + ")",
                            MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        {
                            (Application.Current as App).RootFrame.Navigate(new Uri(@"/UnlockDetailsPage.xaml", UriKind.Relative));
                        }
                    }
                    else
                        MessageBox.Show(result.ErrorText, result.ErrorType + " (" +
                            result.BalanceInfoObject.Phone + ")",
                            MessageBoxButton.OK);
                }
                // IsBusy is cleared only by the result marked last, whether it succeeded or
                // failed.
                if (result.IsLast)
                    IsBusy = false;
            });
        }
    }
}
