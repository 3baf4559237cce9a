/*
 * Describes one balance counter, such as remaining minutes, SMS or data, as a serializable,
 * bindable object. Display values are computed on read: the icon name and tile image path fall
 * back to the lowercased counter type when Icon is empty, and the description falls back to a
 * fixed label per type. RefreshCounter copies fresh values from another instance into this one and
 * sets the unserialized Refreshed flag. IsSelected reports balance counters as selected whatever
 * the stored flag holds.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows;

namespace braravex.w7p.mtsbalance
{
    [DataContract]
    public class Counter : INotifyPropertyChanged
    {
        private const string IconPathTemplate = "/mtsbalance;component/images/counters/{0}.png";

        /// <summary>
        /// Not a data member, so it is not serialized; RefreshCounter sets it to true.
        /// </summary>
        public bool Refreshed;

        [DataMember]
        public string Code { get; set; }

        [DataMember]
        public CounterTypeEnum CounterType { get; set; }

        [DataMember]
        public int CurrentValue { get; set; }

        [DataMember]
        public string Expire { get; set; }

        [DataMember]
        public bool Accumulate { get; set; }

        [DataMember]
        public bool Collect { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Icon { get; set; }

        [DataMember]
        public bool Selected { get; set; }

        public string CounterIcon
        {
            get
            {
                // Uses Icon when it is set, otherwise the type name in lowercase, e.g. an empty
                // Icon with type Minutes gives "minutes".
                return Icon != string.Empty ? Icon : CounterType.ToString().ToLower();
            }
        }

        public string CounterTileIcon
        {
            get
            {
                // Both branches insert a name into the template: an empty Icon with type SMS gives
                // /mtsbalance;component/images/counters/sms.png, and Icon "x" gives
                // /mtsbalance;component/images/counters/x.png.
                return Icon != string.Empty
                    ? string.Format(IconPathTemplate, Icon)
                    : string.Format(IconPathTemplate, CounterType.ToString().ToLower());
            }
        }

        public string DescriptionString
        {
            get
            {
                string str = string.Empty;

                // A non-empty Description wins; otherwise each type maps to a fixed lowercase
                // label, and Unknown yields an empty string.
                if (Description != string.Empty)
                {
                    str = Description;
                }
                else
                {
                    switch (CounterType)
                    {
                        case CounterTypeEnum.Balance:
                            {
                                str = "баланс";
                                break;
                            }

                        case CounterTypeEnum.Minutes:
                            {
                                str = "минуты";
                                break;
                            }

                        case CounterTypeEnum.SMS:
                            {
                                str = "sms";
                                break;
                            }

                        case CounterTypeEnum.MMS:
                            {
                                str = "mms";
                                break;
                            }

                        case CounterTypeEnum.Data:
                            {
                                str = "данные";
                                break;
                            }

                        case CounterTypeEnum.Service:
                            {
                                str = "услуги";
                                break;
                            }

                        case CounterTypeEnum.Money:
                            {
                                str = "рубли";
                                break;
                            }

                        case CounterTypeEnum.Unknown:
                            {
                                str = string.Empty;
                                break;
                            }
                    }
                }

                return str;
            }
        }

        public bool IsSelected
        {
            get
            {
                // Balance counters report selected whatever Selected holds; the setter still
                // stores and announces the value, which only shows for other types.
                return CounterType == CounterTypeEnum.Balance ? true : Selected;
            }
            set
            {
                Selected = value;
                InvokePropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// CurrentValue starts at -1 and the strings at empty, so CounterIcon, CounterTileIcon and
        /// DescriptionString use their type-based fallbacks until Icon or Description is set;
        /// Collect and Selected stay false.
        /// </summary>
        public Counter()
        {
            Code = string.Empty;
            CounterType = CounterTypeEnum.Unknown;
            CurrentValue = -1;
            Expire = string.Empty;
            Accumulate = false;
            Description = string.Empty;
            Icon = string.Empty;
        }

        /// <summary>
        /// Copies value, expiry, both flags and the description from c but keeps this counter's
        /// Code, CounterType, Icon and Selected, then sets Refreshed. No PropertyChanged is raised
        /// here; BalanceInfo.RedrawCounters raises the names of the filtered lists.
        /// </summary>
        public void RefreshCounter(Counter c)
        {
            CurrentValue = c.CurrentValue;
            Expire = c.Expire;
            Accumulate = c.Accumulate;
            Description = c.Description;
            this.Collect = c.Collect;
            Refreshed = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers attached, raising a name does nothing.
        /// </summary>
        private void InvokePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
