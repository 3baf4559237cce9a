using System.Net;
using System.Xml.Linq;
using braravex.w7p.mtsbalance.classes.common;

namespace braravex.w7p.mtsbalance.classes.megafon
{
    /// <summary>
    /// Robot regions (ServiceGuide.UseRobot) get everything in one XML answer. The other regions
    /// run a chain on the HTML site: GET the start page, POST the login, GET the account page.
    /// </summary>
    public class ServiceGuideUpdater : WebSteps
    {
        public ServiceGuideUpdater(WebStepsResult webStepResult, BalanceInfo balanceInfo)
            : base(webStepResult, balanceInfo)
        {
        }

        public override void ExecuteSteps()
        {
            WebClientAsync wc = new WebClientAsync();
            if (ServiceGuide.UseRobot(bi.RegionNumber))
            {
                wc.OnGetContentComplete += new WebClientAsync.GetContentResult(RobotInfo);
                wc.StartGetContent(string.Format("https://{0}/ROBOTS/SC_TRAY_INFO?X_Username={1}&X_Password={2}", ServiceGuide.GetRegionURL(bi.RegionNumber), HttpUtility.UrlEncode(bi.Phone), HttpUtility.UrlEncode(bi.Password)), null, ref cookies, true);
            }
            else
            {
                wc.OnGetContentComplete += new WebClientAsync.GetContentResult(Login);
                wc.StartGetContent(string.Format("https://{0}/ps/scc/login.php", ServiceGuide.GetRegionURL(bi.RegionNumber)), null, ref cookies, true);
            }
        }

        private void RobotInfo(string content)
        {
            if (!ServiceGuide.IsRobotAccessed(content))
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Сервис-Гид не доступен", "Попробуйте обратиться позже."));
                return;
            }
            // A locked robot login is lifted by the user on the site, which the unlock details
            // page explains.
            if (ServiceGuide.IsRobotLocked(content))
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Вход заблокирован", "Вход в Сервис-Гид из программ заблокирован. Открыть описание, как его разрешить?") { ShowWarningPage = true });
                return;
            }
            // Any other refusal is an answer without BALANCE, e.g. a wrong password.
            if (XDocument.Parse(content).Root.Element("BALANCE") == null)
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Ошибка входа в Сервис-Гид", "Проверьте номер и пароль."));
                return;
            }
            string raw = string.Empty;
            var counters = ServiceGuide.RobotExtractCounters(content, ref raw);
            Complete(counters, raw, ServiceGuide.RobotExtractBalance(content), int.MinValue);
        }

        private void Login(string content)
        {
            if (!ServiceGuide.IsServiceGuideAccessed(content))
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Сервис-Гид не доступен", "Попробуйте обратиться позже."));
                return;
            }
            string postData = string.Format("LOGIN={0}&PASSWORD={1}&CHANNEL=WWW", HttpUtility.UrlEncode(bi.Phone), HttpUtility.UrlEncode(bi.Password));
            WebClientAsync wc = new WebClientAsync();
            wc.OnGetContentComplete += new WebClientAsync.GetContentResult(LoggedIn);
            wc.StartGetContent(string.Format("https://{0}/ps/scc/php/check.php", ServiceGuide.GetRegionURL(bi.RegionNumber)), postData, ref cookies, false);
        }

        private void LoggedIn(string content)
        {
            if (!ServiceGuide.IsLoggedIn(content))
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Ошибка входа в Сервис-Гид", "Проверьте номер и пароль."));
                return;
            }
            // The session goes on in the cookies set by the login answer.
            WebClientAsync wc = new WebClientAsync();
            wc.OnGetContentComplete += new WebClientAsync.GetContentResult(AccountInfo);
            wc.StartGetContent(string.Format("https://{0}/SCWWW/ACCOUNT_INFO", ServiceGuide.GetRegionURL(bi.RegionNumber)), null, ref cookies, true);
        }

        private void AccountInfo(string content)
        {
            string raw = string.Empty;
            var counters = ServiceGuide.ExtractCounters(content, ref raw);
            int balance = ServiceGuide.ExtractBalance(content);
            // A page without the balance, such as the error text of a failed connection, is
            // reported as an error.
            if (balance == int.MinValue)
            {
                OnUpdateComplete(new WebStepsResultArgs(bi, true, "Страница с данными не доступна", "Попробуйте обратиться позже."));
                return;
            }
            Complete(counters, raw, balance, ServiceGuide.ExtractLimit(content));
        }

        private void Complete(System.Collections.Generic.List<Counter> counters, string raw, int balance, int limit)
        {
            bi.RawValues = raw;
            // The balance also goes in as a counter with the code "balance", as the other
            // updaters do.
            counters.Add(new Counter() { Code = "balance", CounterType = CounterTypeEnum.Balance, CurrentValue = balance, Refreshed = true });
            OnUpdateComplete(new WebStepsResultArgs(bi, false, string.Empty, string.Empty) { Counters = counters, Balance = balance, Limit = limit });
        }
    }
}
