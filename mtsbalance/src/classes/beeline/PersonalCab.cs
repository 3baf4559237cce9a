using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace braravex.w7p.mtsbalance.classes.beeline
{
    /// <summary>
    /// Reads the personal cabinet's pages.
    /// </summary>
    public class PersonalCab
    {
        internal static string GetRegionURL(int number)
        {
            switch (number)
            {
                case 0: return "uslugi.beeline.ru";
                default: throw new InvalidOperationException("wrong region number: " + number);
            }
        }

        public static bool IsPersonalCabAccessed(string content)
        {
            if (content.Contains("Личный кабинет"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The content is already lower-cased; a logged-in page links to the log out.
        /// </summary>
        public static bool IsLoggedIn(string content)
        {
            if (content.Contains("logout.do"))
            {
                return true;
            }
            return false;
        }

        public static bool IsPostpaid(string content)
        {
            if (content.Contains("постоплатн"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// One counter per row of the financial info table. The row "Основной баланс" is the
        /// balance counter (code "balance"); the others are typed by their names.
        /// </summary>
        internal static List<Counter> ExtractCounters(string content, ref string raw)
        {
            var counters = new List<Counter>();
            Regex reTable = new Regex(@"<table class=""financial-info"">(?<value>.+?)</table>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Match m = reTable.Match(content);
            raw = m.Success ? m.Groups["value"].Value : string.Empty;

            Regex re = new Regex(@"<tr><td class=""name"">(?<name>[^<]+)</td><td class=""value"">(?<value>[-\.,0-9]+)[^<]*</td><td class=""expire"">(?<expire>[^<]*)</td></tr>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            foreach (Match match in re.Matches(raw))
            {
                var name = match.Groups["name"].Value.Trim();
                var c = new Counter() { Code = name, CounterType = GetCounterType(name.ToLowerInvariant()), CurrentValue = GetValue(match.Groups["value"].Value), Refreshed = true };
                if (name == "Основной баланс")
                {
                    c.Code = "balance";
                    c.CounterType = CounterTypeEnum.Balance;
                }
                var expire = match.Groups["expire"].Value.Trim();
                if (expire != string.Empty)
                {
                    c.Expire = DateTime.Parse(expire, new CultureInfo("ru-RU")).ToShortDateString();
                }
                counters.Add(c);
            }
            return counters;
        }

        private static CounterTypeEnum GetCounterType(string name)
        {
            if (name.Contains("минут"))
                return CounterTypeEnum.Minutes;
            if (name.Contains("sms") | name.Contains("смс"))
                return CounterTypeEnum.SMS;
            if (name.Contains("mms") | name.Contains("ммс"))
                return CounterTypeEnum.MMS;
            if (name.Contains("интернет"))
                return CounterTypeEnum.Data;
            return CounterTypeEnum.Money;
        }

        internal static int ExtractPostpaidBalance(string content)
        {
            // The pattern comes from the settings and must have a group named "value".
            Regex re = new Regex(App.AppSettings.BeelinePostpaidBalanceParserString, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Match m = re.Match(content);
            var value = m.Success ? m.Groups["value"].Value : string.Empty;
            if (value != string.Empty)
            {
                return GetValue(value);
            }
            // Int32.MinValue means the balance was not found.
            return Int32.MinValue;
        }

        private static int GetValue(string value)
        {
            // A decimal comma becomes a point, and the fraction is dropped: "123,75" gives 123.
            return (int)double.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat);
        }
    }
}
