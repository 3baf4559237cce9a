using System;
using System.Collections.Generic;
using Microsoft.Phone.Marketplace;
using System.IO.IsolatedStorage;

namespace braravex.w7p.mtsbalance
{
    /// <summary>
    /// Реализует работу с настройками приложения, и хранением ViewModel'и приложения
    /// </summary>
    public class App
    {
        /// <summary>
        /// Private variable to hold the AppSettings object.
        /// </summary>
        private static ApplicationSettings appSettings = null;

        /// <summary>
        /// A static ApplicationSettings class
        /// </summary>
        public static ApplicationSettings AppSettings
        {
            get
            {
                // Created lazily without locking, so the first access from two threads could make
                // two instances.
                if (appSettings == null)
                {
                    appSettings = new ApplicationSettings();
                }

                return appSettings;
            }
        }

        /// <summary>
        /// View model of the app
        /// </summary>
        private static MainViewModel viewModel = null;

        /// <summary>
        /// A static MainViewModel class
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
    }


    /// <summary>
    /// Интерфейс ViewModel application
    /// </summary>
    public class MainViewModel
    {

        public Boolean IsTrial { get; set; }

        public MainViewModel()
        {

            // Reads the licence once, when the view model is first built.
            LicenseInformation license = new Microsoft.Phone.Marketplace.LicenseInformation();

            IsTrial = license.IsTrial();

        }

        /// <summary>
        /// Коллекция с информацией о номерах
        /// </summary>
        public List<BalanceInfo> BalanceInfos
        {
            get
            {
                return App.AppSettings.BalanceInfos;
            }
        }

    }
}
