/*
 * Runs the three XPath queries the portal readers use through HtmlAbstractor over small
 * HtmlAgilityPack documents. Each matched node is compared as its name joined to its trimmed
 * value.
 */
using System.Linq;
using GalroLin.Lib.HapHelper;
using HtmlAgilityPack;
using Xunit;

namespace mtsbalance.Tests
{
    public class HapHelperTests
    {
        /// <summary>
        /// From the DISCOUNTS header div, two parent steps reach the grid container. Then only
        /// tbody elements of tables inside the container's direct div children match, so the table
        /// under the p and the one outside the grid are left out.
        /// </summary>
        const string Discounts = "//div[@id=\"grid-header-inner-cont-DISCOUNTS\"]/../../div/table/tbody";
        /// <summary>
        /// [.="..."] compares the div's whole string value, so "Баланс: всего" does not match. Two
        /// parent steps climb from the div through its td to the row, and td[3] takes that row's
        /// third cell, here -12,75 руб.
        /// </summary>
        const string Balance = "//div[.=\"Баланс:\"]/../../td[3]";
        const string Limit = "//div[.=\"Кредитный лимит:\"]/../../td[3]";

        static string[] Select(string html, string xpath)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            // LINQ Select is applied to the result directly, so SelectNodes must give an empty
            // sequence, not null, when nothing matches.
            return new HtmlAbstractor(doc.DocumentNode).SelectNodes(xpath).Select(n => n.Name + ":" + n.Value.Trim()).ToArray();
        }

        [Fact]
        public void DiscountsQueryFindsTheBodiesOfTheGridTablesOnly()
        {
            var html = "<html><body><div><table><tbody><tr><td>outside</td></tr></tbody></table></div>"
                + "<div id='grid'><div><div id='grid-header-inner-cont-DISCOUNTS'>Скидки</div></div>"
                + "<div><table><tbody><tr><td>one</td></tr></tbody></table></div><p><table><tbody><tr><td>in p</td></tr></tbody></table></p>"
                + "<div><table><tbody><tr><td>two</td></tr></tbody></table></div></div></body></html>";

            Assert.Equal(new[] { "tbody:one", "tbody:two" }, Select(html, Discounts));
        }

        [Fact]
        public void LabelQueriesFindTheThirdCellOfTheLabelsRow()
        {
            var html = "<html><body><table>"
                + "<tr><td>x</td><td>y</td><td>z</td></tr>"
                + "<tr><td><div>Баланс: всего</div></td><td>a</td><td>1</td></tr>"
                + "<tr><td><div>Баланс:</div></td><td><div>b</div></td><td>-12,75 руб</td><td>c</td></tr>"
                + "<tr><td><div><b>Кредитный лимит:</b></div></td><td>d</td><td>2</td></tr>"
                + "<tr><td><div>Кредитный лимит:</div></td><td>e</td><td>300</td></tr>"
                + "</table></body></html>";

            Assert.Equal(new[] { "td:-12,75 руб" }, Select(html, Balance));
            // The bold label still matches because a div's string value joins the text of all its
            // descendants, so both limit rows give their third cell, 2 and 300.
            Assert.Equal(new[] { "td:2", "td:300" }, Select(html, Limit));
        }

        [Fact]
        public void QueriesFindNothingOnAPageWithoutThoseParts()
        {
            // No DISCOUNTS header exists, and the only label cell reads Баланс without the colon,
            // so all three queries must come back empty.
            var html = "<html><body><div id='other'><table><tbody><tr><td>Баланс</td><td>1</td><td>2</td></tr></tbody></table></div></body></html>";

            Assert.Empty(Select(html, Discounts));
            Assert.Empty(Select(html, Balance));
            Assert.Empty(Select(html, Limit));
        }
    }
}
