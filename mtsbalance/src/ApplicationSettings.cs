/*
 * Wraps the app's IsolatedStorageSettings dictionary as typed properties, each backed by one
 * string key constant. Every getter reads through GetValueOrDefault and falls back to its own
 * default when the key is absent. Every setter goes through AddOrUpdateValue and then Save, so
 * each assignment is written to storage at once. AddOrUpdateValue raises PropertyChanged with the
 * storage key as the property name, which here is the same text as the property name. Static
 * fields hold the counters file names, the update address and fixed counts read across the
 * program.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.IsolatedStorage;

namespace braravex.w7p.mtsbalance
{
    public class ApplicationSettings: INotifyPropertyChanged
    {
        /// <summary>
        /// The key text is what gets persisted, so renaming a constant leaves values already stored
        /// under the old key unread.
        /// </summary>
        private const string MainPhoneSetting = "MainPhone";
        private const string RegionNumberSetting = "RegionNumber";
        private const string BalanceInfosSetting = "BalanceInfos";
        private const string TrialCounterSetting = "TrialCounter";
        private const string RefreshAllPhonesSetting = "RefreshAllPhones";
        private const string LastCountersFileUpdateSetting = "LastCountersFileUpdate";
        private const string AutoupdateOnlyOnWifiSetting = "AutoupdateOnlyOnWifi";
        private const string NeedNewCountersBaseSetting = "NeedNewCountersBase";
        private const string BalanceParserStringSetting = "BalanceParserString";
        private const string LimitParserStringSetting = "LimitParserString";
        private const string AutoupdatePeriodSetting = "AutoupdatePeriod";
        private const string BacktileEnabledSetting = "BacktileEnabled";
        private const string ShowRefreshDateOnTileSetting = "ShowRefreshDateOnTile";
        private const string BeelinePostpaidBalanceParserStringSetting = "BeelinePostpaidBalanceParserString";

        public static string CountersFilePath = "countersng.xml";
        /// <summary>
        /// Holds a {0} placeholder, so it has to be filled through string.Format before it can be
        /// used as a file name.
        /// </summary>
        public static string MyCountersFilePath = "mycounters{0}.xml";
        public static string CountersFileUpdatePath = "http://files.example/countersng.xml";

        public static int CountersFileUpdatePeriod = 1;
        public static int CountersFileUpdatePermanentPeriod = 3;
        public static int TrialCount = 7;

        public event PropertyChangedEventHandler PropertyChanged;

        // Our isolated storage settings
        IsolatedStorageSettings isolatedStore; 

        public ApplicationSettings()
        {
            // IsolatedStorageSettings.ApplicationSettings is one dictionary for the whole
            // application, so every ApplicationSettings instance reads and writes the same values.
            isolatedStore = IsolatedStorageSettings.ApplicationSettings;
        }

        private void InvokePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this,new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Returns true when the key is new or when the stored object and value differ by the !=
        /// operator on object. PropertyChanged is raised in both cases. Nothing is written to
        /// storage here, so callers must call Save afterwards.
        /// </summary>
        public bool AddOrUpdateValue(string Key, Object value)
        {
            bool valueChanged = false;

            // If the key exists
            if (isolatedStore.Contains(Key))
            {
                // If the value has changed
                if (isolatedStore[Key] != value)
                {
                    // Store the new value
                    isolatedStore[Key] = value;
                    valueChanged = true;
                }
            }
            // Otherwise create the key.
            else
            {
                isolatedStore.Add(Key, value);
                valueChanged = true;
            }
            // Runs even when valueChanged is false, so listeners are notified on every call, not
            // only on real changes.
            InvokePropertyChanged(Key);
            return valueChanged;
        }

        /// <summary>
        /// A missing key yields defaultValue. A stored value of another type makes the cast throw
        /// InvalidCastException, and a stored null cast to a value type such as int throws
        /// NullReferenceException.
        /// </summary>
        public valueType GetValueOrDefault<valueType>(string Key, valueType defaultValue)
        {
            valueType value;
            if (isolatedStore.Contains(Key))
            {
                value = (valueType)isolatedStore[Key];
            }
            else
            {
                value = defaultValue;
            }
            return value;
        }

        public void Save()
        {
            // IsolatedStorageSettings.Save writes the whole dictionary to isolated storage, not
            // just the key changed last.
            isolatedStore.Save();
        }

        public string MainPhone
        {
            get
            {
                return GetValueOrDefault<string>(MainPhoneSetting, string.Empty);
            }
            set
            {
                AddOrUpdateValue(MainPhoneSetting, value);
                InvokePropertyChanged(MainPhoneSetting);
                Save();
            }
        }

        public int TrialCounter
        {
            get
            {
                return GetValueOrDefault<int>(TrialCounterSetting, 0);
            }
            set
            {
                AddOrUpdateValue(TrialCounterSetting, value);
                InvokePropertyChanged(TrialCounterSetting);
                Save();
            }
        }

        public List<BalanceInfo> BalanceInfos
        {
            get
            {
                // Any exception from reading or casting the stored list becomes null, the same
                // result as when no list was ever stored, so callers must handle null.
                try
                {
                    return GetValueOrDefault<List<BalanceInfo>>(BalanceInfosSetting, null);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set
            {
                AddOrUpdateValue(BalanceInfosSetting, value);
                InvokePropertyChanged(BalanceInfosSetting);
                Save();
            }
        }

        public int RegionNumber
        {
            get
            {
                return GetValueOrDefault<int>(RegionNumberSetting, 0);
            }
            set
            {
                AddOrUpdateValue(RegionNumberSetting, value);
                Save();
            }
        }

        public bool RefreshAllPhones
        {
            get
            {
                return GetValueOrDefault<bool>(RefreshAllPhonesSetting, false);
            }
            set
            {
                AddOrUpdateValue(RefreshAllPhonesSetting, value);
                Save();
            }
        }
        public DateTime LastCountersFileUpdate
        {
            get
            {
                // Falls back to DateTime.MinValue when never stored, which is earlier than any
                // real update time.
                return GetValueOrDefault<DateTime>(LastCountersFileUpdateSetting, DateTime.MinValue);
            }
            set
            {
                AddOrUpdateValue(LastCountersFileUpdateSetting, value);
                Save();
            }
        }

        public bool AutoupdateOnlyOnWifi
        {
            get
            {
                // Defaults to true when never set, as NeedNewCountersBase and BacktileEnabled also
                // do.
                return GetValueOrDefault<bool>(AutoupdateOnlyOnWifiSetting, true);
            }
            set
            {
                AddOrUpdateValue(AutoupdateOnlyOnWifiSetting, value);
                Save();
            }
        }
        public bool NeedNewCountersBase
        {
            get
            {
                return GetValueOrDefault<bool>(NeedNewCountersBaseSetting, true);
            }
            set
            {
                AddOrUpdateValue(NeedNewCountersBaseSetting, value);
                Save();
            }
        }
        public string BalanceParserString
        {
            get
            {
                // This default regular expression is used until a value is stored. The escaped
                // \\r\\n\\t in this ordinary string reach the regex as \r\n\t, and the named group
                // value captures a run of digits, commas and minus signs inside the strong tag.
                return GetValueOrDefault<string>(BalanceParserStringSetting,"<th>Ваш текущий баланс[: \\r\\n\\t]*<strong>(?<value>[-,0-9]+).*</strong></th>");
            }
            set
            {
                AddOrUpdateValue(BalanceParserStringSetting, value);
                Save();
            }
        }
        public string LimitParserString
        {
            get
            {
                // Same shape as the balance pattern: the group value takes digits, commas and
                // minus signs from a strong tag found after the limit label.
                return GetValueOrDefault<string>(LimitParserStringSetting, ">Лимит.*[ \\r\\n\\t]*<strong>(?<value>[-,0-9]+).*</strong>");
            }
            set
            {
                AddOrUpdateValue(LimitParserStringSetting, value);
                Save();
            }
        }
        public int AutoupdatePeriod
        {
            get
            {
                return GetValueOrDefault<int>(AutoupdatePeriodSetting, 0);
            }
            set
            {
                AddOrUpdateValue(AutoupdatePeriodSetting, value);
                Save();
            }
        }

        public bool BacktileEnabled
        {
            get
            {
                return GetValueOrDefault<bool>(BacktileEnabledSetting, true);
            }
            set
            {
                AddOrUpdateValue(BacktileEnabledSetting, value);
                Save();
            }
        }

        public bool ShowRefreshDateOnTile
        {
            get
            {
                return GetValueOrDefault<bool>(ShowRefreshDateOnTileSetting, false);
            }
            set
            {
                AddOrUpdateValue(ShowRefreshDateOnTileSetting, value);
                Save();
            }
        }

        public string BeelinePostpaidBalanceParserString
        {
            get
            {
                // A verbatim string, so the backslashes reach the regex unchanged. Unlike the
                // other two patterns, the value group here also accepts dots and, because it uses
                // *, may match an empty string.
                return GetValueOrDefault<string>(BeelinePostpaidBalanceParserStringSetting, @"Текущий баланс.*</td>[\r\n\t ]*<td.*>[\r\n\t ]*(?<value>[-\.,0-9]*)</td>");
            }
            set
            {
                AddOrUpdateValue(BeelinePostpaidBalanceParserStringSetting, value); 
                Save();
            }
        }
    }
}
