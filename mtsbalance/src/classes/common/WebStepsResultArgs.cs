using System;
using System.Collections.Generic;

namespace braravex.w7p.mtsbalance.classes.common
{
    /// <summary>
    /// The outcome of one number's update. Balance and Limit start at Int32.MinValue, the "not
    /// loaded" value BalanceInfo uses; an error result carries only ErrorType (the message title)
    /// and ErrorText.
    /// </summary>
    public class WebStepsResultArgs
    {
        public BalanceInfo BalanceInfoObject { get; private set; }
        public bool IsError { get; set; }
        public string ErrorType { get; private set; }
        public string ErrorText { get; private set; }
        public List<Counter> Counters { get; set; }
        public int Balance { get; set; }
        public int Limit { get; set; }
        public bool IsWarning { get; set; }
        public string TarifPlan { get; set; }

        /// <summary>
        /// Offers the unlock details page with the error (a locked robot login).
        /// </summary>
        public bool ShowWarningPage { get; set; }

        /// <summary>
        /// Set by UniversalUpdater on the result of its last number.
        /// </summary>
        public bool IsLast { get; set; }

        public WebStepsResultArgs(BalanceInfo balanceInfo, bool isError, string errorType, string errorText)
        {
            BalanceInfoObject = balanceInfo;
            IsError = isError;
            ErrorType = errorType;
            ErrorText = errorText;
            Counters = new List<Counter>();
            Balance = Int32.MinValue;
            Limit = Int32.MinValue;
            TarifPlan = string.Empty;
        }
    }
}
