/*
 * Static helpers that read a carrier's self-service responses in two forms: HTML pages queried by
 * XPath through HtmlAbstractor over HtmlAgilityPack, and XML "robot" replies read with XDocument.
 * A region index from 0 to 7 selects the host and whether the robot form applies. Balance and
 * limit readers return Int32.MinValue when no value is found. The counter reader turns table rows
 * into Counter objects and also fills a raw text dump of the table. Small predicates classify a
 * response by marker text or by whether it parses as XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using GalroLin.Lib.HapHelper;

namespace braravex.w7p.mtsbalance.classes.megafon
{
    public class ServiceGuide
    {
        /// <summary>
        /// Each index from 0 to 7 maps to one host name; any other index throws.
        /// </summary>
        internal static string GetRegionURL(int number)
        {
            switch (number)
            {
                case 0: return "moscowsg.megafon.ru";
                case 1: return "szfsg.megafon.ru";
                case 2: return "kavkazsg.megafon.ru";
                case 3: return "volgasg.megafon.ru";
                case 4: return "sg.megafonural.ru";
                case 5: return "centersg.megafon.ru";
                case 6: return "sibsg.megafon.ru";
                case 7: return "dvsg.megafon.ru";
                default: throw new InvalidOperationException("wrong region number: " + number);
            }
        }

        /// <summary>
        /// Same index range as GetRegionURL; true for every region except 0 and 3.
        /// </summary>
        internal static bool UseRobot(int number)
        {
            switch (number)
            {
                case 0: return false;
                case 1: return true;
                case 2: return true;
                case 3: return false;
                case 4: return true;
                case 5: return true;
                case 6: return true;
                case 7: return true;
                default: throw new InvalidOperationException("wrong region number: " + number);
            }
        }

        /// <summary>
        /// SelectNodes yields no nodes when the discounts grid is missing; raw is then empty and no
        /// counters are returned.
        /// </summary>
        internal static List<Counter> ExtractCounters(string content, ref string raw)
        {
            var counters = new List<Counter>();
            var doc = new HtmlDocument();
            doc.LoadHtml(content);

            // Each matched tbody is one table whose rows are read below.
            var nodes = new HtmlAbstractor(doc.DocumentNode).SelectNodes("//div[@id=\"grid-header-inner-cont-DISCOUNTS\"]/../../div/table/tbody");

            raw = BuildRaw(nodes);

            foreach (var node in nodes)
            {
                Counter c = null;

                foreach (var childNode in node.GetChildren())
                {
                    // A row without exactly four cells starts a new counter named by its text. A
                    // four-cell row fills in the current counter: cell 1 gives the type, cell 3
                    // the value and cell 4 the expiry; cell 2 is skipped.
                    if (childNode.GetChildren().Count() != 4)
                    {
                        c = new Counter() { Refreshed = true };
                        var codeTry = childNode.Value.Trim();
                        bool isUnique = false;
                        int i = 0;
                        // Suffixes pile up on the already suffixed code: if "Pack" and "Pack_cn0"
                        // are both taken, the result is "Pack_cn0_cn1". Only counters already
                        // added to the list are checked.
                        while (!isUnique)
                        {
                            var existing = counters.SingleOrDefault(counter => counter.Code == codeTry);
                            if (existing == null)
                                isUnique = true;
                            else
                                codeTry = codeTry + "_cn" + i++;
                        }
                        c.Code = codeTry;
                    }
                    else
                    {
                        int i = 0;

                        foreach (var childChildNode in childNode.GetChildren())
                        {
                            i++;

                            switch (i)
                            {
                                case 1:
                                    {
                                        var typeName = childChildNode.Value.Trim().ToLowerInvariant();

                                        // The first match wins, so a name containing both "sms"
                                        // and "минут" becomes SMS.
                                        if ((typeName.Contains("sm") | typeName.Contains("смс")))
                                            c.CounterType = CounterTypeEnum.SMS;
                                        else if (typeName.Contains("интернет"))
                                            c.CounterType = CounterTypeEnum.Data;
                                        else if ((typeName.Contains("mms")) || typeName.Contains("ммс"))
                                            c.CounterType = CounterTypeEnum.MMS;
                                        else if (typeName.Contains("связь") | typeName.Contains("минут"))
                                            c.CounterType = CounterTypeEnum.Minutes;
                                        else
                                            c.CounterType = CounterTypeEnum.Unknown;
                                        break;
                                    }
                                case 3:
                                    {
                                        c.CurrentValue = GetCounterValue(childChildNode.Value);
                                        if (c.CounterType == CounterTypeEnum.Data)
                                            c.CurrentValue = c.CurrentValue / 1024;
                                        break;
                                    }
                                case 4:
                                    {
                                        c.Expire = ExpireDateExtractor(childChildNode.Value);
                                        break;
                                    }
                                default:
                                    break;
                            }
                        }
                    }
                    // This runs for every row, so a counter already in the list is not added again
                    // for a further data row of its group. Zero and the -1 "no value" results are
                    // skipped.
                    if (c.CurrentValue > 0 && !counters.Contains(c))
                    counters.Add(c);
                }
            }
            return counters;
        }

        /// <summary>
        /// Builds a readable dump of each table: a header line with the node's name and value, then
        /// an indented tree. For a tbody, the recursion raises lvl from 1 to 2, so the tbody itself
        /// is printed again as "--tbody:", its rows as "---tr:" and so on.
        /// </summary>
        static string BuildRaw(IEnumerable<HtmlAbstractor> nodes)
        {
            var result = string.Empty;
            foreach (var node in nodes)
            {
                result += string.Format("<{0}>{1}\r\n\r\n", node.Name, node.Value);
                int lvl = 1;
                RecursiveExtractor(ref result, node, ref lvl);
            }
            return result;
        }

        static void RecursiveExtractor(ref string s, HtmlAbstractor node, ref int lvl)
        {
            lvl++;
            // Only leaf nodes show their text; nodes with children get an empty value.
            s += string.Format("{0}: {1}\r\n", new string('-', lvl) + node.Name, node.GetChildren().Count() == 0 ? node.Value : string.Empty);
            foreach (var item in node.GetChildren())
            {
                RecursiveExtractor(ref s, item, ref lvl);
            }
            // lvl is shared by reference and restored here, so siblings print at the same depth.
            lvl--;
        }

        internal static List<Counter> RobotExtractCounters(string content, ref string raw)
        {
            var counters = new List<Counter>();
            var doc = XDocument.Parse(content);
            // Element returns null for a missing element, so a reply without these elements throws
            // a NullReferenceException on the next line.
            var info = doc.Element("SELFCARE").Element("GET_PACKS_AND_DISCOUNTS_INFO");

            // raw receives the element as XML text.
            raw = info.ToString();

            return counters;
        }

        internal static int ExtractBalance(string content)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(content);

            // The last matching cell wins. The first number in it, with its sign, dots and
            // commas, is parsed and the fraction is truncated. For example, " -12,75 руб" gives -12.
            var nodes = new HtmlAbstractor(doc.DocumentNode).SelectNodes("//div[.=\"Баланс:\"]/../../td[3]");

            string balance = string.Empty;
            foreach (var node in nodes)
            {
                balance = node.Value;
            }
            var rg = new Regex(@"-?[0-9][\.,0-9]*", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            var ma = rg.Match(balance);
            string balanceText = ma.Success ? ma.Value : string.Empty;
            // Int32.MinValue means "not found": no cell, or no number in it.
            if (balanceText != string.Empty)
                return (int)double.Parse(balanceText.Replace(',', '.'), NumberFormatInfo.InvariantInfo);
            else
                return Int32.MinValue;
        }

        internal static int ExtractLimit(string content)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(content);

            // Same cell lookup and number parsing as ExtractBalance, using the credit limit label.
            var nodes = new HtmlAbstractor(doc.DocumentNode).SelectNodes("//div[.=\"Кредитный лимит:\"]/../../td[3]");

            string limit = string.Empty;
            foreach (var node in nodes)
            {
                limit = node.Value;
            }
            var rg = new Regex(@"-?[0-9][\.,0-9]*", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            var ma = rg.Match(limit);
            string limitText = ma.Success ? ma.Value : string.Empty;
            if (limitText != string.Empty)
            {
                var value = (int)double.Parse(limitText.Replace(',', '.'), NumberFormatInfo.InvariantInfo);
                // A positive limit is negated, so a found value is never above zero: "500,00 руб"
                // gives -500.
                if (value > 0)
                    value = -value;
                return value;
            }
            else
                return Int32.MinValue;
        }

        /// <summary>
        /// The whole BALANCE text is parsed after a comma becomes a dot, then truncated: "123,45"
        /// gives 123. Text that is not a number throws FormatException.
        /// </summary>
        internal static int RobotExtractBalance(string content)
        {
            var doc = XDocument.Parse(content);
            var info = doc.Element("SELFCARE").Element("BALANCE");
            if (info.Value != string.Empty)
                return (int)double.Parse(info.Value.Replace(',', '.'), NumberFormatInfo.InvariantInfo);
            else
                return Int32.MinValue;
        }

        static int GetCounterValue(string value)
        {
            Regex rgx = new Regex(@"([0-9][\.,0-9]*)");
            Match ma = rgx.Match(value);
            // An empty cell, or one without a number, gives -1. The first number is taken even
            // when the text starts with spaces or letters.
            if (value.Trim() == "")
                return -1;
            if (ma.Success)
                return (int)double.Parse(ma.Value.Replace(',', '.').Trim('.'), NumberFormatInfo.InvariantInfo);
            else
                return -1;
        }

        static string ExpireDateExtractor(string expire)
        {
            // Takes the second date of a range such as "01.02.2012 - 01.03.2012", parses it as
            // day.month.year with the ru-RU culture, and formats it as a short date in the current
            // culture. Text without such a range gives an empty string.
            Regex rgx = new Regex(@"(\d*\.\d*\.\d*) - (?<expire>\d*\.\d*\.\d*)");
            Match ma = rgx.Match(expire);
            if (ma.Success)
                if (ma.Groups["expire"] != null)
                    return DateTime.Parse(ma.Groups["expire"].Value, new System.Globalization.CultureInfo("ru-RU")).ToShortDateString();
                else
                    return string.Empty;
            else
                return string.Empty;
        }

        public static bool IsServiceGuideAccessed(string content)
        {
            // The match ignores case.
            if (content.ToLowerInvariant().Contains("сервис-гид"))
                return true;
            else
                return false;
        }

        public static bool IsLoggedIn(string content)
        {
            // The match is case-sensitive.
            if (content.Contains("SESSION_ID"))
                return true;
            else
                return false;
        }

        public static bool IsRobotLocked(string content)
        {
            var cn = content.ToLowerInvariant();
            // The content is lowercased first, so either phrase matches in any case.
            if (cn.Contains("locked") | cn.Contains("robot login is not allowed"))
                return true;
            else
                return false;
        }

        internal static bool IsRobotAccessed(string content)
        {
            try
            {
                // Any well-formed XML counts as a robot reply; any parse exception gives false.
                XDocument.Parse(content);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
