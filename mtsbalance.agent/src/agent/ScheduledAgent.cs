/*
 * Runs as the background task that refreshes the main phone's record. OnInvoke ends the run early
 * in four cases: no network is up, updates are limited to Wi-Fi and Wi-Fi is not the current
 * interface, no stored record has the main phone, or the chosen period has not passed since the
 * last reload. Otherwise it starts a UniversalUpdater for that one record. The completion handler
 * merges the result into the record, saves the settings and then regenerates tiles on the UI
 * dispatcher. NotifyComplete is called only after tile generation reports back, or on an error
 * path.
 */
using System;
using System.Linq;
using braravex.w7p.mtsbalance.classes.common;
using Microsoft.Phone.Scheduler;
using braravex.w7p.mtsbalance.agent.resources;
using System.Net.NetworkInformation;
using Microsoft.Phone.Net.NetworkInformation;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows;

namespace braravex.w7p.mtsbalance.agent
{
    /// <summary>
    /// Class "Scheduled Agent"
    /// </summary>
    public class ScheduledAgent : ScheduledTaskAgent
    {
        protected override void OnInvoke(Microsoft.Phone.Scheduler.ScheduledTask task)
        {
            //будем работать с wifi или сетью
            bool isAnyNetworkWork = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
            if (isAnyNetworkWork == false)
            {
                NotifyComplete();
                return;
            }

            // Any interface type other than Wireless80211 counts as not on Wi-Fi, even when
            // another network is available.
            bool isWIFIConnected = Microsoft.Phone.Net.NetworkInformation.NetworkInterface.NetworkInterfaceType == Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType.Wireless80211;
            if (App.AppSettings.AutoupdateOnlyOnWifi == true && isWIFIConnected == false)
            {
                NotifyComplete();
                return;
            }

            string mainPhone = App.AppSettings.MainPhone;
            // SingleOrDefault returns null when no record has the main phone number, and throws
            // when two records share it.
            BalanceInfo bi = App.AppSettings.BalanceInfos.SingleOrDefault(c => c.Phone == mainPhone);

            if (bi != null)
            {
                AutoupdatePeriodTimes apt = new AutoupdatePeriodTimes();
                // For example, with period 1 (60 minutes) and a last reload 45 minutes ago, the
                // elapsed span is under the limit and the run ends without any request.
                if (DateTime.Now.Subtract(bi.LastReload) < apt.GetCheckTimeSpan(App.AppSettings.AutoupdatePeriod)//периодичность проверки
                    )
                {
                    NotifyComplete();
                    return;
                }


                // NotifyComplete is not called on this path; completion waits for
                // uu_OnUpdateComplete.
                UniversalUpdater uu = new UniversalUpdater(new BalanceInfo[] { bi }, false);
                uu.OnUpdateComplete += new WebStepsResult(uu_OnUpdateComplete);
                uu.StartUpdating();
            }
            else
            {
                NotifyComplete();
                return;
            }
        }

        void uu_OnUpdateComplete(WebStepsResultArgs result)
        {

            BalanceInfo bi = result.BalanceInfoObject;
            if (result.IsError == false)
            {
                bi.LastReload = DateTime.Now;
                bi.Balance = result.Balance;
                bi.TarifPlan = result.TarifPlan;
                bi.Warning = result.IsWarning;
                bi.Limit = result.Limit;

                Counter existing;
                foreach (Counter c in result.Counters)
                {
                    // Counters are matched by Code. A fresh counter whose Code is not already
                    // present is added as it is.
                    existing = bi.Counters.SingleOrDefault(e => e.Code == c.Code);
                    if (existing != null)
                    {
                        existing.RefreshCounter(c);
                    }
                    else
                    {
                        bi.Counters.Add(c);
                    }
                }

                //помечаем все счетчики на удаление
                ICollection<Counter> DelItems = (from e in bi.Counters where e.Refreshed == false select e).ToList<Counter>();
                // Counters whose Refreshed is still false after the merge are removed. The query
                // is materialised with ToList first, so the removals do not alter the sequence
                // being enumerated.
                foreach (Counter c in DelItems)
                {
                    bi.Counters.Remove(c);
                }

                // Resetting the flags means the next merge starts with every kept counter marked
                // stale.
                foreach (Counter c in bi.Counters)
                {
                    c.Refreshed = false;
                }



                //Увеличиваем счетчик обновлений в триале
                App.AppSettings.TrialCounter++;

                //сохраняем изменения
                for (int i = 0; i < App.AppSettings.BalanceInfos.Count(); i++)
                {
                    // The record that has the main phone is replaced in place. If none matches,
                    // the list is left unchanged, although the settings are still saved.
                    if (App.AppSettings.BalanceInfos[i].Phone == App.AppSettings.MainPhone)
                    {
                        App.AppSettings.BalanceInfos[i] = bi;
                        break;
                    }
                }

                // A warning means the counter definitions recognised a different number of items
                // than the page listed, so a new counters base is requested.
                if (result.IsWarning == true)
                {
                    App.AppSettings.NeedNewCountersBase = true;
                }

                App.AppSettings.Save();


                // NotifyComplete waits for tile generation. The event is static, so the handler
                // takes itself off when it runs.
                TileUpdater.OnTileGeneratedComplete += new TileUpdater.TileGenerated(TileUpdater_OnTileGeneratedComplete);
                // Tile rendering is queued on the UI dispatcher. The closure captures bi, so the
                // tiles use the merged record.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {

                    TileUpdater tm = new TileUpdater(App.ViewModel.IsTrial, AppResources.AppTitle, AppResources.DemoString);
                    tm.RegenerateTiles(bi);
                });

            }
            else
            {
                // On an error result nothing is saved, and the record keeps its previous values
                // and LastReload.
                NotifyComplete();
            }

        }

        private void TileUpdater_OnTileGeneratedComplete()
        {
            // A new delegate for the same target and method compares equal to the one added
            // earlier, so this removes that subscription.
            TileUpdater.OnTileGeneratedComplete -= new TileUpdater.TileGenerated(TileUpdater_OnTileGeneratedComplete);
            NotifyComplete();
        }

    }
}
