/*
 * Signs in to the regional site named by IHelper.GetRegionURL for one BalanceInfo and reads its
 * account status through a chain of asynchronous requests. Each step handles one response and
 * starts the next request: ExecuteSteps loads the logon page, Login posts the credentials,
 * AccountStatus checks the sign-in and requests the status page, and Logoff sends the logoff
 * request and then parses the status page. The cookies field is passed by reference to every
 * request, so the session carries over between steps. A failing step ends the chain through
 * OnUpdateComplete with true as the second argument, while the success result, passing false,
 * comes only from Logoff.
 */
using System.Collections.Generic;
using System.Net;
using braravex.w7p.mtsbalance.classes.common;

namespace braravex.w7p.mtsbalance.classes.mts
{
    public class IHelperUpdaterPDA:WebSteps
    {
        public IHelperUpdaterPDA(WebStepsResult webStepResult, BalanceInfo balanceInfo):base(webStepResult,balanceInfo)
        {
        }

        public override void ExecuteSteps()
        {
            WebClientAsync wca = new WebClientAsync();
            wca.OnGetContentComplete += new WebClientAsync.GetContentResult(Login);
            wca.StartGetContent("https://" + IHelper.GetRegionURL(bi.RegionNumber, true) + "/security.mvc/logon", null, ref cookies,true);

        }

        private void Login(string content)
        {
            // Phone and password are URL-encoded. The third field has an empty name and a fixed
            // value that is already percent-encoded, so it is inserted as is.
            string data = string.Format("username={0}&password={1}&={2}", HttpUtility.UrlEncode(bi.Phone), HttpUtility.UrlEncode(bi.Password), "%D0%92%D0%BE%D0%B9%D1%82%D0%B8");
            // A logon page that fails IHelper.IsIHelperAccessed ends the chain here, before any
            // credentials are posted.
            if (!IHelper.IsIHelperAccessed(content))
            {
                this.OnUpdateComplete(new WebStepsResultArgs(bi, true, "Интернет-помощник не доступен", "Попробуйте обратиться позже."));
                return;
            }
            WebClientAsync wca = new WebClientAsync(); ;
            wca.OnGetContentComplete += new WebClientAsync.GetContentResult(AccountStatus);
            wca.StartGetContent("https://" + IHelper.GetRegionURL(bi.RegionNumber, true) + "/security.mvc/logon", data, ref cookies,false);

            
        }

        
        private void AccountStatus(string content)
        {
            // Failure causes are checked in order: password not set, wrong password, access
            // blocked, and finally a generic login error. Each one reports the error text that
            // IHelper.GetError finds in the page.
            if (!IHelper.IsLoggedIn(content))
            {
                if (IHelper.PasswordNotSet(content))
                {
                    this.OnUpdateComplete(new WebStepsResultArgs(bi, true, "Пароль не задан", IHelper.GetError(content)));
                    return;
                }
                if (IHelper.WrongPassword(content))
                {
                    this.OnUpdateComplete(new WebStepsResultArgs(bi, true, "Пароль не верный", IHelper.GetError(content)));
                    return;
                }
                if (IHelper.AccessBlocked(content))
                {
                    this.OnUpdateComplete(new WebStepsResultArgs(bi, true, "Доступ заблокирован", IHelper.GetError(content)));
                    return;
                }
                this.OnUpdateComplete(new WebStepsResultArgs(bi, true, "Ошибка входа", IHelper.GetError(content)));
                return;

            }
            WebClientAsync wca = new WebClientAsync();
            wca.OnGetContentComplete += new WebClientAsync.GetContentResult(Logoff);
            wca.StartGetContent("https://" + IHelper.GetRegionURL(bi.RegionNumber, true) + "/account.mvc/status", null, ref cookies, true);

        }

        private void Logoff(string content)
        {

            bool isWarning;
            WebClientAsync wca = new WebClientAsync();
            wca.OnGetContentComplete += new WebClientAsync.GetContentResult(LoggedOff);
            // The logoff request starts before the status content is checked, so logoff is
            // requested on both the error path and the success path.
            wca.StartGetContent("https://" + IHelper.GetRegionURL(bi.RegionNumber, true) + "/security.mvc/logoff", null, ref cookies, true);
            // As on the desktop site, a page without the balance caption, such as the error text
            // of a failed connection, is reported as an error.
            if (!IHelper.IsAccountStatusAccessed(content))
            {
                this.OnUpdateComplete(new WebStepsResultArgs(bi, true, "Страница с данными не доступна", "Попробуйте обратиться позже."));
                return;
            }
            // ExtractCounters sets isWarning, which is passed on unchanged as IsWarning in the
            // success result.
            List<Counter> counters = IHelper.ExtractCounters(content, bi, out isWarning);
            int balance = IHelper.ExtractBalance(content);
            string tarif_plan = IHelper.ExtractTarifPlan(content);
            int limit = IHelper.ExtractLimit(content);
            // The balance is also added as a Balance counter, as the other updaters do, so it travels
            // with the usage counters.
            counters.Add(new Counter { Code = "balance", CounterType = CounterTypeEnum.Balance, CurrentValue = balance, Refreshed = true }); ;
            this.OnUpdateComplete(new WebStepsResultArgs(bi, false, string.Empty, string.Empty) { Counters = counters, Balance = balance, Limit = limit, IsWarning = isWarning, TarifPlan = tarif_plan });
        }
    
        /// <summary>
        /// Ignores the logoff response, because the result has already been reported from Logoff.
        /// </summary>
        private void LoggedOff(string content)
        {
        }
    }
}
