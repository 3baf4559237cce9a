/*
 * Reads the balance from an operator's web self-service portal as a chain of asynchronous
 * requests, where each completion handler starts the next request. ExecuteSteps loads the regional
 * start page, Check posts the login form, and AccountStatus picks the postpaid or prepaid finance
 * page. The last handler parses that page. Every request passes the inherited cookies container by
 * reference, so the session created at login carries through the whole chain. Each handler either
 * reports an error through OnUpdateComplete and stops, or moves the chain on; the parsing handlers
 * end it by reporting the balance and counters.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using braravex.w7p.mtsbalance.classes.common;

namespace braravex.w7p.mtsbalance.classes.beeline
{
    public class PersonalCabUpdater: WebSteps
    {
        public PersonalCabUpdater(WebStepsResult webStepResult , BalanceInfo balanceInfo)
            : base(webStepResult, balanceInfo)
        {
        }

        public override void ExecuteSteps()
        {
            var wc = new WebClientAsync();
            // Each step uses a new client with Windows-1251 decoding, so the handlers receive
            // already decoded page text.
            wc.UseWindows1251 = true;
            wc.OnGetContentComplete += new WebClientAsync.GetContentResult(Check);
            // The region number selects the portal host, and no form data is sent with this first
            // request.
            wc.StartGetContent(string.Format("https://{0}/", PersonalCab.GetRegionURL(bi.RegionNumber)), null, ref cookies, true);
        }

        private void Check(string content)
        {
            // If the start page does not look like the portal, the chain ends with an error before
            // any credentials are sent.
            if (!PersonalCab.IsPersonalCabAccessed(content))
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Личный кабинет не доступен", "Попробуйте обратиться позже."));
                return;
            }

            // Phone and password are URL-encoded because they are placed inside a form body; every
            // other field is fixed.
            string postData = string.Format("_stateParam=eCareLocale.currentLocale%3Dru_RU__Russian&_forwardName=null&_resetBreadCrumbs=false&_expandStatus=&userName={0}&password={1}&ecareAction={2}",
                    HttpUtility.UrlEncode(bi.Phone),
                    HttpUtility.UrlEncode(bi.Password),
                    "login");

            var wc = new WebClientAsync();
            wc.UseWindows1251 = true;
            wc.OnGetContentComplete += new WebClientAsync.GetContentResult(AccountStatus);
            wc.StartGetContent(string.Format("https://{0}/loginPage.do", PersonalCab.GetRegionURL(bi.RegionNumber)), postData, ref cookies, false);
        }

        private void AccountStatus(string content)
        {
            // Lowercased once here, so IsLoggedIn and IsPostpaid both receive lowercase text.
            content = content.ToLowerInvariant();

            if (!PersonalCab.IsLoggedIn(content))
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Ошибка входа в личный кабинет", ""));
                return;
            }

            // Postpaid and prepaid accounts use different pages and parsers, so this branch picks
            // both the form body and the handler for the next request.
            if (PersonalCab.IsPostpaid(content))
            {
                // Fixed form body that is already URL-encoded and is sent unchanged.
                var postData = "_stateParam=Reports.isNoneHierarchy%3Dfalse%3BnodeTypeNs%3Anull.pointLogicalId%3DCR_30%3BbreadCrumbs.breadCrumbDO1%3D0_%3BTree%3AbillRepl.selected%3D0%3BbreadCrumbs.breadCrumbsSize%3D0%3Bmulti-level%3Amenu.pointLogicalId%3D11%3BeCareLocale.currentLocale%3Dru_RU__Russian%3BEntryNodes%3Areplica1.pointLogicalId%3D0%3BhierarchyTree%3AbillRepl.pointLogicalId%3D0%3BCurrencyNS%3Anull.pointLogicalId%3DN%3BTree%3AbillRepl.treeExpandedList%3D4_%3BbackendSource%3Absource.backendsSourceName%3DENS%3Bhierarchies%3AhierarchiesRepl1.pointLogicalId%3D0&_expandStatus=&_navigation_secondaryMenu=billing.payment&_resetBreadCrumbs=true";

                var wc2 = new WebClientAsync();
                wc2.UseWindows1251 = true;
                wc2.OnGetContentComplete += new WebClientAsync.GetContentResult(PostpaidFinancialInfo);
                wc2.StartGetContent(string.Format("https://{0}/navigateMenu.do", PersonalCab.GetRegionURL(bi.RegionNumber)), postData, ref cookies, false);
            }
            else
            {
                var postData = "_stateParam=Reports.isNoneHierarchy%3Dfalse%3BnodeTypeNs%3Anull.pointLogicalId%3DCR_30%3BbreadCrumbs.breadCrumbDO1%3D0_%3BhierarchyTree%3AorgRepl.pointLogicalId%3D0%3BUsabilityNS%3Anull.pointLogicalId%3DnewUsability%3BTree%3AbillRepl.selected%3D0%3BeCareLocale.currentLocale%3Dru_RU__Russian%3Bmulti-level%3Amenu.pointLogicalId%3D41%3BbreadCrumbs.breadCrumbsSize%3D1%3BEntryNodes%3Areplica1.pointLogicalId%3D0%3BTree%3AorgRepl.selected%3D0%3BhierarchyTree%3AorgRepl.effectiveDate%3D1323507772050%3BhierarchyTree%3AbillRepl.pointLogicalId%3D0%3BTree%3AorgRepl.treeExpandedList%3D3_%3BTree%3AbillRepl.treeExpandedList%3D4_%3BbackendSource%3Absource.backendsSourceName%3DENS%3Bhierarchies%3AhierarchiesRepl1.pointLogicalId%3D0&_expandStatus=&_navigation_secondaryMenu=PrepaidCTN.prepaidFinancialInfo&_resetBreadCrumbs=true";

                var wc2 = new WebClientAsync();
                wc2.UseWindows1251 = true;
                wc2.OnGetContentComplete += new WebClientAsync.GetContentResult(PrepaidFinancialInfo);
                wc2.StartGetContent(string.Format("https://{0}/VIPLoadPrepaidCtnFinancialInfoAction.do", PersonalCab.GetRegionURL(bi.RegionNumber)), postData, ref cookies, false);
            }     
        }

        private void PrepaidFinancialInfo(string content)
        {
            string rawCounters = string.Empty;
            var counters = PersonalCab.ExtractCounters(content, ref rawCounters);
            // RawValues is stored before the check below, so the raw counter text is kept for the
            // problem report even when the page is rejected.
            bi.RawValues = rawCounters;

            // A page without exactly one balance counter, such as the error text of a failed
            // connection, is reported as an error.
            if (counters.Count(c => c.CounterType == CounterTypeEnum.Balance) != 1)
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Страница с данными не доступна", "Попробуйте обратиться позже."));
                return;
            }
            // Single cannot throw here because the check above left exactly one Balance counter; a
            // page yielding zero or two balance counters has already been reported as an error.
            int main_balance = counters.Single(c => c.CounterType == CounterTypeEnum.Balance).CurrentValue;

            OnUpdateComplete(new WebStepsResultArgs(bi, false, string.Empty, string.Empty)
            {
                Balance = main_balance,
                Counters = counters,
                IsError = false,
                IsWarning = false,
            });
        }

        private void PostpaidFinancialInfo(string content)
        {
            var counters = new System.Collections.Generic.List<Counter>();

            // The postpaid path keeps no raw page text, only this fixed marker.
            bi.RawValues = "[beeline postpaid]";

            // Int32.MinValue is the not-found result, checked just below.
            int amount = PersonalCab.ExtractPostpaidBalance(content);
            // A page without the balance, such as the error text of a failed connection, is
            // reported as an error.
            if (amount == Int32.MinValue)
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Страница с данными не доступна", "Попробуйте обратиться позже."));
                return;
            }

            // The postpaid page yields only a balance, so it is wrapped in a single balance
            // counter marked as refreshed.
            counters.Add(new Counter() { Code = "balance", CounterType = CounterTypeEnum.Balance, CurrentValue = amount, Refreshed = true });

            OnUpdateComplete(new WebStepsResultArgs(bi, false, string.Empty, string.Empty)
            {
                Balance = amount,
                Counters = counters,
                IsError = false,
                IsWarning = false,
            });
        }
    }
}
