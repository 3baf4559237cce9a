/*
 * Holds the fixed set of automatic-update intervals, each pairing a number from 0 to 4 with a
 * length in minutes and a display name, and turns a stored number into a TimeSpan.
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
            var updates = new List<AutoupdatePeriod>();
            updates.Add(new AutoupdatePeriod(0, 30, "30 минут"));
            updates.Add(new AutoupdatePeriod(1, 60, "час"));
            updates.Add(new AutoupdatePeriod(2, 180, "3 часа"));
            updates.Add(new AutoupdatePeriod(3, 360, "6 часов"));
            updates.Add(new AutoupdatePeriod(4, 1440, "сутки"));

            AutoupdatePeriods = updates;
        }
        public TimeSpan GetCheckTimeSpan(int period)
        {
            // Single throws when no period has the given number. For 2, the 180 minutes become a
            // TimeSpan of three hours.
            return new TimeSpan(0, AutoupdatePeriods.Single(c => c.Number == period).Minutes, 0);
        }
    }

    public class AutoupdatePeriod
    {
        public int Number { get; set; }
        public int Minutes { get; set; }
        public string Name { get; set; }

        public AutoupdatePeriod(int number, int minutes, string name)
        {
            this.Number = number;
            this.Minutes = minutes;
            this.Name = name;
        }
        /// <summary>
        /// Returning Name lets a control that shows these objects list their display text.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
