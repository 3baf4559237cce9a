/*
 * Walks a session as a chain of asynchronous page loads that share the cookies field: fetch the
 * logon page, post the phone and password with its ViewState, load the account-status page, then
 * request logoff. Each handler starts the next request. Any failure ends the chain with one error
 * result through OnUpdateComplete. On success, the parsed counters, balance, limit, tariff plan
 * and warning flag are reported from the account-status handler.
 */
using System.Collections.Generic;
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
            // The host comes from the non-PDA table of GetRegionURL, so an unknown RegionNumber
            // throws here before any request is sent.
            wc.StartGetContent("https://" + IHelper.GetRegionURL(bi.RegionNumber, false) + "/selfcare/logon.aspx?notmobile=1", null, ref cookies, true);

        }


        private void Login(string content)
        {
            string viewState = IHelper.ExtractViewState(content);

            // Phone and password are URL-encoded here. The ViewState is already encoded by
            // ExtractViewState, and the button value is sent pre-encoded, so both are inserted as
            // they are.
            string postdata = string.Format("__VIEWSTATE={0}&ctl00$MainContent$tbPhoneNumber={1}&ctl00$MainContent$tbPassword={2}&ctl00$MainContent$btnEnter={3}", viewState,
                                                                         HttpUtility.UrlEncode(bi.Phone),
                                                                         HttpUtility.UrlEncode(bi.Password),
                                                                         "%D0%92%D0%BE%D0%B9%D1%82%D0%B8");

            // The check runs before anything is sent, so a logon page without the expected phrase
            // ends the chain with an error.
            if (!IHelper.IsIHelperAccessed(content))
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Интернет-помощник не доступен",
                                                        "Попробуйте обратиться позже."));
                return;
            }

            //отправляем POST login

            WebClientAsync wc = new WebClientAsync();
            wc.OnGetContentComplete += new WebClientAsync.GetContentResult(AccountStatus);
            // The POST uses the same cookies reference as the first request, so the session from
            // the logon page goes along with the credentials.
            wc.StartGetContent("https://" + IHelper.GetRegionURL(bi.RegionNumber, false) + "/selfcare/logon.aspx", postdata, ref cookies, false);
        }

        private void AccountStatus(string content)
        {

            // Error kinds are checked in a fixed order and the first matching phrase decides the
            // title. GetError supplies the page's own message in every case.
            if (!IHelper.IsLoggedIn(content))
            {
                if (IHelper.PasswordNotSet(content))
                {
                    OnUpdateComplete(new WebStepsResultArgs(bi, true, "Пароль не задан", IHelper.GetError(content)));
                }
                else if (IHelper.WrongPassword(content))
                {
                    OnUpdateComplete(new WebStepsResultArgs(bi, true, "Пароль не верный", IHelper.GetError(content)));
                }
                else if (IHelper.AccessBlocked(content))
                {
                    OnUpdateComplete(new WebStepsResultArgs(bi, true, "Доступ заблокирован", IHelper.GetError(content)));
                }
                else
                {
                    OnUpdateComplete(new WebStepsResultArgs(bi, true, "Ошибка входа", IHelper.GetError(content)));
                }
                return;
            }

            //  переходим на страницу c балансом
            WebClientAsync wc = new WebClientAsync();
            wc.OnGetContentComplete += new WebClientAsync.GetContentResult(Logoff);
            wc.StartGetContent("https://" + IHelper.GetRegionURL(bi.RegionNumber, false) + "/selfcare/account-status.aspx", null, ref cookies, true);


        }

        private void Logoff(string content)
        {
            //  разлогиниевание
            if (IHelper.IsAccountStatusAccessed(content))
            {
                bool isWarning = false;


                // The logoff request starts before parsing, and LoggedOff ignores its response, so
                // the result below does not wait for logoff.
                WebClientAsync wc = new WebClientAsync();
                wc.OnGetContentComplete += new WebClientAsync.GetContentResult(LoggedOff);
                wc.StartGetContent("https://" + IHelper.GetRegionURL(bi.RegionNumber, false) + "/selfcare/logoff.aspx", null, ref cookies, true);

                // Apart from returning counters, this sets bi.RawValues and may delete or rewrite
                // the per-phone definitions file.
                List<Counter> counters = IHelper.ExtractCounters(content, bi, out isWarning);

                int balance = IHelper.ExtractBalance(content);
                string tarifplan = IHelper.ExtractTarifPlan(content);
                int limit = IHelper.ExtractLimit(content);
                // The balance is appended as a counter with code "balance", so it takes part in
                // the code-based merge like the page counters.
                counters.Add(new Counter()
                {
                    Code = "balance",
                    CounterType = CounterTypeEnum.Balance,
                    CurrentValue = balance,
                    Refreshed = true
                });

                // IsWarning travels to the scheduled agent, which then sets NeedNewCountersBase.
                OnUpdateComplete(new WebStepsResultArgs(bi, false, string.Empty, string.Empty)
                {
                    Counters = counters,
                    Balance = balance,
                    Limit = limit,
                    IsWarning = isWarning,
                    TarifPlan = tarifplan
                });
            }
            else
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Страница с данными не доступна",
                    "Попробуйте обратиться позже."));
            }
        }

        /// <summary>
        /// Receives the logoff response; its content is not used.
        /// </summary>
        private void LoggedOff(string content)
        {
        }
    }
}
