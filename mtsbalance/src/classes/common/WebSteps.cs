/*
 * Base class for chains of web requests. It holds the BalanceInfo being filled, one
 * CookieContainer shared by all requests of a chain, and the WebStepsResult callback that
 * OnUpdateComplete invokes with the result.
 */
using System.Net;

namespace braravex.w7p.mtsbalance.classes.common
{
    public abstract class WebSteps
    {
        protected BalanceInfo bi;
        private WebStepsResult wsr;

        protected CookieContainer cookies = new CookieContainer();
        
        public WebSteps(WebStepsResult webStepResult, BalanceInfo balanceInfo) 
        {
            bi = balanceInfo;
            wsr = webStepResult;
        }

        public abstract void ExecuteSteps();

        protected void OnUpdateComplete(WebStepsResultArgs result)
        {
            wsr(result);
        }
    }
}
