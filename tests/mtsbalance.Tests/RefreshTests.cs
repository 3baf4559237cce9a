/*
 * Drives the app through a PhoneDevice against a portal server that serves a per-test copy of the
 * default accounts file. The tests edit that copy to change what the portal reports between
 * refreshes. xUnit builds a new instance for each test, so the constructor and Dispose give every
 * test its own copy and stop the server afterwards. Start must come before Add, which fills the
 * add-number form. SetBalance rewrites one account's balance in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using braravex.w7p.mtsbalance;
using Microsoft.Phone.Marketplace;
using Phone;
using Portals;
using Xunit;

namespace mtsbalance.Tests
{
    /// <summary>Refreshing from the main page, as a user does it on the phone, against a copy of the portals' accounts.</summary>
    [Collection("phone")]
    public class RefreshTests : IDisposable
    {
        /// <summary>
        /// Temp path that receives the copy of the accounts file; SetBalance edits only this copy.
        /// </summary>
        readonly string data = Path.GetTempFileName();
        readonly PhoneDevice phone = new PhoneDevice();

        public RefreshTests()
        {
            Fresh.Reset();
            File.Copy(PortalServer.DefaultDataFile, data, true);
        }

        public void Dispose()
        {
            PortalServer.Stop();
            File.Delete(data);
        }

        string Start()
        {
            return phone.Start(PortalServer.Start(data));
        }

        string Add(string number, string password, int operatorIndex = 1, int regionIndex = 1)
        {
            // The first number is added from the empty list's button, later ones from the list
            // page's menu item, so a later call needs the list page open.
            phone.Tap(App.ViewModel.BalanceInfos.Count == 0 ? "btnAddFirstPhone" : "добавить");
            phone.Pick("lpOperator", operatorIndex);
            phone.Pick("lpRegion", regionIndex);
            phone.Type("txtPhoneNumber", number);
            phone.Type("pbPassword", password);
            return phone.Tap("сохранить");
        }

        void SetBalance(string number, string balance)
        {
            var accounts = XDocument.Load(data);
            // Single throws unless exactly one account element carries the number.
            accounts.Root.Elements().Single(a => (string)a.Attribute("number") == number).SetAttributeValue("balance", balance);
            accounts.Save(data);
        }

        [Fact]
        public void TheReloadTapShowsTheAccountsNewValues()
        {
            Start();
            Assert.Contains("\"123\"", Add("9161234567", "Pa55word"));
            SetBalance("9161234567", "45.60");
            var screen = phone.Tap("rectReload");
            // The portal's 45.60 is expected on screen as "45", with the earlier 123 gone.
            Assert.Contains("\"45\"", screen);
            Assert.DoesNotContain("\"123\"", screen);
        }

        [Fact]
        public void WithRefreshAllPhonesEveryNumberIsRefreshed()
        {
            // Licensed, since a trial refuses a second number.
            LicenseInformation.Trial = false;
            Start();
            Add("9161234567", "Pa55word");
            phone.Tap("rectSettings");
            // The rectSettings tap opens the list page whose menu item Add taps; this second
            // number uses operator index 3.
            Add("9031234567", "Bee1pass", 3);
            phone.Tap("настройки");
            phone.Tap("chkRefreshAllPhones");
            phone.Back();
            // The two Backs leave the settings page and then the list page, so the reload below is
            // tapped on the main page.
            phone.Back();
            SetBalance("9161234567", "11");
            SetBalance("9031234567", "22");
            phone.Tap("rectReload");
            // Both values show only if every number was refreshed; the order is the order the
            // numbers were added.
            Assert.Equal(new[] { 11, 22 }, App.ViewModel.BalanceInfos.Select(b => b.Balance));
        }

        [Fact]
        public void ALockedRobotLoginOffersTheUnlockDetailsPage()
        {
            Start();
            var screen = Add("9219999999", "Mega3pass", 2, 2);
            // Operator and region index 2 with this account make the login fail as locked; the OK
            // on the message box leads to the unlock help page.
            Assert.Contains("message box: Вход заблокирован (9219999999)", screen);
            var page = phone.Ok();
            Assert.Contains("== UnlockDetailsPage", page);
            Assert.Contains("разрешите вход из программ", page);
        }

        [Fact]
        public void AnUnknownItemRaisesTheWarningWhoseMailCarriesTheRawItem()
        {
            Start();
            Add("9160000004", "Pa55word");
            // The refresh of this account sets the flag that asks for a new counters base.
            Assert.True(App.AppSettings.NeedNewCountersBase);
            var screen = phone.Tap("btnSendCountersWarning");
            Assert.Contains("opened e-mail to", screen);
            Assert.Contains("<li>Остаток пакета роуминга: 30 мин.</li>", screen);
        }

        [Fact]
        public void ADueCountersBaseIsDownloadedOnStart()
        {
            Start();
            // The expected parser string is read from countersng.xml next to the default data
            // file, so the test follows whatever that file serves.
            var served = XDocument.Load(Path.Combine(Path.GetDirectoryName(PortalServer.DefaultDataFile), "countersng.xml"));
            Assert.Equal((string)served.Root.Attribute("balance"), App.AppSettings.BalanceParserString);
            Assert.False(App.AppSettings.NeedNewCountersBase);
        }
    }
}
