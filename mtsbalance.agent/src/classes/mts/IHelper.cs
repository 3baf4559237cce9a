/*
 * Scrapes the account pages that IHelperUpdater walks through. It picks the host for a region,
 * extracts the ViewState, balance, limit and tariff plan with regular expressions, and recognises
 * logon outcomes by fixed phrases. ExtractCounters matches the account-status list against counter
 * definitions kept as XML in isolated storage, trying a per-phone file first and then the shared
 * counters file; each element's text is a regex fragment. The number of recognised counters is
 * compared with the number of list items, which decides whether the per-phone file is rewritten
 * and whether a warning is raised. The balance and limit patterns come from settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using System.Xml.Linq;
using System.IO.IsolatedStorage;
using System.Globalization;
using braravex.w7p.mtsbalance.classes.common;
using System.IO;
using System.Net;

namespace braravex.w7p.mtsbalance.classes.mts
{
    /// <summary>
    /// Интернет-помощник
    /// </summary>
    public class IHelper
    {
        /// <summary>
        /// Возвращает соотвествующий регионам адрес для geo-ip
        /// </summary>
        /// <param name="number">Номер региона</param>
        /// <param name="usepda">если true - используется версия сайта для устройств  PDA</param>
        /// <returns>Возвращает адрес главной страницы для отправки к регион</returns>
        internal static string GetRegionURL(int number, bool usepda)
        {
            // Region numbers 0 to 5 exist in both tables, but 6 exists only when usepda is false.
            // Number 6 with usepda true throws, as does any number outside the tables.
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

        /// <summary>
        /// Вытаскивает ViewState из content для входа
        /// </summary>
        /// <returns>Экранированная для HTTP строка ViewState</returns>
        internal static string ExtractViewState(string content)
        {
            Regex regex;
            Match match;

            //вытаскиваем viewstate
            regex = new Regex("<input[\\s\\S]+?name=\"__VIEWSTATE\"[\\s\\S]+?value=\"(?<value>[\\s\\S]+?)\\\"[\\s\\S]*?/>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // The value group captures the text between the quotes of the __VIEWSTATE input. When
            // there is no match, an empty string is encoded and the logon post carries an empty
            // ViewState.
            match = regex.Match(content);
            return HttpUtility.UrlEncode(match.Success ? match.Groups["value"].Value : string.Empty);
        }

        /// <summary>
        /// Вытаскивает баланс из content для входа
        /// </summary>
        /// <returns>Баланс в мелких единицах</returns>
        internal static int ExtractBalance(string content)
        {

            // The pattern is read from settings and is expected to define a group named value.
            // Without such a group, Groups returns an unsuccessful group with empty Value, and the
            // method returns Int32.MinValue.
            var regex = new Regex(App.AppSettings.BalanceParserString, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            var match = regex.Match(content);
            string balance = HttpUtility.UrlDecode(match.Success ? match.Groups["value"].Value : string.Empty);

            if (balance != string.Empty)
            {
                // Commas become dots, the text is parsed with the invariant culture, and the cast
                // drops the fraction: "123,45" becomes 123.45 and then 123. Int32.MinValue marks a
                // missing match.
                return (int)Double.Parse(balance.Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat);
            }
            return Int32.MinValue;
        }

        /// <summary>
        /// Вытаскивает тарифный план из content для входа
        /// </summary>
        /// <returns>Тарифный план (строкой)</returns>
        internal static string ExtractTarifPlan(string content)
        {
            // Without Singleline the dot stops at line breaks, so the plan name has to sit on the
            // same line as its label to match.
            var regex = new Regex("<li>Тарифный план: <strong>(?<value>.*)</strong></li>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            var match = regex.Match(content);
            return HttpUtility.UrlDecode(match.Success ? match.Groups["value"].Value : string.Empty).Trim();
        }

        /// <summary>
        /// Вытаскивает кредитный лимит из content для входа
        /// </summary>
        /// <returns>Кредитный лимит в мелких единицах</returns>
        internal static int ExtractLimit(string content)
        {

            // Parsing is the same as in ExtractBalance, but uses the limit pattern from settings;
            // Int32.MinValue again means no match.
            var regex = new Regex(App.AppSettings.LimitParserString, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            var match = regex.Match(content);
            string limit = HttpUtility.UrlDecode(match.Success ? match.Groups["value"].Value : string.Empty);

            if (limit != string.Empty)
            {
                return (int)Double.Parse(limit.Replace(',', '.'), CultureInfo.InvariantCulture.NumberFormat);
            }
            return Int32.MinValue;
        }

        /// <summary>
        /// Returns the counters found in the account-status list and sets isWarning when the
        /// recognised count differs from the number of li items. It also stores the raw list text
        /// in bi.RawValues.
        /// </summary>
        internal static List<Counter> ExtractCounters(string content, BalanceInfo bi, out bool isWarning)
        {

            List<Counter> counters = new List<Counter>();

            XDocument myxd = new XDocument();
            myxd.Add(new XElement("counters"));

            string accountStatus;


            // Singleline lets the lazy group cross line breaks up to the first closing ul after
            // the account-status list opens.
            Regex regex = new Regex(@"<ul class=""account-status"">(?<value>.+?)</ul>", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Match match = regex.Match(content);
            accountStatus = HttpUtility.UrlDecode(match.Success ? match.Groups["value"].Value : string.Empty);
            bi.RawValues = accountStatus;
            // Every definitions file tried below is checked against this count of li tags.
            int regexpCountersCount = GetCountersCount(accountStatus);

            #region поиск счетчиков
            int countersFileCountersCount = 0;

            // The per-phone file name is built by inserting bi.Phone into the path format from
            // settings.
            string myCountersFile = string.Format(ApplicationSettings.MyCountersFilePath, bi.Phone);


            using (IsolatedStorageFile storeFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (storeFile.FileExists(myCountersFile) == true)
                {
                    // Null is passed for myxd because definitions read from the per-phone file do
                    // not need to be copied again.
                    countersFileCountersCount = TranslateCounters(myCountersFile, counters, null/*не обновляем myxd*/, accountStatus);

                    // A mismatch means the saved definitions no longer fit this page, so the file
                    // is deleted and the shared file is tried. TranslateCounters clears counters
                    // first, so only the second pass's results remain.
                    if (countersFileCountersCount != regexpCountersCount)//ограничили распознавание счетчиков
                    {
                        storeFile.DeleteFile(myCountersFile);

                        // Matching elements of the shared file are copied into myxd, which becomes
                        // the new per-phone file only when its count equals the li count. For
                        // example, 5 li items with 5 recognised counters saves the file; 4
                        // recognised leaves it unsaved and sets isWarning.
                        countersFileCountersCount = TranslateCounters(ApplicationSettings.CountersFilePath, counters, myxd/*ибо взяли из основного файла*/, accountStatus);
                        if (countersFileCountersCount == regexpCountersCount)
                        {
                            //обновили файл
                            CountersFileUpdater.SaveMyCountersFile(myxd, myCountersFile);
                        }
                    }

                }
                else
                {

                    // With no per-phone file, the shared file is used directly under the same save
                    // rule.
                    countersFileCountersCount = TranslateCounters(ApplicationSettings.CountersFilePath, counters, myxd/*ИБО взяли из основного файла*/, accountStatus);
                    if (countersFileCountersCount == regexpCountersCount)
                    {
                        //обновили файл
                        CountersFileUpdater.SaveMyCountersFile(myxd, myCountersFile);
                    }

                }

                // isWarning reflects the last translation tried, so after a fallback it comes from
                // the shared file's count.
                isWarning = (countersFileCountersCount != regexpCountersCount);


            }
            #endregion

            return counters;
        }


        /// <summary>
        /// Loads a definitions file and runs each element's text as a pattern against the
        /// account-status text. It adds one counter per match and returns the total. When myxd is
        /// given, each element with at least one match is copied under its counters root. A file
        /// that cannot be opened or parsed is deleted and yields 0, with counters left empty.
        /// </summary>
        private static int TranslateCounters(string file, List<Counter> counters, XDocument myxd, string accountStatus)
        {

            // Clearing first lets the caller reuse the same list for a second attempt.
            counters.Clear();
            int result = 0;

            XDocument countersFile;
            using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                IsolatedStorageFileStream isfs = null;
                try
                {
                    isfs = myStore.OpenFile(file, FileMode.Open);
                    countersFile = XDocument.Load(isfs);
                    isfs.Close();
                }
                catch (Exception)
                {
                    //файл может быть кривым...
                    if (isfs != null)
                    {
                        isfs.Close();
                    }

                    if (myStore.FileExists(file))
                    {
                        myStore.DeleteFile(file);
                    }

                    return 0;
                }
            }

            // Elements with no match are skipped, so their attributes are never read. A matching
            // element that lacks code or type throws here, outside the try above.
            foreach (XElement element in countersFile.Root.Elements())
            {
                var cs = UniversalCounterExtractor(accountStatus, element.Value);
                if (cs.Count != 0)
                {

                    if (myxd != null)
                        myxd.Element("counters").Add(new XElement(element));


                    result += cs.Count;

                    foreach (var counter in cs)
                    {
                        var myCode = element.Attribute("code").Value;

                        CounterTypeEnum myType;
                        switch (element.Attribute("type").Value)
                        {
                            case "minutes":
                                myType = CounterTypeEnum.Minutes;
                                break;
                            case "sms":
                                myType = CounterTypeEnum.SMS;
                                break;
                            case "mms":
                                myType = CounterTypeEnum.MMS;
                                break;
                            case "data":
                                myType = CounterTypeEnum.Data;
                                break;
                            case "service":
                                myType = CounterTypeEnum.Service;
                                break;
                            case "money":
                                myType = CounterTypeEnum.Money;
                                break;
                            default:
                                myType = CounterTypeEnum.Unknown;
                                break;
                        }

                        bool isUnique = false;
                        int num = 0;

                        // One element can match several li items, and different elements can share
                        // a code, so repeated codes get suffixes. If "sms" exists it becomes
                        // "sms_cn0"; if that also exists it becomes "sms_cn0_cn1", because myCode
                        // keeps its earlier suffix.
                        while (!isUnique)
                        {
                            if (counters.SingleOrDefault(c => c.Code == myCode) == null)
                            {
                                isUnique = true;
                            }
                            else
                            {
                                myCode = myCode + "_cn" + (num++).ToString();
                            }
                        }

                        counter.Code = myCode;


                        if (element.Attribute("inkb") != null)
                        {
                            // Boolean.Parse accepts only "true" or "false" (ignoring case) and
                            // throws on any other text.
                            var div2mb = Boolean.Parse(element.Attribute("inkb").Value);
                            if (div2mb == true)
                            {
                                // With inkb set to true, the value is divided by 1024, so 2048
                                // becomes 2.
                                counter.CurrentValue = counter.CurrentValue / 1024;
                            }
                        }

                        counter.CounterType = myType;

                        if (element.Attribute("accumulate") != null)
                        {
                            counter.Accumulate = Boolean.Parse(element.Attribute("accumulate").Value);
                        }

                        if (element.Attribute("collect") != null)
                        {
                            counter.Collect = Boolean.Parse(element.Attribute("collect").Value);
                        }

                        if (element.Attribute("d") != null)
                        {
                            counter.Description = element.Attribute("d").Value;
                        }

                        if (element.Attribute("icon") != null)
                        {
                            counter.Icon = element.Attribute("icon").Value;
                        }

                        counters.Add(counter);

                    }

                }

            }


            return result;

        }


        /// <summary>
        /// Counts opening li tags in the status list, ignoring case; each one is expected to be a
        /// single counter line.
        /// </summary>
        private static int GetCountersCount(string accountStatus)
        {

            Regex regex = new Regex(@"(<li>)", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);
            var matches = regex.Matches(accountStatus);

            return matches.Count;

        }
        /// <summary>
        /// After the comma swap, dots at either end are trimmed before parsing, so "15." gives 15
        /// and "12,5" gives 12.5, which the cast cuts to 12. An empty value returns -1, and the
        /// caller drops it.
        /// </summary>
        private static int GetCounterValue(string value)
        {
            if (value != string.Empty)
            {
                return (int)Double.Parse(value.Replace(',', '.').Trim('.'), CultureInfo.InvariantCulture.NumberFormat);
            }
            return -1;
        }

        /// <summary>
        /// Wraps the definition fragment in li tags and collects one Counter per match, using its
        /// value group and an optional expire group. A match whose value group is empty yields -1
        /// and is left out.
        /// </summary>
        private static List<Counter> UniversalCounterExtractor(string content, string regexp)
        {
            string expire = string.Empty;
            int value;
            List<Counter> counters = new List<Counter>();

            regexp = @"<li>" + regexp + @"</li>";

            Regex regex = new Regex(regexp, RegexOptions.Compiled | RegexOptions.IgnoreCase);
            MatchCollection matches = regex.Matches(content);
            foreach (Match match in matches)
            {
                value = GetCounterValue(match.Groups["value"].Value);
                expire = match.Groups["expire"].Value;
                if (expire != string.Empty)
                {
                    expire = ExpireDateExtractor(expire);
                }
                if (value != -1)
                {
                    counters.Add(new Counter()
                    {
                        CurrentValue = value,
                        Expire = expire,
                        Refreshed = true
                    });
                }

            }
            return counters;

        }

        private static string ExpireDateExtractor(string expire)
        {
            // Takes the first dotted d.d.d text and parses it as the portal's ru-RU date. Text that
            // matches but is not a valid date makes DateTime.Parse throw.
            Regex regex = new Regex(@"(\d*\.\d*\.\d*)");
            Match match = regex.Match(expire);
            if (match.Success)
            {
                // The date is written back with ToShortDateString in the current culture, so the
                // stored text can differ from the page's format.
                return DateTime.Parse(match.Value, new CultureInfo("ru-RU")).ToShortDateString();
            }

            return string.Empty;
        }

        #region Content Checkers

        /// <summary>
        /// Проверяет, не задан ли пароль. Вернет true если пароль не задан
        /// </summary>
        public static bool PasswordNotSet(string content)
        {

            // Each checker below is a plain substring test on a fixed phrase of the page, so a
            // change in the page wording makes it return false.
            if (content.Contains("На номере телефона пароль не установлен или не действителен."))
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        public static bool WrongPassword(string content)
        {

            if (content.Contains("Введен неверный пароль."))
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        public static bool AccessBlocked(string content)
        {

            if (content.Contains("Доступ к Интернет-Помощнику заблокирован"))
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// IHelperUpdater stops before posting credentials when this phrase is missing from the
        /// logon page.
        /// </summary>
        public static bool IsIHelperAccessed(string content)
        {
            if (content.Contains("Интернет-Помощник"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static bool IsLoggedIn(string content)
        {
            // The tariff plan label counts as proof that the logon post succeeded; without it, the
            // error checkers are consulted.
            if (content.Contains("Тарифный план"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static string GetError(string content)
        {
            Regex regex;
            Match match;

            // Captures the text of the first element whose markup contains b_error, up to its
            // closing div; the result is empty when there is none.
            regex = new Regex("b_error.*\">(?<value>[^<>]*)</div", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            match = regex.Match(content);
            return HttpUtility.UrlDecode(match.Success ? match.Groups["value"].Value : string.Empty);
        }

        internal static bool IsAccountStatusAccessed(string content)
        {
            // Confirms that the account-status page loaded before its content is parsed.
            if (content.Contains("Ваш текущий баланс"))
            {
                return true;
            }
            else
            {
                return false;

            }
        }

        #endregion
    }
}
