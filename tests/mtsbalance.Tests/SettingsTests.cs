/*
 * Checks that ApplicationSettings writes its values and a new instance reads them back with their
 * types intact. A BalanceInfo holding one Counter, the main phone, the trial counter, the refresh
 * flag and a DateTime are all set on one instance. IsolatedStorageSettings.Reset is then called
 * before a second instance is built and compared field by field.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using braravex.w7p.mtsbalance;
using Xunit;

namespace mtsbalance.Tests
{
    [Collection("phone")]
    public class SettingsTests
    {
        [Fact]
        public void SettingsKeepTheirTypesThroughSaveAndAFreshRead()
        {
            Fresh.Reset();
            var when = new DateTime(2012, 12, 31, 10, 30, 0);
            var bi = new BalanceInfo("дом", "9031234567", "Bee1pass") { Operator = 2, Balance = 56, LastReload = when };
            bi.Counters.Add(new Counter { Code = "min", CounterType = CounterTypeEnum.Minutes, CurrentValue = 150, IsSelected = true });
            var settings = new ApplicationSettings();
            settings.BalanceInfos = new List<BalanceInfo> { bi };
            settings.MainPhone = "9031234567";
            settings.TrialCounter = 3;
            settings.RefreshAllPhones = true;
            settings.LastCountersFileUpdate = when;

            // Runs between the writes and the second construction, so the values compared below
            // are those the new instance reads.
            IsolatedStorageSettings.Reset();
            var read = new ApplicationSettings();
            var kept = read.BalanceInfos.Single();
            // Tuples compare element by element, so one assert covers every BalanceInfo field set
            // above.
            Assert.Equal(("дом", "9031234567", "Bee1pass", 2, 56, when), (kept.Title, kept.Phone, kept.Password, kept.Operator, kept.Balance, kept.LastReload));
            var counter = kept.Counters.Single();
            Assert.Equal(("min", CounterTypeEnum.Minutes, 150, true), (counter.Code, counter.CounterType, counter.CurrentValue, counter.IsSelected));
            Assert.Equal(("9031234567", 3, true, when), (read.MainPhone, read.TrialCounter, read.RefreshAllPhones, read.LastCountersFileUpdate));
        }
    }
}
