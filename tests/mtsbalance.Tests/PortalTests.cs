/*
 * Drives UniversalUpdater end to end against PortalServer, one account per test, and checks the
 * balance, limit, tariff, counters and error texts it reports. xUnit makes a new instance for each
 * test. The constructor resets the phone, copies the default portal data to a temp file the test
 * may edit, starts the server on that copy and puts the app's shipped counters base into isolated
 * storage. Dispose stops the server and deletes the copy. Run waits for the result flagged IsLast,
 * One takes the single result for one phone, and C picks a counter by its code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using braravex.w7p.mtsbalance;
using braravex.w7p.mtsbalance.classes.beeline;
using braravex.w7p.mtsbalance.classes.common;
using braravex.w7p.mtsbalance.classes.megafon;
using braravex.w7p.mtsbalance.classes.mts;
using Portals;
using Xunit;

namespace mtsbalance.Tests
{
    /// <summary>
    /// Every refresh path through UniversalUpdater against the portals stand-in and its accounts.
    /// </summary>
    [Collection("phone")]
    public class PortalTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temp file, so a test that rewrites the data affects no
        /// other test.
        /// </summary>
        readonly string data = Path.GetTempFileName();

        public PortalTests()
        {
            Fresh.Reset();
            File.Copy(PortalServer.DefaultDataFile, data, true);
            // Serving the copy, not the default file, leaves the default data untouched when a
            // test rewrites balances.
            PortalServer.Route(PortalServer.Start(data));
            // What InitCounterBase does on the first start: the shipped base goes to the store.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var shipped = typeof(App).Assembly.GetManifestResourceStream("countersng.xml"))
            using (var file = store.CreateFile(ApplicationSettings.CountersFilePath))
                shipped.CopyTo(file);
        }

        public void Dispose()
        {
            PortalServer.Stop();
            File.Delete(data);
        }

        static BalanceInfo Phone(string phone, string password, int op = 0, int region = 0)
        {
            return new BalanceInfo(null, phone, password) { Operator = op, RegionNumber = region };
        }

        /// <summary>
        /// Results are collected under a lock because OnUpdateComplete can be raised from other
        /// threads. The method returns once a result marked IsLast arrives, or fails after 30
        /// seconds; results raised after that one are not waited for.
        /// </summary>
        static List<WebStepsResultArgs> Run(bool usePDA, params BalanceInfo[] bis)
        {
            var results = new List<WebStepsResultArgs>();
            var done = new ManualResetEventSlim();
            var uu = new UniversalUpdater(bis, usePDA);
            uu.OnUpdateComplete += r =>
            {
                lock (results) results.Add(r);
                if (r.IsLast) done.Set();
            };
            uu.StartUpdating();
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "no last result");
            return results;
        }

        static WebStepsResultArgs One(BalanceInfo bi, bool usePDA = false)
        {
            // Single fails the test if one phone yields more or fewer than one result.
            return Run(usePDA, bi).Single();
        }

        static Counter C(WebStepsResultArgs r, string code)
        {
            // Single throws when the code is missing or repeated, so each lookup also checks that
            // the code is unique.
            return r.Counters.Single(c => c.Code == code);
        }

        static bool MyCountersFileExists(string phone)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                return store.FileExists(string.Format(ApplicationSettings.MyCountersFilePath, phone));
        }

        static string Date(int y, int m, int d)
        {
            // Expire is compared as a string, so the expected date uses the current culture's
            // short date pattern, and the parser must write its dates the same way.
            return new DateTime(y, m, d).ToShortDateString();
        }

        [Fact]
        public void MtsDesktopReadsBalanceLimitTariffAndCounters()
        {
            var r = One(Phone("9161234567", "Pa55word"));
            Assert.False(r.IsError);
            Assert.False(r.IsWarning);
            Assert.True(r.IsLast);
            // Balance is a whole number: the data's 123.45 reports as 123, and 99.10 later reports
            // as 99.
            Assert.Equal((123, 300, "Red Energy"), (r.Balance, r.Limit, r.TarifPlan));
            Assert.Equal(7, r.Counters.Count);
            Assert.Equal((150, CounterTypeEnum.Minutes, Date(2030, 12, 31)), (C(r, "min").CurrentValue, C(r, "min").CounterType, C(r, "min").Expire));
            Assert.Equal((512, CounterTypeEnum.Data, "интернет, Мб"), (C(r, "inet").CurrentValue, C(r, "inet").CounterType, C(r, "inet").Description));
            Assert.True(C(r, "spent").Accumulate);
            Assert.True(C(r, "bonus").Collect);
            Assert.Equal((123, CounterTypeEnum.Balance), (C(r, "balance").CurrentValue, C(r, "balance").CounterType));
            // After this clean read the per-phone counters file must exist, unlike the warning
            // case for 9160000003, where it must not.
            Assert.True(MyCountersFileExists("9161234567"));

            // The portal answers from its data file as it is now.
            File.WriteAllText(data, File.ReadAllText(data).Replace("balance=\"123.45\"", "balance=\"99.10\""));
            Assert.Equal(99, One(Phone("9161234567", "Pa55word")).Balance);
        }

        [Fact]
        public void MtsPdaReadsTheStatusPage()
        {
            // The second argument of One, true, takes the PDA path, which reads the status page
            // instead of the desktop pages.
            var r = One(Phone("9161234567", "Pa55word"), true);
            Assert.False(r.IsError);
            Assert.Equal((123, 300, "Red Energy"), (r.Balance, r.Limit, r.TarifPlan));
            Assert.Equal(45, C(r, "sms").CurrentValue);
            Assert.Equal(123, C(r, "balance").CurrentValue);
        }

        [Fact]
        public void MegafonHtmlRegionReadsBalanceLimitAndDiscounts()
        {
            var bi = Phone("9261234567", "Mega1pass", 1, 0);
            var r = One(bi);
            Assert.False(r.IsError);
            Assert.Equal((87, -500), (r.Balance, r.Limit));
            Assert.Equal((200, CounterTypeEnum.Minutes, Date(2030, 12, 31)), (C(r, "Минуты внутри сети").CurrentValue, C(r, "Минуты внутри сети").CounterType, C(r, "Минуты внутри сети").Expire));
            Assert.Equal((50, CounterTypeEnum.SMS), (C(r, "SMS по России").CurrentValue, C(r, "SMS по России").CounterType));
            Assert.Equal((1024, CounterTypeEnum.Data), (C(r, "Мобильный интернет").CurrentValue, C(r, "Мобильный интернет").CounterType));
            Assert.Equal((87, CounterTypeEnum.Balance), (C(r, "balance").CurrentValue, C(r, "balance").CounterType));
            // The account's RawValues, filled during the read, must include the name of the
            // internet package.
            Assert.Contains("Мобильный интернет", bi.RawValues);
        }

        [Fact]
        public void MegafonCellsGiveTheirFirstNumberAndAGroupOneCounter()
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            var html = "<div><div><div id=\"grid-header-inner-cont-DISCOUNTS\">Скидки и пакеты</div></div><div><table><tbody>" +
                "<tr><td colspan=\"4\">Пакет минут</td></tr><tr><td>Минуты</td><td>мин</td><td>100 мин</td><td></td></tr>" +
                "<tr><td>Минуты</td><td>мин</td><td> 120 мин</td><td></td></tr></tbody></table></div></div>" +
                "<table><tr><td><div>Баланс:</div></td><td></td><td>\n 87,10 руб.</td></tr></table>";
            // Both value rows sit under the colspan header. The result is a single counter named
            // after that header, holding the later row's 120 rather than 100. The leading space
            // before 120 does not stop the number from being read.
            var counters = (List<Counter>)typeof(ServiceGuide).GetMethod("ExtractCounters", flags).Invoke(null, new object[] { html, string.Empty });
            Assert.Equal(("Пакет минут", 120), (counters.Single().Code, counters.Single().CurrentValue));
            // The balance cell, a newline, spaces and then 87,10 руб., gives 87: the first number
            // in the cell, without its fraction.
            Assert.Equal(87, typeof(ServiceGuide).GetMethod("ExtractBalance", flags).Invoke(null, new object[] { html }));
        }

        [Fact]
        public void AFailedLastRequestIsAnErrorOnEveryChain()
        {
            var failed = "Ошибка подключения к интернет.System.Net.WebException: Unable to connect to the remote server";
            // Each pair names an updater class and its final private step. Each chain is built
            // with a callback and an account, and the step is handed a connection-error text.
            // Every chain must then report an error with the same ErrorType.
            foreach (var (steps, last) in new[] { (typeof(PersonalCabUpdater), "PrepaidFinancialInfo"), (typeof(PersonalCabUpdater), "PostpaidFinancialInfo"),
                (typeof(ServiceGuideUpdater), "AccountInfo"), (typeof(IHelperUpdaterPDA), "Logoff") })
            {
                WebStepsResultArgs result = null;
                // Activator picks the constructor that takes the WebStepsResult callback and the
                // BalanceInfo; the callback keeps the reported result for the asserts.
                var chain = Activator.CreateInstance(steps, new WebStepsResult(r => result = r), Phone("9031234567", "Bee1pass", 2));
                steps.GetMethod(last, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(chain, new object[] { failed });
                // The step name is the assert message, so a failure shows which step it came from.
                Assert.True(result.IsError, last);
                Assert.Equal("Страница с данными не доступна", result.ErrorType);
            }
        }

        [Fact]
        public void MegafonRobotRegionReadsTheXmlAnswer()
        {
            var bi = Phone("9211234567", "Mega2pass", 1, 1);
            var r = One(bi);
            Assert.False(r.IsError);
            Assert.Equal((-15, int.MinValue), (r.Balance, r.Limit));
            Assert.Equal(-15, C(r, "balance").CurrentValue);
            Assert.Contains("Минуты внутри сети", bi.RawValues);
        }

        [Fact]
        public void MegafonRobotLockedOffersTheUnlockPage()
        {
            var r = One(Phone("9219999999", "Mega3pass", 1, 1));
            Assert.True(r.IsError);
            Assert.True(r.ShowWarningPage);
        }

        [Fact]
        public void BeelinePrepaidReadsCountersWithOneBalance()
        {
            var r = One(Phone("9031234567", "Bee1pass", 2));
            Assert.False(r.IsError);
            Assert.Equal(56, r.Balance);
            // Exactly one counter may be of Balance type, and it carries the same 56 as r.Balance.
            Assert.Equal(56, r.Counters.Single(c => c.CounterType == CounterTypeEnum.Balance).CurrentValue);
            Assert.Equal((30, CounterTypeEnum.Minutes, Date(2030, 12, 31)), (C(r, "Бонусные минуты").CurrentValue, C(r, "Бонусные минуты").CounterType, C(r, "Бонусные минуты").Expire));
            Assert.Equal((100, CounterTypeEnum.SMS), (C(r, "Пакет SMS").CurrentValue, C(r, "Пакет SMS").CounterType));
        }

        [Fact]
        public void BeelinePostpaidReadsTheBalance()
        {
            var r = One(Phone("9037654321", "Bee2pass", 2));
            Assert.False(r.IsError);
            Assert.Equal(-420, r.Balance);
            // Single without a filter: this account must give exactly one counter, and its value
            // equals the balance, -420.
            Assert.Equal(-420, r.Counters.Single().CurrentValue);
        }

        [Fact]
        public void WrongPasswordGivesThePortalsError()
        {
            var r = One(Phone("9161234567", "wrong"));
            Assert.True(r.IsError);
            Assert.Equal(("Пароль не верный", "Введен неверный пароль."), (r.ErrorType, r.ErrorText));
        }

        [Fact]
        public void PasswordNotSetGivesThePortalsError()
        {
            var r = One(Phone("9160000001", "any1Pass"));
            Assert.True(r.IsError);
            Assert.Equal(("Пароль не задан", "На номере телефона пароль не установлен или не действителен."), (r.ErrorType, r.ErrorText));
        }

        [Fact]
        public void BlockedAccessGivesThePortalsErrorOnPda()
        {
            var r = One(Phone("9160000002", "Pa55word"), true);
            Assert.True(r.IsError);
            Assert.Equal("Доступ заблокирован", r.ErrorType);
            Assert.StartsWith("Доступ к Интернет-Помощнику заблокирован", r.ErrorText);
        }

        [Fact]
        public void UnknownAccountStatusItemGivesWarning()
        {
            var bi = Phone("9160000003", "Pa55word");
            // The shipped counters base lacks one portal item for this account. The result is a
            // warning, not an error. The known min counter still reads 20, the unknown item
            // reaches RawValues, and no per-phone counters file is written.
            var r = One(bi);
            Assert.False(r.IsError);
            Assert.True(r.IsWarning);
            Assert.Equal(20, C(r, "min").CurrentValue);
            Assert.Contains("Остаток пакета видео", bi.RawValues);
            Assert.False(MyCountersFileExists("9160000003"));
        }

        [Fact]
        public void AllPhonesAreRefreshedInTurnAndOnlyTheLastIsLast()
        {
            var bis = new[] { Phone("9161234567", "Pa55word"), Phone("9261234567", "wrong", 1, 0), Phone("9037654321", "Bee2pass", 2) };
            var results = Run(false, bis);
            // Results come in the order of the input array, one per phone; the second phone's
            // wrong password gives an error without stopping the third phone.
            Assert.Equal(bis, results.Select(r => r.BalanceInfoObject));
            Assert.Equal(new[] { false, true, false }, results.Select(r => r.IsError));
            // Only the final result carries IsLast, the flag that Run waits on.
            Assert.Equal(new[] { false, false, true }, results.Select(r => r.IsLast));
        }

        [Fact]
        public void CountersBaseDownloadTakesPatternsAndFile()
        {
            // CheckForUpdate finishes in the background, so the loop polls NeedNewCountersBase
            // every 100 ms, for at most 100 × 100 ms = 10 seconds.
            new CountersFileUpdater().CheckForUpdate();
            for (int i = 0; i < 100 && App.AppSettings.NeedNewCountersBase; i++)
                Thread.Sleep(100);
            Assert.False(App.AppSettings.NeedNewCountersBase);
            // The served base sits next to the default data file; its balance and limit attributes
            // must become the stored parser strings.
            var served = XDocument.Load(Path.Combine(Path.GetDirectoryName(PortalServer.DefaultDataFile), "countersng.xml"));
            Assert.Equal(served.Root.Attribute("balance").Value, App.AppSettings.BalanceParserString);
            Assert.Equal(served.Root.Attribute("limit").Value, App.AppSettings.LimitParserString);

            // The new base knows the item the shipped one does not.
            var r = One(Phone("9160000003", "Pa55word"));
            // This is the 9160000003 account that gave a warning with the shipped base; now it
            // reads a balance of -5, a limit of 100 and a video counter of 5.
            Assert.False(r.IsWarning);
            Assert.Equal((-5, 100, 5), (r.Balance, r.Limit, C(r, "video").CurrentValue));
        }
    }
}
