/*
 * Scrapes the self-care web pages. It picks a regional host, pulls the view-state token, balance,
 * tariff and limit out of HTML, and recognises login and error states by fixed phrases. Counters
 * come from the account-status list: ExtractCounters counts its list items, then matches them
 * against per-type regexes stored in an XML counters file, first the per-phone file and then the
 * shared one, and warns when the counts differ. Balance and limit patterns are read from settings,
 * which the counters file updater fills, so they must be set before parsing.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Net;

namespace braravex.w7p.mtsbalance.classes.mts
{
    public class IHelper
    {
        /// <summary>
        /// number selects a region: 0 to 6 for the full site and 0 to 5 for the pda site. Any other
        /// value throws, so 6 with usepda true throws too. The returned host carries no scheme.
        /// </summary>
        internal static string GetRegionURL(int number, bool usepda)
        {
            if (usepda == false)
            {
                switch (number)
                {
                    case 0:
                        return "ihelper.mts.ru";
                    case 1:
                        return "ihelper.nw.mts.ru";
                    case 2:
                        return "ihelper.nnov.mts.ru";
                    case 3:
                        return "ihelper.ug.mts.ru";
                    case 4:
                        return "ihelper.sib.mts.ru";
                    case 5:
                        return "ihelper.primorye.mts.ru";
                    case 6:
                        return "ihelper.mts.by";
                    default:
                        throw new InvalidOperationException("wrong region number: " + number);
                }
            }
            else
            {
                switch (number)
                {
                    case 0:
                        return "ip.mts.ru/selfcarepda";
                    case 1:
                        return "ip.nw.mts.ru/selfcarepda";
                    case 2:
                        return "ip.nnov.mts.ru/selfcarepda";
                    case 3:
                        return "ihelper.ug.mts.ru/selfcarepda";
                    case 4:
                        return "ip.sib.mts.ru/selfcarepda";
                    case 5:
                        return "ihelper.primorye.mts.ru/selfcarepda";
                    default:
                        throw new InvalidOperationException("wrong region number: " + number);
                }
            }
        }

        internal static string ExtractViewState(string content)
        {
            // Finds the hidden __VIEWSTATE input and returns its value URL-encoded, so it can go
            // straight into a form body; with no match it returns an encoded empty string.
            Regex re = new Regex(@"<input[\s\S]+?name=""__VIEWSTATE""[\s\S]+?value=""(?<value>[\s\S]+?)\""[\s\S]*?/>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Match m = re.Match(content);
            return HttpUtility.UrlEncode(m.Success ? m.Groups["value"].Value : string.Empty);
        }

        internal static int ExtractBalance(string content)
        {
            Regex re = new Regex(App.AppSettings.BalanceParserString, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Match m = re.Match(content);
            // The settings pattern must define a group named value. A missing match gives an empty
            // string and then the Int32.MinValue sentinel.
            var balance = HttpUtility.UrlDecode(m.Success ? m.Groups["value"].Value : string.Empty);
            if (balance != string.Empty)
            {
                // A comma decimal becomes a dot and the number is truncated: "123,45" becomes
                // 123.45 and then 123.
                return (int)double.Parse(balance.Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat);
            }
            return Int32.MinValue;
        }

        internal static string ExtractTarifPlan(string content)
        {
            // Without Singleline the greedy .* stays within one line, so the value runs to the
            // last </strong></li> on that line.
            Regex re = new Regex(@"<li>Тарифный план: <strong>(?<value>.*)</strong></li>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Match m = re.Match(content);
            return HttpUtility.UrlDecode(m.Success ? m.Groups["value"].Value : string.Empty).Trim();
        }

        internal static int ExtractLimit(string content)
        {
            Regex re = new Regex(App.AppSettings.LimitParserString, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Match m = re.Match(content);
            var limit = HttpUtility.UrlDecode(m.Success ? m.Groups["value"].Value : string.Empty);
            if (limit != string.Empty)
            {
                // Parsed like the balance: "500,00" gives 500, and no match gives Int32.MinValue.
                return (int)double.Parse(limit.Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat);
            }
            return Int32.MinValue;
        }

        internal static List<Counter> ExtractCounters(string content, BalanceInfo bi, out bool isWarning)
        {

            var counters = new List<Counter>();
            XDocument myxd = new XDocument();
            myxd.Add(new XElement("counters"));
            string accountStatus;
            // Singleline lets the list span several lines, and the lazy group stops at the first
            // </ul>.
            Regex regAccountStatus = new Regex(@"<ul class=""account-status"">(?<value>.+?)</ul>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Match m = regAccountStatus.Match(content);
            accountStatus = HttpUtility.UrlDecode(m.Success ? m.Groups["value"].Value : string.Empty);
            // The raw list text is kept on the balance info so it can be mailed when counters go
            // unparsed.
            bi.RawValues = accountStatus;
            // Each <li> in the list counts as one expected counter, and parsing is judged complete
            // only when the file-driven match count equals it.
            int regexpCountersCount = GetCountersCount(accountStatus);
            int countersFileCountersCount = 0;

            using (IsolatedStorageFile storeFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // The per-phone file name is built from the phone number, so each phone keeps its
                // own matched subset.
                var myCountersFile = String.Format(ApplicationSettings.MyCountersFilePath, bi.Phone);
                if (storeFile.FileExists(myCountersFile) == true)
                {
                    // Passing null for the document means the per-phone file is only read, never
                    // copied.
                    countersFileCountersCount = TranslateCounters(myCountersFile, counters, null, accountStatus);
                    if (countersFileCountersCount != regexpCountersCount)
                    {
                        // A per-phone file that no longer accounts for every list item is deleted
                        // and the shared file is tried. TranslateCounters clears the list first,
                        // so only the shared file's results remain.
                        storeFile.DeleteFile(myCountersFile);
                        countersFileCountersCount = TranslateCounters(ApplicationSettings.CountersFilePath, counters, myxd, accountStatus);
                        if (countersFileCountersCount == regexpCountersCount)
                        {
                            // The subset is saved only on an exact match, so a partial set never
                            // becomes the per-phone file.
                            CountersFileUpdater.SaveMyCountersFile(myxd, myCountersFile);
                        }
                    }
                }
                else
                {
                    countersFileCountersCount = TranslateCounters(ApplicationSettings.CountersFilePath, counters, myxd, accountStatus);
                    if (countersFileCountersCount == regexpCountersCount)
                    {
                        CountersFileUpdater.SaveMyCountersFile(myxd, myCountersFile);
                    }
                }
                // isWarning is true when the final count differs in either direction, e.g. 5 list
                // items against 4 matched counters.
                isWarning = (countersFileCountersCount == regexpCountersCount) ? false : true;
            }
            return counters;
        }

        /// <summary>
        /// Fills counters with what the file's patterns match and returns their total. When myxd is
        /// given, each type element that matched at least once is copied into it. A file that fails
        /// to open or load is deleted, and 0 is returned with the list empty.
        /// </summary>
        private static int TranslateCounters(string file, List<Counter> counters, XDocument myxd, string accountStatus)
        {
            counters.Clear();
            int res = 0;
            XDocument xd;
            using (IsolatedStorageFile storeFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                IsolatedStorageFileStream stream = null;
                try
                {
                    stream = storeFile.OpenFile(file, FileMode.Open);
                    xd = XDocument.Load(stream);
                    stream.Close();
                }
                catch (Exception)
                {
                    if(stream != null) stream.Close();
                    if (storeFile.FileExists(file))
                    {
                        storeFile.DeleteFile(file);
                    }
                    return 0;
                }
            }
            // Each child of the root holds a regex as its text and attributes for type, code and
            // options. type and code must be present, or reading their Value throws.
            foreach (XElement type in xd.Root.Elements())
            {
                // One pattern may match several list items, giving several counters that start
                // from the same code.
                var cs = UniversalCounterExtractor(accountStatus, type.Value);
                if (cs.Count > 0)
                {
                    if (myxd != null)
                    {
                        myxd.Element("counters").Add(new XElement(type));
                    }
                    res = res + cs.Count;
                    foreach (Counter c in cs)
                    {
                        CounterTypeEnum ct;

                        switch (type.Attribute("type").Value)
                        {
                            case "minutes":
                                ct = CounterTypeEnum.Minutes;
                                break;
                            case "sms":
                                ct = CounterTypeEnum.SMS;
                                break;
                            case "mms":
                                ct = CounterTypeEnum.MMS;
                                break;
                            case "data":
                                ct = CounterTypeEnum.Data;
                                break;
                            case "service":
                                ct = CounterTypeEnum.Service;
                                break;
                            case "money":
                                ct = CounterTypeEnum.Money;
                                break;
                            default:
                                ct = CounterTypeEnum.Unknown;
                                break;
                        }
                        c.Code = type.Attribute("code").Value;
                        bool success = false;
                        int itter = 0;
                        // A duplicate code gets a suffix appended to the current code: "min"
                        // becomes "min_cn0", and if that is taken too, "min_cn0_cn1". Only
                        // counters already added in this call are checked.
                        while (!success)
                        {
                            if (counters.SingleOrDefault(counter => counter.Code == c.Code) == null) success = true;
                            else c.Code += "_cn" + itter++;
                        }
                        if (type.Attribute("inkb") != null)
                        {
                            var inkb = bool.Parse(type.Attribute("inkb").Value);
                            if (inkb == true)
                            {
                                // With inkb true the value is divided by 1024, e.g. 2048 becomes
                                // 2.
                                c.CurrentValue = c.CurrentValue / 1024;
                            }
                        }
                        c.CounterType = ct;
                        if (type.Attribute("accumulate") != null)
                        {
                            c.Accumulate = bool.Parse(type.Attribute("accumulate").Value);
                        }
                        if (type.Attribute("collect") != null)
                        {
                            c.Collect = bool.Parse(type.Attribute("collect").Value);
                        }
                        if (type.Attribute("d") != null)
                        {
                            c.Description = type.Attribute("d").Value;
                        }
                        if (type.Attribute("icon") != null)
                        {
                            c.Icon = type.Attribute("icon").Value;
                        }
                        counters.Add(c);
                    }
                }
            }
            return res;
        }

        private static int GetCountersCount(string accountStatus)
        {
            Regex reg = new Regex(@"(<li>)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // Counts opening <li> tags, which equals the number of list items when each item
            // starts with one.
            return reg.Matches(accountStatus).Count;
        }

        private static int GetCounterValue(string value)
        {
            if (value != string.Empty)
            {
                // Commas become dots and leading or trailing dots are trimmed before an invariant
                // parse and truncation: "12,5." gives "12.5" and then 12. An empty value returns
                // -1.
                return (int)double.Parse(value.Replace(',', '.').Trim(new char[] { '.' }), CultureInfo.InvariantCulture.NumberFormat);
            }
            return -1;
        }

        //counter extractor
        private static List<Counter> UniversalCounterExtractor(string content, string regexp)
        {
            string expire = string.Empty;
            int value;
            List<Counter> counters = new List<Counter>();
            // Wrapping the pattern in <li> and </li> ties each match to one list item. The pattern
            // must name a value group and may name an expire group.
            regexp = "<li>" + regexp + "</li>";
            Regex re = new Regex(regexp, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            MatchCollection matches = re.Matches(content);

            foreach (Match match in matches)
            {
                value = GetCounterValue(match.Groups["value"].Value);
                expire = match.Groups["expire"].Value;
                if (expire != string.Empty)
                {
                    expire = ExpireDateExtractor(expire);
                }
                // Items whose value group is empty are skipped through the -1 result, and so is an
                // item that parses to exactly -1.
                if (value != -1) counters.Add(new Counter() { CurrentValue = value, Expire = expire, Refreshed = true });
            }

            return counters;
        }

        private static string ExpireDateExtractor(string expire)
        {

            // Takes the first run of three dot-separated digit groups in day.month.year order,
            // parses it with Russian culture and returns it as a short date in the current
            // culture; no run gives an empty string.
            Regex re = new Regex(@"(\d*\.\d*\.\d*)");
            Match match = re.Match(expire);
            if (match.Success)
            {
                return DateTime.Parse(match.Value, new CultureInfo("ru-RU")).ToShortDateString();
            }
            return string.Empty;
        }

        /// <summary>
        /// This check and the similar ones below look only for fixed phrases in the page text, so
        /// they depend on the site's exact wording.
        /// </summary>
        public static bool PasswordNotSet(string content)
        {
            if (content.Contains("На номере телефона пароль не установлен или не действителен."))
            {
                return true;
            }
            return false;
        }

        public static bool WrongPassword(string content)
        {
            if (content.Contains("Введен неверный пароль."))
            {
                return true;
            }
            return false;
        }

        public static bool AccessBlocked(string content)
        {
            if (content.Contains("Доступ к Интернет-Помощнику заблокирован"))
            {
                return true;
            }
            return false;
        }

        public static bool IsIHelperAccessed(string content)
        {
            if (content.Contains("Интернет-Помощник"))
            {
                return true;
            }
            return false;
        }

        public static bool IsLoggedIn(string content)
        {
            if (content.Contains("Тарифный план"))
            {
                return true;
            }
            return false;
        }

        public static string GetError(string content)
        {
            // Returns the text just before a </div on a line containing b_error, taken after the
            // last "> that precedes it; no match gives an empty string.
            Regex re = new Regex("b_error.*\">(?<value>[^<>]*)</div", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Match m = re.Match(content);
            return HttpUtility.UrlDecode(m.Success ? m.Groups["value"].Value : string.Empty);
        }

        internal static bool IsAccountStatusAccessed(string content)
        {
            if (content.Contains("Ваш текущий баланс"))
            {
                return true;
            }
            return false;
        }

        
    }
}
