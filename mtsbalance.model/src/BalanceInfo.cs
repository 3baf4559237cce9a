/*
 * Holds one account's state for data binding: phone, credentials, balance, limit and a collection
 * of counters, and raises PropertyChanged so a bound view refreshes. Setters raise the property's
 * own name and also the names of read-only values computed from it, such as BalanceVisible or
 * FormattedPhone. Int32.MinValue in the balance and limit fields marks a value not yet assigned,
 * and several getters test for it. The counters are split on demand into three filtered lists by
 * their Accumulate and Collect flags. After counters change in place, RedrawCounters makes the
 * view re-read those lists, and SortCounters orders the collection by counter type.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace braravex.w7p.mtsbalance
{
    [DataContract]
    public class BalanceInfo : INotifyPropertyChanged
    {
        private string _Phone;
        private string _Title;
        private string _Password;
        private int _RegionNumber;
        private int _Balance;
        private int _Limit;
        private ObservableCollection<Counter> _Counters = new ObservableCollection<Counter>();
        private string _RawValues;
        private bool _Warning;
        private string _TarifPlan;
        private int _Operator;
        private DateTime _LastReload;

        /// <summary>
        /// TarifPlan and RawValues stay null here, and the counter collection starts as the empty
        /// one from its field initializer.
        /// </summary>
        public BalanceInfo(string title, string phone, string password)
        {
            _Title = title;
            _Phone = phone;
            _Operator = 0;
            _Password = password;
            _RegionNumber = 0;
            _LastReload = DateTime.MinValue;
            // Int32.MinValue is the unassigned marker: while it holds, BalanceVisible is false,
            // IsPhoneSetAndNotUpdated can be true and LimitAsString is empty.
            _Balance = Int32.MinValue;
            _Limit = Int32.MinValue;
        }

        /// <summary>
        /// Returns the raw phone, not the title or the formatted phone, so anything that shows the
        /// object through ToString displays the bare digits.
        /// </summary>
        public override string ToString()
        {
            return Phone;
        }

        [DataMember]
        public string Title
        {
            // Falls back to the phone when the title is null or empty, so an entry created without
            // a title shows its number.
            get { return string.IsNullOrEmpty(_Title) ? _Phone : _Title; }
            set { _Title = value; InvokePropertyChanged("Title"); }
        }

        [DataMember]
        public string Phone
        {
            get
            {
                return this._Phone;
            }
            set
            {
                this._Phone = value;
                // Besides Phone itself, the values derived from _Phone are raised so bound views
                // re-read IsPhoneSet, IsPhoneSetAndNotUpdated and FormattedPhone.
                InvokePropertyChanged("IsPhoneSet");
                InvokePropertyChanged("IsPhoneSetAndNotUpdated");
                InvokePropertyChanged("Phone");
                InvokePropertyChanged("FormattedPhone");
            }
        }

        [DataMember]
        public int Operator
        {
            get
            {
                return this._Operator;
            }
            set
            {
                this._Operator = value;
                InvokePropertyChanged("Operator");
            }
        }

        [DataMember]
        public string Password
        {
            get
            {
                return this._Password;
            }
            set
            {
                this._Password = value;
                InvokePropertyChanged("Password");
            }
        }

        [DataMember]
        public string TarifPlan
        {
            get
            {
                return this._TarifPlan;
            }
            set
            {
                this._TarifPlan = value;
                InvokePropertyChanged("TarifPlan");
            }
        }

        [DataMember]
        public int RegionNumber
        {
            get
            {
                return this._RegionNumber;
            }
            set
            {
                this._RegionNumber = value;
                InvokePropertyChanged("RegionNumber");
            }
        }

        [DataMember]
        public DateTime LastReload
        {
            get
            {
                return this._LastReload;
            }
            set
            {
                this._LastReload = value;
                InvokePropertyChanged("LastReload");
            }
        }

        [DataMember]
        public int Balance
        {
            get
            {
                return this._Balance;
            }
            set
            {
                this._Balance = value;
                // Every value that reads _Balance is raised, including IsPhoneSetAndNotUpdated,
                // which turns false once a real balance replaces Int32.MinValue.
                InvokePropertyChanged("BalanceVisible");
                InvokePropertyChanged("Balance");
                InvokePropertyChanged("BalanceAsText");
                InvokePropertyChanged("IsPhoneSetAndNotUpdated");
            }
        }

        [DataMember]
        public int Limit
        {
            get
            {
                return this._Limit;
            }
            set
            {
                this._Limit = value;
                InvokePropertyChanged("Limit");
                // LimitAsString is raised too because its text is computed from Limit.
                InvokePropertyChanged("LimitAsString");
            }
        }

        [DataMember]
        public ObservableCollection<Counter> Counters
        {
            get
            {
                return _Counters;
            }
            // The three filtered lists are rebuilt from the new collection, and each is raised.
            set
            {
                _Counters = value;
                InvokePropertyChanged("Counters");
                InvokePropertyChanged("BasicCounters");
                InvokePropertyChanged("AccumulatorCounters");
                InvokePropertyChanged("CollectedCounters");
            }
        }

        /// <summary>
        /// Counters with neither flag set. A counter with both Accumulate and Collect set appears
        /// in both of the next two lists but not in this one.
        /// </summary>
        public List<Counter> BasicCounters
        {
            get
            {
                // Each read builds a new List, so edits to the returned list leave Counters
                // unchanged, and in-place changes to the collection reach the view only after
                // these names are raised.
                return _Counters.Where(c => (!c.Accumulate && !c.Collect)).ToList();
            }
        }

        public List<Counter> AccumulatorCounters
        {
            get
            {
                return _Counters.Where(c => c.Accumulate).ToList();
            }
        }

        public List<Counter> CollectedCounters
        {
            get
            {
                return _Counters.Where(c => c.Collect).ToList();
            }
        }

        [DataMember]
        public string RawValues
        {
            get
            {
                return this._RawValues;
            }
            set
            {
                // Unlike the other setters this raises no notification, so bound views are not
                // told when RawValues changes.
                this._RawValues = value;
            }
        }

        [DataMember]
        public bool Warning
        {
            get
            {
                return this._Warning;
            }
            set
            {
                this._Warning = value;
                InvokePropertyChanged("Warning");
            }
        }

        public bool IsPhoneSet
        {
            get
            {
                return this._Phone != string.Empty;
            }
            // The assigned value is discarded; the setter only raises the notification, because
            // the getter derives its result from _Phone.
            private set
            {
                InvokePropertyChanged("IsPhoneSet");
            }
        }

        public bool IsPhoneSetAndNotUpdated
        {
            get
            {
                // True while a phone is set and the balance still holds the Int32.MinValue marker,
                // so it turns false on the first real balance.
                return IsPhoneSet && _Balance == Int32.MinValue;
            }
            // As with IsPhoneSet, the value is ignored and only the notification is raised.
            private set
            {
                InvokePropertyChanged("IsPhoneSetAndNotUpdated");
            }
        }

        public bool BalanceVisible
        {
            get
            {
                return _Balance != Int32.MinValue;
            }
            private set
            {
                InvokePropertyChanged("BalanceVisible");
            }
        }

        /// <summary>
        /// Used after adding, removing or editing counters inside the existing collection: the
        /// Counters setter does not run then, so without these notifications the three filtered
        /// lists would stay stale in the view.
        /// </summary>
        public void RedrawCounters()
        {
            InvokePropertyChanged("BasicCounters");
            InvokePropertyChanged("AccumulatorCounters");
            InvokePropertyChanged("CollectedCounters");
        }

        public string FormattedPhone
        {
            get
            {
                // Ten digits are split 3-3-2-2, e.g. 0123456789 gives +7 012 345 67 89; any other
                // length is split 2-3-2-2, e.g. 012345678 gives +375 01 234 56 78.
                if (_Phone.Length == 10)
                {
                    // Russia
                    return String.Format("+7 {0} {1} {2} {3}", _Phone.Substring(0, 3), _Phone.Substring(3, 3), _Phone.Substring(6, 2), _Phone.Substring(8, 2));
                }
                else
                {
                    // Belarus
                    return String.Format("+375 {0} {1} {2} {3}", _Phone.Substring(0, 2), _Phone.Substring(2, 3), _Phone.Substring(5, 2), _Phone.Substring(7, 2));
                }
            }
        }

        public string LimitAsString
        {
            get
            {
                // Returns an empty string while Limit holds the Int32.MinValue marker, otherwise
                // its decimal text, e.g. 500 gives "500".
                return Limit != Int32.MinValue ? Limit.ToString() : String.Empty;
            }
        }

        // INotifyPropertyChange Implementation
        public event PropertyChangedEventHandler PropertyChanged;

        private void InvokePropertyChanged(string propertyName)
        {
            // Checking for subscribers first avoids invoking a null delegate when nothing is
            // bound.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Rebuilds the counters in the fixed type order Balance, Minutes, SMS, MMS, Data, Money,
        /// Service, Unknown; Where keeps the original order within each type, so [SMS a, Balance b,
        /// SMS c] becomes [Balance b, SMS a, SMS c].
        /// </summary>
        public void SortCounters()
        {
            ObservableCollection<Counter> sorted = new ObservableCollection<Counter>();

            sorted.AddRange(_Counters.Where(c => c.CounterType == CounterTypeEnum.Balance));
            sorted.AddRange(_Counters.Where(c => c.CounterType == CounterTypeEnum.Minutes));
            sorted.AddRange(_Counters.Where(c => c.CounterType == CounterTypeEnum.SMS));
            sorted.AddRange(_Counters.Where(c => c.CounterType == CounterTypeEnum.MMS));
            sorted.AddRange(_Counters.Where(c => c.CounterType == CounterTypeEnum.Data));
            sorted.AddRange(_Counters.Where(c => c.CounterType == CounterTypeEnum.Money));
            sorted.AddRange(_Counters.Where(c => c.CounterType == CounterTypeEnum.Service));
            sorted.AddRange(_Counters.Where(c => c.CounterType == CounterTypeEnum.Unknown));

            // The field is replaced directly, so none of the Counters setter's notifications are
            // raised here.
            _Counters = sorted;
        }
    }
}
