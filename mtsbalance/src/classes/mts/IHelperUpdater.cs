/*
 * Updates one phone's balance by walking the site's login flow as a chain of asynchronous page
 * requests: the logon page, a posted login form, the account-status page and logoff. Each step
 * starts the next request from its completion handler, and the inherited cookies, passed by ref,
 * carry the session between them. A failure at any step ends the chain by raising OnUpdateComplete
 * with a heading and detail text. Success raises it with the parsed counters, balance, limit,
 * tariff and warning flag.
 */
using System.Windows;
using System.Windows.Resources;
using System.Net;
using braravex.w7p.mtsbalance.classes.common;

namespace braravex.w7p.mtsbalance.classes.mts
{
    public class IHelperUpdater : WebSteps
    {
        public IHelperUpdater(WebStepsResult webStepResult, BalanceInfo balanceInfo)
            : base(webStepResult, balanceInfo)
        {
        }

        public override void ExecuteSteps()
        {
            WebClientAsync wc = new WebClientAsync();
            wc.OnGetContentComplete += new WebClientAsync.GetContentResult(Login);
            // The logon page is requested with notmobile=1, and Login reads the view-state token
            // from its form.
            wc.StartGetContent("https://" + IHelper.GetRegionURL(bi.RegionNumber, false) + "/selfcare/logon.aspx?notmobile=1", null, ref cookies, true);
        }

        private void Login(string content)
        {
            string viewstate = IHelper.ExtractViewState(content);
            // The form body carries the already encoded view state, the URL-encoded phone and
            // password, and a fixed pre-encoded button value.
            string postData = string.Format("__VIEWSTATE={0}&ctl00$MainContent$tbPhoneNumber={1}&ctl00$MainContent$tbPassword={2}&ctl00$MainContent$btnEnter={3}", viewstate, HttpUtility.UrlEncode(bi.Phone), HttpUtility.UrlEncode(bi.Password), "%D0%92%D0%BE%D0%B9%D1%82%D0%B8");

            // The form is built before this check but is sent only when the page shows the
            // expected phrase.
            if (!IHelper.IsIHelperAccessed(content))
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Интернет-помощник не доступен", "Попробуйте обратиться позже."));
                return;
            }

            WebClientAsync wc = new WebClientAsync();
            wc.OnGetContentComplete += new WebClientAsync.GetContentResult(AccountStatus);
            wc.StartGetContent("https://" + IHelper.GetRegionURL(bi.RegionNumber, false) + "/selfcare/logon.aspx", postData, ref cookies, false);
        }

        private void AccountStatus(string content)
        {
            // The failure causes are tested in order, and in each case the detail text comes from
            // the page's error element through GetError.
            if (!IHelper.IsLoggedIn(content))
            {
                //Показать подробную ошибку
                if (IHelper.PasswordNotSet(content))
                {
                    OnUpdateComplete(new WebStepsResultArgs(bi, true, "Пароль не задан", IHelper.GetError(content)));
                    return;
                }
                if (IHelper.WrongPassword(content))
                {
                    OnUpdateComplete(new WebStepsResultArgs(bi, true, "Пароль не верный", IHelper.GetError(content)));
                    return;
                }
                if (IHelper.AccessBlocked(content))
                {
                    OnUpdateComplete(new WebStepsResultArgs(bi, true, "Доступ заблокирован", IHelper.GetError(content)));
                    return;
                }
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Ошибка входа", IHelper.GetError(content)));
                return;
            }


            WebClientAsync wc = new WebClientAsync();
            wc.OnGetContentComplete += new WebClientAsync.GetContentResult(Logoff);
            wc.StartGetContent("https://" + IHelper.GetRegionURL(bi.RegionNumber, false) + "/selfcare/account-status.aspx", null, ref cookies, true);
        }

        private void Logoff(string content)
        {
            if (IHelper.IsAccountStatusAccessed(content))
            {
                WebClientAsync wc = new WebClientAsync();
                wc.OnGetContentComplete += new WebClientAsync.GetContentResult(LoggedOff);
                // The logoff request starts before parsing, and the result is reported without
                // waiting for it; LoggedOff ignores the response.
                wc.StartGetContent("https://" + IHelper.GetRegionURL(bi.RegionNumber, false) + "/selfcare/logoff.aspx", null, ref cookies, true);

                bool isWarning;
                var counters = IHelper.ExtractCounters(content, bi, out isWarning);
                int balanceValue = IHelper.ExtractBalance(content);
                string tarifName = IHelper.ExtractTarifPlan(content);
                int limit = IHelper.ExtractLimit(content);
                // The balance is also appended after the file-driven counters as a counter with
                // code "balance". It carries the same value, including Int32.MinValue when no
                // balance was found.
                counters.Add(new Counter() { Code = "balance", CounterType = CounterTypeEnum.Balance, CurrentValue = balanceValue, Refreshed = true });

                OnUpdateComplete(new WebStepsResultArgs(bi, false, string.Empty, string.Empty) { Counters = counters, Balance = balanceValue, Limit = limit, IsWarning = isWarning, TarifPlan = tarifName }); 
            }
            else
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Страница с данными не доступна", "Попробуйте обратиться позже."));
                return;
            }
        }

        private void LoggedOff(string content)
        {
            
        }
    }
}
