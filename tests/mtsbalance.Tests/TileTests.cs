/*
 * Checks the live tile, the counters marked for it, the auto-update switch and the background
 * agent. Each test gets a temp copy of the accounts file served by a portal server that the
 * constructor starts and Dispose stops. StartWithNumber adds the MTS number whose first refresh
 * gives 123. Front and Back cut one face out of the phone's tile dump, so asserts cannot match
 * text on the other face. AgentSetUp rewrites the served balance to 77 and ages the last refresh,
 * so an agent run shows by the tile and the stored balance whether it refreshed or skipped.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.RegularExpressions;
using braravex.w7p.mtsbalance;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Scheduler;
using Phone;
using Portals;
using Xunit;

namespace mtsbalance.Tests
{
    /// <summary>The live tile, the counters chosen for it, the auto-update switch and the background agent.</summary>
    [Collection("phone")]
    public class TileTests : IDisposable
    {
        readonly PhoneDevice phone = new PhoneDevice();
        readonly string data = Path.GetTempFileName();
        /// <summary>
        /// Address the server gives for the copy, passed to phone.Start.
        /// </summary>
        readonly Uri portals;

        public TileTests()
        {
            Fresh.Reset();
            File.Copy(PortalServer.DefaultDataFile, data, true);
            portals = PortalServer.Start(data);
        }

        public void Dispose()
        {
            PortalServer.Stop();
            File.Delete(data);
        }

        /// <summary>Starts the phone and adds the MTS number (the main page refreshes it on opening).</summary>
        void StartWithNumber()
        {
            phone.Start(portals);
            phone.Tap("btnAddFirstPhone");
            phone.Type("txtPhoneNumber", "9161234567");
            phone.Type("pbPassword", "Pa55word");
            phone.Tap("сохранить");
        }

        string Settings()
        {
            phone.Tap("rectSettings");
            return phone.Tap("настройки");
        }

        static string Front(string tile)
        {
            // Takes the text from "front:" up to "  back:". Substring throws if either marker is
            // absent.
            return tile.Substring(tile.IndexOf("front:"), tile.IndexOf("  back:") - tile.IndexOf("front:"));
        }

        static string Back(string tile)
        {
            // Everything from "  back:" to the end of the dump.
            return tile.Substring(tile.IndexOf("  back:"));
        }

        /// <summary>Licensed, the number added, auto-update on (on Wi-Fi), then the portal's balance changed and the
        /// last refresh made that many hours old.</summary>
        void AgentSetUp(double hoursAgo)
        {
            // Licensed, since a trial refuses auto-update; Wi-Fi, since the only-on-Wi-Fi box is
            // checked by default.
            LicenseInformation.Trial = false;
            NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
            StartWithNumber();
            Settings();
            phone.Tap("tsAutoupdate");
            // From here the portal reports 77 instead of 123.45.
            File.WriteAllText(data, File.ReadAllText(data).Replace("balance=\"123.45\"", "balance=\"77.00\""));
            var bis = App.AppSettings.BalanceInfos;
            bis.Single().LastReload = DateTime.Now.AddHours(-hoursAgo);
            // The list is assigned back after the change, not only changed where it was read.
            App.AppSettings.BalanceInfos = bis;
        }

        [Fact]
        public void TrialTileShowsOnlyTheBalanceUnderTheDemoTitle()
        {
            StartWithNumber();
            var tile = phone.Tile();
            Assert.Contains("title \"DEMO\"", tile);
            // The trial tile shows the whole-number part of 123.45.
            Assert.Contains("text \"123\" at 57,13 size 32 semibold", Front(tile));
            Assert.DoesNotContain("minutes.png", tile);
            Assert.DoesNotContain("MY BALANCE", tile);
        }

        [Fact]
        public void FrontTileDrawsTheSelectedCountersThenTitleOrRefreshTime()
        {
            LicenseInformation.Trial = false;
            StartWithNumber();
            var tile = phone.Tile();
            // Licensed, the title is empty and the selected minutes counter is drawn under the
            // balance.
            Assert.Contains("title \"\"", tile);
            Assert.Contains("text \"123\" at 57,13 size 32 semibold", Front(tile));
            Assert.Contains("icon /mtsbalance;component/images/counters/minutes.png at 15,67 scale 0.6", Front(tile));
            Assert.Contains("text \"250\" at 40,126 size 20", Front(tile));
            Assert.DoesNotContain("MY BALANCE", tile);
            // A single number gives no back face.
            Assert.Contains("back: (none)", tile);

            // Unselecting the minutes leaves room for the title line.
            phone.Tap("cCounter", 2);
            tile = phone.Tile();
            Assert.DoesNotContain("minutes.png", tile);
            // With no counter line, the title line is drawn at 12,139.
            Assert.Contains("text \"MY BALANCE\" at 12,139 size 20", tile);

            Settings();
            phone.Tap("chkShowRefreshDateOnTile");
            tile = phone.Tile();
            // The refresh time replaces the title, formatted as HH:mm from the main number's last
            // reload.
            Assert.Contains("text \"" + App.ViewModel.MainBalanceInfo.LastReload.ToString("HH:mm") + "\" at 114,139", tile);
            Assert.DoesNotContain("MY BALANCE", tile);
        }

        [Fact]
        public void BackTileListsEveryRefreshedNumberUntilSwitchedOff()
        {
            LicenseInformation.Trial = false;
            StartWithNumber();
            phone.Tap("rectSettings");
            phone.Tap("добавить");
            phone.Pick("lpOperator", 2);
            phone.Type("txtPhoneNumber", "9261234567");
            phone.Type("pbPassword", "Mega1pass");
            phone.Tap("сохранить");
            phone.Back();
            // The new number has no balance yet, so the main number's refresh shows no back.
            phone.Tap("rectReload");
            // The main number's reload draws no back while the second number has no balance yet.
            Assert.Contains("back: (none)", phone.Tile());
            phone.Pick("pivotBalanceInfo", 2);
            phone.Tap("rectReload");
            var tile = phone.Tile();
            Assert.Contains("text \"123\" at 57,13", Front(tile));
            Assert.Contains("back: isostore:/Shared/ShellContent/backtileimage.png", tile);
            Assert.Contains("text \"123\" at 39,51 size 20 semibold\n      text \"9161234567\" at 77,51", Back(tile));
            // After the second number's refresh, the back lists both numbers, each with its own
            // balance.
            Assert.Contains("text \"87\" at 39,81 size 20 semibold\n      text \"9261234567\" at 67,81", Back(tile));

            Settings();
            phone.Tap("chkEnableBacktile");
            // Tapping this box removes the back face.
            Assert.Contains("back: (none)", phone.Tile());
        }

        [Fact]
        public void AtMostSixCountersBesidesTheBalanceAreSelected()
        {
            // A seventh counter besides the balance: five are selected by the refresh.
            File.WriteAllText(data, File.ReadAllText(data).Replace("<counter name=\"Бонусные баллы\"",
                "<counter name=\"Остаток пакета минут\" value=\"60\" unit=\"мин.\" /><counter name=\"Бонусные баллы\""));
            StartWithNumber();
            // Tapping counter 7 gives seven "на плитке" marks, the balance's and six counters'.
            var screen = phone.Tap("cCounter", 7);
            Assert.Equal(7, Regex.Matches(screen, "\"на плитке\"").Count);
            screen = phone.Tap("cCounter", 8);
            // Selecting counter 8 is refused: the count stays 7 and nothing from the bonus counter
            // on is marked.
            Assert.Equal(7, Regex.Matches(screen, "\"на плитке\"").Count);
            Assert.DoesNotContain("на плитке", screen.Substring(screen.IndexOf("\"бонусные баллы\"")));
        }

        [Fact]
        public void TrialRefusesAutoUpdateAndOffersTheStore()
        {
            StartWithNumber();
            Settings();
            Assert.Contains("Автоматичсекое обновление доступно только в полной версии", phone.Tap("tsAutoupdate"));
            var screen = phone.Ok();
            // The switch stays off, the store is opened and no task is registered.
            Assert.Contains("tsAutoupdate: Автообновление: Выключено [off]", screen);
            Assert.Contains("opened marketplace", screen);
            Assert.Null(ScheduledActionService.Find("MTS-Balance"));
        }

        [Fact]
        public void TheSwitchRegistersAndRemovesThePeriodicTask()
        {
            LicenseInformation.Trial = false;
            StartWithNumber();
            Settings();
            Assert.Contains("tsAutoupdate: Автообновление: Включено [on]", phone.Tap("tsAutoupdate"));
            // The periodic task is registered under the name MTS-Balance, and turning the switch
            // off removes it.
            Assert.IsType<PeriodicTask>(ScheduledActionService.Find("MTS-Balance"));
            Assert.Contains("[off]", phone.Tap("tsAutoupdate"));
            Assert.Null(ScheduledActionService.Find("MTS-Balance"));
            Assert.Contains("no task is registered", phone.Agent());
        }

        [Fact]
        public void AgentRefreshesTheMainNumberWhenDueSavesAndRedrawsTheTile()
        {
            // A refresh one hour old is due under the default 30-minute period, so the agent
            // fetches 77.
            AgentSetUp(1);
            Assert.Contains("ScheduledAgent ran, NotifyComplete called", phone.Agent());
            Assert.Contains("text \"77\" at 57,13", Front(phone.Tile()));
            // The 77 must also come back through a fresh read of the settings.
            IsolatedStorageSettings.Reset();
            Assert.Equal(77, new ApplicationSettings().BalanceInfos.Single().Balance);
        }

        [Fact]
        public void AgentSkipsWithinThePickedPeriod()
        {
            AgentSetUp(5);
            // The fifth picker entry sets AutoupdatePeriod to 4; under it a refresh five hours old
            // is not due, so the tile and stored balance stay 123.
            phone.Pick("lpAutoupdatePeriod", 5);
            Assert.Equal(4, App.AppSettings.AutoupdatePeriod);
            Assert.Contains("NotifyComplete called", phone.Agent());
            Assert.Contains("text \"123\" at 57,13", Front(phone.Tile()));
            Assert.Equal(123, App.AppSettings.BalanceInfos.Single().Balance);
        }

        [Fact]
        public void AgentSkipsOffWifiWhenWifiIsRequired()
        {
            AgentSetUp(5);
            // Mobile data instead of Wi-Fi makes the agent finish without refreshing, though five
            // hours have passed.
            NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.MobileBroadbandGsm;
            Assert.Contains("NotifyComplete called", phone.Agent());
            Assert.Contains("text \"123\" at 57,13", Front(phone.Tile()));
            Assert.Equal(123, App.AppSettings.BalanceInfos.Single().Balance);
        }
    }
}
