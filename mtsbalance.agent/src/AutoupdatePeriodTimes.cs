/*
 * Builds a fixed table of auto-update intervals and turns a stored period number into the TimeSpan
 * that the scheduled agent compares with the time since the last reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace braravex.w7p.mtsbalance
{
    public class AutoupdatePeriodTimes
    {
        public List<AutoupdatePeriod> AutoupdatePeriods { get; set; }

        public AutoupdatePeriodTimes()
        {
            List<AutoupdatePeriod> ap = new List<AutoupdatePeriod>();
            ap.Add(new AutoupdatePeriod(0,30,"30 минут"));
            ap.Add(new AutoupdatePeriod(1, 60, "час"));
            ap.Add(new AutoupdatePeriod(2, 180, "3 часа"));
            ap.Add(new AutoupdatePeriod(3, 360, "6 часов"));
            ap.Add(new AutoupdatePeriod(4, 1440, "сутки"));
            AutoupdatePeriods = ap;
        }

        /// <summary>
        /// Single throws when no entry, or more than one, has the given Number. For example, period
        /// 2 finds 180 minutes and yields a span of three hours.
        /// </summary>
        public TimeSpan GetCheckTimeSpan(int period)
        {
            return new TimeSpan(0, AutoupdatePeriods.Single(c => c.Number == period).Minutes, 0);
        }
    }
}
