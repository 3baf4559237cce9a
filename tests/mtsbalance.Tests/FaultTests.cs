/*
 * Checks single behaviours of the app and of its background agent. The agent is loaded under the
 * extern alias agent, so both copies of types such as IHelper can be reached side by side. Call
 * invokes private static helpers through reflection. Other tests drive the app through a
 * PhoneDevice or run a UniversalUpdater against PortalServer. Tests that depend on stored state
 * first call Fresh.Reset. The phone collection keeps them from running in parallel with the other
 * test class that shares that state.
 */
extern alias agent;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using braravex.w7p.mtsbalance;
using braravex.w7p.mtsbalance.classes.common;
using Phone;
using Portals;
using Xunit;
using AgentIHelper = agent::braravex.w7p.mtsbalance.classes.mts.IHelper;
using AppIHelper = braravex.w7p.mtsbalance.classes.mts.IHelper;

namespace mtsbalance.Tests
{
    /// <summary>
    /// Issue 7: faults that gave wrong results on ordinary input; each test failed before its mend.
    /// </summary>
    [Collection("phone")]
    public class FaultTests
    {
        /// <summary>
        /// Finds a non-public static method by name alone, so that name must not be overloaded
        /// (GetMethod would throw AmbiguousMatchException), and invokes it with no instance.
        /// </summary>
        static object Call(Type type, string method, params object[] args)
        {
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void MegafonSiberiaKeepsTenDigits()
        {
            Fresh.Reset();
            var phone = new PhoneDevice();
            phone.Start();
            phone.Tap("btnAddFirstPhone");
            // Picks index 2 in lpOperator and then index 7 in lpRegion; the text that Pick returns
            // after the region choice must hold the ten-digit number label.
            phone.Pick("lpOperator", 2);
            Assert.Contains("Номер телефона (10 цифр)", phone.Pick("lpRegion", 7));
        }

        [Fact]
        public void AgentReadsPortalDateOnAnyCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // Under en-US a day-first 31.12.2012 cannot be read month-first. The expected
            // 12/31/2012 is the en-US short form, so the extractor must read the date as day-first
            // whatever the culture, yet write it in the current one.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            try
            {
                Assert.Equal("12/31/2012", Call(typeof(AgentIHelper), "ExpireDateExtractor", "до 31.12.2012"));
            }
            finally
            {
                // Restored in finally so that a failing assert does not leave en-US set for the
                // tests that run after this one.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PdaBalanceIsTheBalanceCounter()
        {
            Fresh.Reset();
            // Starts PortalServer on its default data file and routes to it; Stop in the finally
            // block runs even when an assert fails.
            PortalServer.Route(PortalServer.Start(PortalServer.DefaultDataFile));
            try
            {
                WebStepsResultArgs result = null;
                var done = new ManualResetEventSlim();
                // The second argument, true, takes the PDA path, the same flag that
                // PortalTests.Run passes as usePDA.
                var uu = new UniversalUpdater(new[] { new BalanceInfo(null, "9161234567", "Pa55word") }, true);
                uu.OnUpdateComplete += r => { result = r; done.Set(); };
                uu.StartUpdating();
                // The result may arrive on another thread, so the test waits on the event for up
                // to 30 seconds before reading result.
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(CounterTypeEnum.Balance, result.Counters.Single(c => c.Code == "balance").CounterType);
            }
            finally
            {
                PortalServer.Stop();
            }
        }

        [Fact]
        public void PdaSiberiaHasItsOwnHost()
        {
            foreach (var ihelper in new[] { typeof(AppIHelper), typeof(AgentIHelper) })
                Assert.Equal("ip.sib.mts.ru/selfcarepda", Call(ihelper, "GetRegionURL", 4, true));
        }

        [Fact]
        public void TrialStopsAtItsCount()
        {
            Fresh.Reset();
            App.AppSettings.BalanceInfos = new List<BalanceInfo> { new BalanceInfo(null, "9161234567", "Pa55word") };
            App.AppSettings.MainPhone = "9161234567";
            // The trial counter is already at TrialCount when the page starts, so the page's own
            // refresh on open must show the end-of-demo text.
            App.AppSettings.TrialCounter = ApplicationSettings.TrialCount;
            // The main page refreshes by itself on open, through the same check as the reload tap.
            Assert.Contains("Окончание демо", new PhoneDevice().Start());
        }

        [Fact]
        public void LimitChangeUpdatesLimitAsString()
        {
            var bi = new BalanceInfo(null, "9161234567", "Pa55word");
            var raised = new List<string>();
            bi.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            // Limit's setter must also raise PropertyChanged for LimitAsString, so anything bound
            // to the string form is updated.
            bi.Limit = 300;
            Assert.Contains("LimitAsString", raised);
        }
    }
}
