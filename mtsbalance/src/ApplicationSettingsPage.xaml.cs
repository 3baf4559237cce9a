/*
 * Settings page that binds its controls to App.AppSettings and manages the background periodic
 * task that updates the balance automatically. The constructor looks up the task by its constant
 * name and mirrors the result in the toggle. The toggle's Checked and Unchecked handlers add or
 * remove the task through ScheduledActionService, using the same name. Trial users get a
 * Marketplace purchase offer instead, and the toggle is reset. Other handlers store tile options
 * in AppSettings, rebuild the live tiles, and open an email draft carrying the app version and the
 * raw counter data.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using System.Windows.Data;
using System.Reflection;

namespace braravex.w7p.mtsbalance
{
    public partial class ApplicationSettingsPage : PhoneApplicationPage
    {

        /// <summary>
        /// Set from the lookup in the constructor, then flipped after each successful add or remove
        /// of the periodic task.
        /// </summary>
        private bool taskExist = false;

        /// <summary>
        /// The periodic task is found, added and removed under this one name.
        /// </summary>
        private const string PeriodicTaskName = "MTS-Balance";

        // Constructor
        public ApplicationSettingsPage()
        {
            InitializeComponent();
            // The AutoupdatePeriod binding below names no Source, so it resolves against this
            // DataContext.
            this.DataContext = App.AppSettings;

            PeriodicTask periodicTask = ScheduledActionService.Find(PeriodicTaskName) as PeriodicTask;
            taskExist = periodicTask != null;
            tsAutoupdate.IsChecked = taskExist;

            // Two-way binding on SelectedIndex stores the picker's position, not the item, so
            // AutoupdatePeriod holds an index, for example 0 when the first entry is selected.
            Binding bind = new Binding("AutoupdatePeriod") { Mode = BindingMode.TwoWay };
            lpAutoupdatePeriod.SetBinding(ListPicker.SelectedIndexProperty, bind);
        }

        private void tsAutoupdate_Checked(object sender, RoutedEventArgs e)
        {
            // In trial mode no task is created: the purchase offer may be shown, and the toggle is
            // forced back off whatever the user answers.
            if (App.ViewModel.IsTrial)
            {
                if (MessageBox.Show("Автоматичсекое обновление доступно только в полной версии приложения. Хотите приобрести полную версию?", "Демо режим", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                    marketplaceDetailTask.ContentType = MarketplaceContentType.Applications;
                    marketplaceDetailTask.ContentIdentifier = "00000000-0000-0000-0000-000000000000";
                    marketplaceDetailTask.Show();
                }

                tsAutoupdate.IsChecked = false;
                return;
            }

            PeriodicTask periodicTask = ScheduledActionService.Find(PeriodicTaskName) as PeriodicTask;
            // When a task with this name already exists, nothing is added, so a repeated Checked
            // event never tries to register the name twice.
            if (periodicTask == null)
            {
                periodicTask = new PeriodicTask(PeriodicTaskName);
                periodicTask.Description = "Автоматическое обновление информации о балансе и аккмуляторных счётчиках.";
                try
                {
                    // If the add fails, the error is shown, taskExist stays as it was, and the
                    // toggle is left checked.
                    ScheduledActionService.Add(periodicTask);
                    taskExist = !taskExist;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Невозможно включить автообновление. Ошибка платформы: " + ex.Message);
                }
            }

        }

        private void tsAutoupdate_Unchecked(object sender, RoutedEventArgs e)
        {
            PeriodicTask periodicTask = ScheduledActionService.Find(PeriodicTaskName) as PeriodicTask;
            if (periodicTask != null)
            {
                try
                {
                    // Removal goes by the same name used for Find and Add, so PeriodicTaskName must
                    // stay fixed across releases or old tasks are orphaned.
                    ScheduledActionService.Remove(PeriodicTaskName);
                    taskExist = !taskExist;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Невозможно отключить автообновление. Ошибка платформы: " + ex.Message);
                }
            }
        }

        private void hlbtnReportProblem_Click(object sender, RoutedEventArgs e)
        {
            var assemblyName = Assembly.GetExecutingAssembly().FullName;
            var versionField = assemblyName.Split('=')[1];
            var version = versionField.Split(',')[0];

            EmailComposeTask emailcomposer = new EmailComposeTask();
            emailcomposer.Subject = "My Balance. Problem report. ["+ version +"]";
            // The four leading blank lines leave room for the user's description above the raw
            // counter text kept from the last update.
            emailcomposer.Body = string.Format("\r\n\r\n\r\n\r\nraw counters data:\r\n{0}", App.ViewModel.MainBalanceInfo.RawValues);
            emailcomposer.To = "support@balanceapp.example";
            emailcomposer.Show();
        }

        private void chkEnableBacktile_Checked(object sender, RoutedEventArgs e)
        {
            App.AppSettings.BacktileEnabled = true;
        }

        private void chkEnableBacktile_Unchecked(object sender, RoutedEventArgs e)
        {
            App.AppSettings.BacktileEnabled = false;
        }

        private void chkEnableBacktile_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Rebuilds the tiles from the current main balance info so that the tile option shows
            // on them.
            App.ViewModel.AppTileUpdater.RegenerateTiles(App.ViewModel.MainBalanceInfo);
        }

        private void chkShowRefreshDateOnTile_Checked(object sender, RoutedEventArgs e)
        {
            App.AppSettings.ShowRefreshDateOnTile = true;
        }

        private void chkShowRefreshDateOnTile_Unchecked(object sender, RoutedEventArgs e)
        {
            App.AppSettings.ShowRefreshDateOnTile = false;
        }

        private void chkShowRefreshDateOnTile_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            App.ViewModel.AppTileUpdater.RegenerateTiles(App.ViewModel.MainBalanceInfo);
        }

    }
}
